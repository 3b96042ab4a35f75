/*
 * Destroys or swaps harvestable map objects for wand skills and pays out their rewards.
 * Replacement prefabs are loaded from Addressables in two phases. A Prepare call loads them into a
 * pending state, and Commit releases whatever was active before adopting the pending set, so a
 * failed or cancelled load leaves the active set untouched. Loaded addresses are tracked so they
 * can be released on cancel, on clear, or when the game state manager reports it was destroyed.
 * The reward methods play an animation, wait its length, then record resources, deposit items or
 * record a buff tag.
 */
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using GameState;
using Harvestable;
using Items.Delivery;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using Map;
using Map.MapObjects.PureClass;
using R3;
using UnityEngine;

namespace Pact.Pacts.WandPacts{
    public class HarvestableConverter{
        private readonly HarvestableReplace _harvestableReplace;
        /// <summary>
        /// Addresses adopted by the last commit; each is released once when the active set is
        /// cleared.
        /// </summary>
        private readonly List<string> _loadedPrefabAddresses = new();

        /// <summary>
        /// Active single replacement. _prefab gates ExecuteHarvestableReplace, and each random pick
        /// overwrites both fields.
        /// </summary>
        private GameObject _prefab;
        private HarvestableType _typeToPut;

// ✅ プレハブのリスト
        private List<(HarvestableType, GameObject)> _replaceCandidates;
        /// <summary>
        /// Result of the last Prepare call; null when nothing awaits commit or cancel.
        /// </summary>
        private PreparedPostReplaceState _preparedPostReplaceState;

        /// <summary>
        /// Reused and mutated in place before each record call instead of allocating a new TagCount
        /// every time.
        /// </summary>
        private readonly TagCount _rewardTag = new("None", 0);
        private readonly TagCount _resourceTag = new("None", 0);
        /// <summary>
        /// Tag kind is fixed; only its count is set per call.
        /// </summary>
        private readonly TagCount _relicRepaymentTag4Tag = new("RelicRepaymentTag4", 1);

        private int _harvestTimes;

        /// <summary>
        /// Hooks cleanup to the game state manager's destroy event, and AddTo ties the subscription
        /// to that manager. If no live instance exists, nothing is registered.
        /// </summary>
        public HarvestableConverter(MapObjectPlacer mapObjectPlacer){
            _harvestableReplace = new HarvestableReplace(mapObjectPlacer);

            var gsm = GameStateManager.Instance;
            if(gsm){
                gsm.OnDestroyed
                    .Subscribe(_ => ClearPostReplaceHarvestables())
                    .AddTo(gsm);
            }
        }

        public void SetHarvestTimes(int i){
            _harvestTimes = i;
        }

        /// <summary>
        /// Load and commit in one call; if the load throws, Commit is never reached and the active
        /// set stays as it was.
        /// </summary>
        public async UniTask SetPostReplaceHarvestableAsync(HarvestableType typeToPut, string prefabAddress, CancellationToken token){
            await PreparePostReplaceHarvestableAsync(typeToPut, prefabAddress, token);
            CommitPreparedPostReplaceHarvestables();
        }

        public async UniTask PreparePostReplaceHarvestableAsync(HarvestableType typeToPut, string prefabAddress,
            CancellationToken token){
            // An earlier pending load is released first, so at most one prepared state exists.
            CancelPreparedPostReplaceHarvestables();
            token.ThrowIfCancellationRequested();

            GameObject prefab = null;
            // hasLoaded tells a failed load, which holds nothing to release, from a cancellation
            // that arrives after the asset is already loaded.
            bool hasLoaded = false;
            try{
                prefab = await AddressablesLoader.LoadAssetAsync<GameObject>(prefabAddress);
                hasLoaded = true;
                token.ThrowIfCancellationRequested();
            } catch{
                if(hasLoaded){
                    AddressablesLoader.Release(prefabAddress);
                }

                throw;
            }

            // Single mode: a fixed prefab and no candidate list. The address list lets a later
            // cancel or clear release it.
            _preparedPostReplaceState = new PreparedPostReplaceState(
                typeToPut,
                prefab,
                null,
                new List<string>{prefabAddress});
        }

        public async UniTask SetPostReplaceHarvestableListAsync(
            IReadOnlyList<(HarvestableType, string)> targets,
            CancellationToken token){
            await PreparePostReplaceHarvestableListAsync(targets, token);
            CommitPreparedPostReplaceHarvestables();
        }

