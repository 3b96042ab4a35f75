/*
 * Holds the one wand skill that is currently active and runs it against a chosen map object. Each
 * SetNewSkill or CommitPrepared call first builds a fresh WandSkillCostManager and then adjusts
 * the HarvestableConverter's post-replace list. CommitSkillState then swaps in the kind,
 * presentation source, cost manager and target key, and raises OnSetSkill. Replacement skills are
 * split into an async Prepare step, a synchronous Commit and CancelPreparedSkillReplacement, with
 * one-call wrappers that cancel on any failure. Using a skill takes two calls in order:
 * TryReserveCost, then ExecuteEffectAsync with that reservation, which checks the target, commits
 * the cost and dispatches on the kind to the converter.
 */
using Pact.Pacts.WandPacts;
using Harvestable;
using Items.Delivery;
using Map.MapObjects.PureClass;
using R3;
using System;
using System.Collections.Generic;
using System.Threading;
using Buff;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using Items.ValueCountSettings;
using Items.Craft;
using Items.Inventory;
using Utility.Localization;
using Utility.StringFormatter;

namespace Pact.Pacts.WandPacts
{
    public class WandSkillExecutor
    {
        /// <summary>
        /// Undefined (-1) means no skill is set; IsSetSkill, HasValidTarget and the constructor
        /// rely on that value.
        /// </summary>
        private enum WandSkillKind
        {
            Undefined = -1,
            HarvestableReplace,
            HarvestableReplaceRandom,
            HarvestableDestroyRandomResource,
            HarvestableDestroyGetResource,
            HarvestableDestroyGetBuff,
            HarvestableDestroyGetItem,
            Num
        }

        /// <summary>
        /// This is null until the first skill is committed, and each commit replaces it with a new
        /// instance built from that skill's cost definition.
        /// </summary>
        WandSkillCostManager _costManager;
        public WandSkillCostManager GetCostManager()
        {
            return _costManager;
        }

        private readonly HarvestableConverter _harvestableConverter;
        WandSkillKind _wandSkillKind;

        public bool IsSetSkill()
        {
            return _wandSkillKind != WandSkillKind.Undefined;
        }

        /// <summary>
        /// It is raised at the end of CommitSkillState, after every state field is assigned, so
        /// subscribers that read the executor see the new skill.
        /// </summary>
        private readonly Subject<Unit> _onSetSkill = new Subject<Unit>();

        private BuffTagsRecorder _reduceSkillCostBuffRecorder;

        private Func<List<DeliveryDepositor>> _getAllDeliveryDepositors;

        /// <summary>
        /// The recorder is read only in CreateNextCostManager, so it reaches cost managers created
        /// after this call and not the current _costManager.
        /// </summary>
        public void SetSkillReduceBuffRecorder(BuffTagsRecorder recorder)
        {
            _reduceSkillCostBuffRecorder = recorder;
        }

        public Observable<Unit> OnSetSkill => _onSetSkill;

        public string GetSkillName()
        {
            // A whole presentation is built just to read its name, so the name is localized afresh
            // on each call. The result is null when no skill is set.
            return TryCreateActivePresentation(out var presentation)
                ? presentation.SkillName
                : null;
        }

        private WandSkillPresentationSource _activePresentationSource;

        public bool TryCreateActivePresentation(out WandSkillPresentation presentation)
        {
            if (_activePresentationSource == null)
            {
                presentation = null;
                return false;
            }

            // A new presentation is built from the stored source on every call, so the text
            // reflects the localization and the effect-body factory at call time.
            presentation = _activePresentationSource.CreatePresentation();
            return true;
        }

        /// <summary>
        /// Every skill kind commits the key "Harvestable".
        /// </summary>
        public string TargetKey { get; private set; }

        private int CalcHarvestTimes(int usedCount)
        {
            // The result is one more than the use count, times 10: usedCount 0 gives 10, and
            // usedCount 2 gives (2 + 1) × 10 = 30.
            const int MULTIPLIER = HarvestTimesMultiplier;
            return (usedCount + 1) * MULTIPLIER;
        }

        public const int HarvestTimesMultiplier = 10;

        public const int ResourceRewardCount = 2000;

        public const int RelicRepaymentRewardCount = 500;

        public WandSkillExecutor(HarvestableConverter harvestableConverter)
        {
            _harvestableConverter = harvestableConverter;
            // Starting at Undefined makes HasValidTarget fail, so ExecuteEffectAsync returns false
            // until a skill is set.
            _wandSkillKind = WandSkillKind.Undefined;
        }

        private WandSkillCostManager CreateNextCostManager(WandSkillPresentationSource presentationSource, WandSkillCostDefinition costDefinition)
        {
            // Every setter calls this first, so a null presentation source throws before the
            // converter or any executor state is touched.
            if (presentationSource == null) throw new ArgumentNullException(nameof(presentationSource));
            return new WandSkillCostManager(_reduceSkillCostBuffRecorder, costDefinition);
        }

        private void CommitSkillState(
            WandSkillKind kind,
            WandSkillPresentationSource presentationSource,
            WandSkillCostManager nextCostManager,
            string targetKey)
        {
            // The outgoing manager is asked to roll back its active reservation before it is
            // replaced and no longer reachable from this executor.
            _costManager?.RollbackActiveReservation();
            _wandSkillKind = kind;
            _activePresentationSource = presentationSource;
            _costManager = nextCostManager;
            TargetKey = targetKey;
            _onSetSkill.OnNext(Unit.Default);
        }

        public async UniTask SetNewSkillReplaceRandom(
            WandSkillPresentationSource presentationSource,
            CancellationToken token,
            IReadOnlyList<(HarvestableType, string)> targets,
            WandSkillCostDefinition costDefinition)
        {
            // Any exception is rethrown after the converter's prepared list is discarded,
            // including the cancellation thrown by the check after preparation. A failure before
            // the commit therefore leaves the executor's skill state unchanged.
            try
            {
                await PrepareNewSkillReplaceRandomAsync(token, targets);
                token.ThrowIfCancellationRequested();
                CommitPreparedNewSkillReplaceRandom(presentationSource, costDefinition);
            }
            catch
            {
                CancelPreparedSkillReplacement();
                throw;
            }
        }

        public UniTask PrepareNewSkillReplaceRandomAsync(
            CancellationToken token,
            IReadOnlyList<(HarvestableType, string)> targets)
        {
            return _harvestableConverter.PreparePostReplaceHarvestableListAsync(targets, token);
        }

        public void CommitPreparedNewSkillReplaceRandom(
            WandSkillPresentationSource presentationSource,
            WandSkillCostDefinition costDefinition)
        {
            // The cost manager is created first, so a null source fails before
            // CommitPreparedPostReplaceHarvestables runs. Because the converter commits before the
            // state does, OnSetSkill fires only once the converter is committed.
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            _harvestableConverter.CommitPreparedPostReplaceHarvestables();
            CommitSkillState(
                WandSkillKind.HarvestableReplaceRandom,
                presentationSource,
                nextCostManager,
                "Harvestable"
            );
        }

        /// <summary>
        /// 対象収穫物を消したあとに代わりの収穫物を生成する
        /// </summary>
        public async UniTask SetNewSkillReplace(
            WandSkillPresentationSource presentationSource,
            CancellationToken token,
            string prefabAddress,
            HarvestableType typeToPut,
            WandSkillCostDefinition costDefinition)
        {
            try
            {
                await PrepareNewSkillReplaceAsync(token, prefabAddress, typeToPut);
                token.ThrowIfCancellationRequested();
                CommitPreparedNewSkillReplace(presentationSource, costDefinition);
            }
            catch
            {
                CancelPreparedSkillReplacement();
                throw;
            }
        }