        public async UniTask PreparePostReplaceHarvestableListAsync(
            IReadOnlyList<(HarvestableType, string)> targets,
            CancellationToken token){
            // Same release-then-check order as the single version.
            CancelPreparedPostReplaceHarvestables();
            token.ThrowIfCancellationRequested();

            var replaceCandidates = new List<(HarvestableType, GameObject)>(targets.Count);
            var loadedPrefabAddresses = new List<string>(targets.Count);
            try{
                foreach (var (type, address) in targets){
                    token.ThrowIfCancellationRequested();

                    var prefab = await AddressablesLoader.LoadAssetAsync<GameObject>(address);
                    // Recorded right after its load succeeds and before the cancel check, so the
                    // catch releases exactly what was loaded. For example, with three targets and
                    // a cancel after the second load, two addresses are released and the exception
                    // propagates.
                    loadedPrefabAddresses.Add(address);
                    token.ThrowIfCancellationRequested();
                    replaceCandidates.Add((type, prefab));
                }
            } catch{
                foreach(string prefabAddress in loadedPrefabAddresses){
                    AddressablesLoader.Release(prefabAddress);
                }

                throw;
            }

            // List mode: no fixed prefab. TypeToPut stays CategoryPlant until
            // ExecuteHarvestableReplaceRandom overwrites type and prefab with a pick.
            _preparedPostReplaceState = new PreparedPostReplaceState(
                HarvestableType.CategoryPlant,
                null,
                replaceCandidates,
                loadedPrefabAddresses);
        }

        /// <summary>
        /// Prepares an empty state, so a later commit clears the active replacement without loading
        /// anything.
        /// </summary>
        public void PrepareClearPostReplaceHarvestables(){
            CancelPreparedPostReplaceHarvestables();
            _preparedPostReplaceState = new PreparedPostReplaceState(
                HarvestableType.CategoryPlant,
                null,
                null,
                new List<string>());
        }

        /// <summary>
        /// Throws if no Prepare call is pending. Old assets are released before the new ones are
        /// adopted. The pending state is then dropped without a release, because its addresses now
        /// belong to _loadedPrefabAddresses.
        /// </summary>
        public void CommitPreparedPostReplaceHarvestables(){
            if(_preparedPostReplaceState == null){
                throw new System.InvalidOperationException("No Wand replacement assets have been prepared.");
            }

            ClearCurrentPostReplaceHarvestables();
            _typeToPut = _preparedPostReplaceState.TypeToPut;
            _prefab = _preparedPostReplaceState.Prefab;
            _replaceCandidates = _preparedPostReplaceState.ReplaceCandidates;
            _loadedPrefabAddresses.AddRange(_preparedPostReplaceState.LoadedPrefabAddresses);
            _preparedPostReplaceState = null;
        }

        /// <summary>
        /// Releases every address held by the pending state and discards it; does nothing when
        /// nothing is pending.
        /// </summary>
        public void CancelPreparedPostReplaceHarvestables(){
            if(_preparedPostReplaceState == null){
                return;
            }

            foreach(string prefabAddress in _preparedPostReplaceState.LoadedPrefabAddresses){
                AddressablesLoader.Release(prefabAddress);
            }

            _preparedPostReplaceState = null;
        }

        /// <summary>
        /// Releases both pending and active assets; it is also the handler for the game state
        /// manager's destroy event.
        /// </summary>
        public void ClearPostReplaceHarvestables(){
            CancelPreparedPostReplaceHarvestables();
            ClearCurrentPostReplaceHarvestables();
        }

        /// <summary>
        /// _typeToPut is left as is; with _prefab null, ExecuteHarvestableReplace returns early
        /// anyway.
        /// </summary>
        private void ClearCurrentPostReplaceHarvestables(){
            foreach(string prefabAddress in _loadedPrefabAddresses){
                AddressablesLoader.Release(prefabAddress);
            }

            _loadedPrefabAddresses.Clear();
            _prefab = null;
            _replaceCandidates = null;
        }

        /// <summary>
        /// Reads the parameters before the pivot is torn down, since they come from the object
        /// being destroyed. Exactly one of the two destroy calls runs, chosen by the flag.
        /// </summary>
        private HarvestableManagerHelper.HarvestableParameters DestroyHarvestable(HarvestableObject harvestable,
            bool isWithUnSummon = false){
            var parameter = harvestable.GetHarvestableManager().GetPropertyKeeper().GetParameters();

            if(isWithUnSummon){
                harvestable.DestroyPivotWithUnSummon();
            }

            if(!isWithUnSummon){
                harvestable.DestroyPivot();
            }

            return parameter;
        }

        /// <summary>
        /// Returns without effect when no candidate list is active.
        /// </summary>
        public async UniTask ExecuteHarvestableReplaceRandom(HarvestableObject destroyTarget, CancellationToken token){
            token.ThrowIfCancellationRequested();
            //ここで抽選
            if(_replaceCandidates == null || _replaceCandidates.Count == 0){ return; }
            // The integer overload excludes the upper bound, so three candidates give index 0, 1
            // or 2.
            int index = Random.Range(0, _replaceCandidates.Count);
            (HarvestableType type, GameObject prefab) = _replaceCandidates[index];
            // The pick is stored in the active fields and stays the single prefab for later
            // non-random calls.
            _typeToPut = type;
            _prefab = prefab;
            await ExecuteHarvestableReplace(destroyTarget, token);
        }

        public async UniTask ExecuteHarvestableReplace(HarvestableObject destroyTarget, CancellationToken token){
            token.ThrowIfCancellationRequested();

            // Unity's null check also treats a destroyed prefab as missing. Only the type is
            // handed to the replacer.
            if(!_prefab){ return; }
            await _harvestableReplace.ReplaceAsync(destroyTarget, _typeToPut, token);
        }

        /// <summary>
        /// Destroys the target, waits out its explosion animation, then records EXECUTE_TIMES
        /// rewards of REWARD_COUNT each. A tag is drawn from the common list for each reward, with
        /// a 0.1 second pause between rewards. With 3 and 3000 that gives three records of 3000,
        /// which may share a tag.
        /// </summary>
        public async UniTask ExecuteDestroyGetFixedResource(ResourceTagsRecorder recorder, HarvestableObject destroyTarget,
            CancellationToken token){
            token.ThrowIfCancellationRequested();
            var animationTime = destroyTarget.GetEffectExecutor().ExplosionAnimation();

            DestroyHarvestable(destroyTarget, true);
            // Cancelling during any delay throws and skips the records that follow.
            await UniTask.Delay(System.TimeSpan.FromSeconds(animationTime), cancellationToken: token);
            //記録
            List<string> targetTagList = RecordableTags.COMMON;
            _rewardTag.SetCount(WandSkillDestroyRandomResource.REWARD_COUNT);

            for(int i = 0; i < WandSkillDestroyRandomResource.EXECUTE_TIMES; i++){
                int randomIndex = Random.Range(0, targetTagList.Count);
                _rewardTag.SetTagKind(targetTagList[randomIndex]);
                recorder.AddRecord(_rewardTag);
                await UniTask.Delay(System.TimeSpan.FromSeconds(0.1f), cancellationToken: token);
            }
        }

        /// <summary>
        /// Same destroy-and-wait sequence, followed by one record of rewardCount for the given tag.
        /// </summary>
        public async UniTask ExecuteHarvestableGetResource(string tagID, ResourceTagsRecorder recorder, int rewardCount,
            HarvestableObject destroyTarget, CancellationToken token){
            token.ThrowIfCancellationRequested();
            var animationTime = destroyTarget.GetEffectExecutor().ExplosionAnimation();
            DestroyHarvestable(destroyTarget, true);
            await UniTask.Delay(System.TimeSpan.FromSeconds(animationTime), cancellationToken: token);
            _resourceTag.SetTagKind(tagID);
            _resourceTag.SetCount(rewardCount);
            recorder.AddRecord(_resourceTag);
        }

        /// <summary>
        /// Uses the replace animation rather than the explosion, and deposits the items straight
        /// into the player's inventory after the wait.
        /// </summary>
        public async UniTask ExecuteHarvestableGetItem(string itemID, int count, HarvestableObject destroyTarget,
            CancellationToken token){
            token.ThrowIfCancellationRequested();
            var animationTime = destroyTarget.GetEffectExecutor().ReplaceAnimation();
            DestroyHarvestable(destroyTarget, true);
            await UniTask.Delay(System.TimeSpan.FromSeconds(animationTime), cancellationToken: token);
            InventoryManager.playerInventory.GetDepositor().Deposit(itemID, count);
        }

        /// <summary>
        /// After the replace animation, records rewardCount of the fixed buff tag in the buff
        /// recorder.
        /// </summary>
        public async UniTask ExecuteHarvestableGetRelicRepaymentTag4(BuffTagsRecorder recorder, int rewardCount,
            HarvestableObject destroyTarget, CancellationToken token){
            token.ThrowIfCancellationRequested();
            var animationTime = destroyTarget.GetEffectExecutor().ReplaceAnimation();
            DestroyHarvestable(destroyTarget, true);
            await UniTask.Delay(System.TimeSpan.FromSeconds(animationTime), cancellationToken: token);
            _relicRepaymentTag4Tag.SetCount(rewardCount);
            recorder.AddRecord(_relicRepaymentTag4Tag);
        }

        /// <summary>
        /// Immutable snapshot of one Prepare call. It holds either one prefab or a candidate list,
        /// plus the addresses that must be released with it.
        /// </summary>
        private sealed class PreparedPostReplaceState{
            internal PreparedPostReplaceState(HarvestableType typeToPut, GameObject prefab,
                List<(HarvestableType, GameObject)> replaceCandidates, List<string> loadedPrefabAddresses){
                TypeToPut = typeToPut;
                Prefab = prefab;
                ReplaceCandidates = replaceCandidates;
                LoadedPrefabAddresses = loadedPrefabAddresses;
            }

            internal HarvestableType TypeToPut { get; }
            internal GameObject Prefab { get; }
            internal List<(HarvestableType, GameObject)> ReplaceCandidates { get; }
            internal List<string> LoadedPrefabAddresses { get; }
        }
    }
}