        public UniTask PrepareNewSkillReplaceAsync(CancellationToken token, string prefabAddress, HarvestableType typeToPut)
        {
            // A non-null address prepares that prefab for the given type. A null address instead
            // prepares a cleared post-replace list, checking cancellation synchronously because
            // there is nothing to await.
            if (prefabAddress != null)
            {
                return _harvestableConverter.PreparePostReplaceHarvestableAsync(typeToPut, prefabAddress, token);
            }

            token.ThrowIfCancellationRequested();
            _harvestableConverter.PrepareClearPostReplaceHarvestables();
            return UniTask.CompletedTask;
        }

        public void CommitPreparedNewSkillReplace(
            WandSkillPresentationSource presentationSource,
            WandSkillCostDefinition costDefinition)
        {
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            _harvestableConverter.CommitPreparedPostReplaceHarvestables();
            CommitSkillState(
                WandSkillKind.HarvestableReplace,
                presentationSource,
                nextCostManager,
                "Harvestable"
            );
        }

        public void CancelPreparedSkillReplacement()
        {
            _harvestableConverter.CancelPreparedPostReplaceHarvestables();
        }

        /// <summary>
        /// This is only a type check. It ignores the lease and release state that HasValidTarget
        /// checks, and does not check whether any skill is set.
        /// </summary>
        public bool IsUsable(MapObject targetObject)
        {
            return targetObject is HarvestableObject;
        }

        public void SetNewSkillDestroyFixedResource(
            WandSkillPresentationSource presentationSource,
            ResourceTagsRecorder resourceTagsRecorder,
            WandSkillCostDefinition costDefinition)
        {
            // The kind committed is HarvestableDestroyRandomResource, which reads only
            // _resourceTagsRecorder when executed.
            var kind = WandSkillKind.HarvestableDestroyRandomResource;
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            // Unlike the replace skills, this clears the converter's post-replace list in one
            // synchronous step, with no prepare or cancel phase.
            _harvestableConverter.ClearPostReplaceHarvestables();
            _resourceTagsRecorder = resourceTagsRecorder;
            CommitSkillState(kind, presentationSource, nextCostManager, "Harvestable");
        }

        /// <summary>
        /// Per-kind parameters are written only by the setters of the kinds that read them, and
        /// they are not reset on a switch. _resourceRewardCount is shared by the GetResource and
        /// GetBuff kinds, and each of those setters writes it.
        /// </summary>
        private ResourceTagsRecorder _resourceTagsRecorder;
        private string _resourceTagID;
        private int _resourceRewardCount;

        public void SetNewSkillGetResource(
            WandSkillPresentationSource presentationSource,
            ResourceTagsRecorder resourceTagsRecorder,
            string resourceTagID,
            int rewardCount,
            WandSkillCostDefinition costDefinition)
        {
            var kind = WandSkillKind.HarvestableDestroyGetResource;
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            _harvestableConverter.ClearPostReplaceHarvestables();
            _resourceTagsRecorder = resourceTagsRecorder;
            _resourceTagID = resourceTagID;
            _resourceRewardCount = rewardCount;
            CommitSkillState(kind, presentationSource, nextCostManager, "Harvestable");
        }

        private string _itemID;
        private int _itemCount;
        public void SetNewSkillGetItem(
            WandSkillPresentationSource presentationSource,
            string itemID,
            int itemCount,
            WandSkillCostDefinition costDefinition)
        {
            var kind = WandSkillKind.HarvestableDestroyGetItem;
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            _harvestableConverter.ClearPostReplaceHarvestables();
            _itemID = itemID;
            _itemCount = itemCount;
            CommitSkillState(kind, presentationSource, nextCostManager, "Harvestable");
        }

        private BuffTagsRecorder _skillGainBuffRecorder;
        public void SetNewSkillGetBuff(
            WandSkillPresentationSource presentationSource,
            BuffTagsRecorder buffTagsRecorder,
            int rewardCount,
            WandSkillCostDefinition costDefinition)
        {
            var kind = WandSkillKind.HarvestableDestroyGetBuff;
            var nextCostManager = CreateNextCostManager(presentationSource, costDefinition);
            _harvestableConverter.ClearPostReplaceHarvestables();
            _skillGainBuffRecorder = buffTagsRecorder;
            _resourceRewardCount = rewardCount;
            CommitSkillState(kind, presentationSource, nextCostManager, "Harvestable");
        }

        /// <summary>
        /// This returns false with a null reservation when no skill has ever been committed.
        /// </summary>
        public bool TryReserveCost(out WandSkillCostReservation reservation)
        {
            reservation = null;
            return _costManager != null && _costManager.TryReserve(out reservation);
        }

        public async UniTask<bool> ExecuteEffectAsync(MapObject destroyTarget, WandSkillCostReservation costReservation, CancellationToken token)
        {
            // fam is passed to HasValidTarget, but every current kind validates only the
            // harvestable.
            var harvestable = destroyTarget as HarvestableObject;
            var fam = destroyTarget as FamObject;
            token.ThrowIfCancellationRequested();
            // The target is validated before the reservation is committed, so an invalid or
            // released harvestable returns false without committing the cost.
            if (!HasValidTarget(harvestable, fam)) return false;

            // A null reservation, or one whose Commit returns false, ends with false before any
            // converter work.
            if (costReservation == null || !costReservation.Commit()) return false;

            // Each case forwards its kind's stored parameters. The harvestable null checks always
            // pass here, because HasValidTarget already required a non-null harvestable for every
            // kind it accepts.
            switch (_wandSkillKind)
            {
                case WandSkillKind.HarvestableReplace:
                {
                    if (harvestable != null)
                    {
                        await _harvestableConverter.ExecuteHarvestableReplace(harvestable, token);
                    }
                    break;
                }
                case WandSkillKind.HarvestableReplaceRandom:
                {
                    if (harvestable != null)
                    {
                        await _harvestableConverter.ExecuteHarvestableReplaceRandom(harvestable, token);
                    }
                    break;
                }
                case WandSkillKind.HarvestableDestroyRandomResource:
                {
                    if (harvestable != null)
                    {
                        await _harvestableConverter.ExecuteDestroyGetFixedResource(_resourceTagsRecorder, harvestable, token);
                    }
                    break;
                }
                case WandSkillKind.HarvestableDestroyGetResource:
                {
                    if (harvestable != null)
                    {
                        await _harvestableConverter.ExecuteHarvestableGetResource(_resourceTagID, _resourceTagsRecorder, _resourceRewardCount, harvestable, token);
                    }
                    break;
                }
                case WandSkillKind.HarvestableDestroyGetBuff:
                {
                    if (harvestable != null)
                    {
                        // The GetBuff kind reuses _resourceRewardCount as the reward passed with
                        // the buff recorder.
                        await _harvestableConverter.ExecuteHarvestableGetRelicRepaymentTag4(_skillGainBuffRecorder, _resourceRewardCount, harvestable, token);
                    }
                    break;
                }
                case WandSkillKind.HarvestableDestroyGetItem:
                {
                    if (harvestable != null)
                    {
                        await _harvestableConverter.ExecuteHarvestableGetItem(_itemID, _itemCount, harvestable, token);
                    }
                    break;
                }
                default:
                    return false;
            }

            // True means the cost was committed and the converter call for the kind finished.
            return true;
        }

        private bool HasValidTarget(HarvestableObject harvestableObject, FamObject famObject)
        {
            switch (_wandSkillKind)
            {
                case WandSkillKind.HarvestableReplace:
                case WandSkillKind.HarvestableReplaceRandom:
                case WandSkillKind.HarvestableDestroyRandomResource:
                case WandSkillKind.HarvestableDestroyGetResource:
                case WandSkillKind.HarvestableDestroyGetBuff:
                case WandSkillKind.HarvestableDestroyGetItem:
                    // All six kinds need a harvestable whose lease is valid, that is not released
                    // and whose pivot converts to true. Undefined and any other value fail.
                    return harvestableObject != null
                        && harvestableObject.IsLeaseValid
                        && !harvestableObject.IsReleased
                        && harvestableObject.pivot;
                default:
                    return false;
            }
        }
    }
}
