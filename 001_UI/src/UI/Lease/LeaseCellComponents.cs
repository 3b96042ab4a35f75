/*
 * Fills one lease choice cell with a localized hold-action label, a reward text built from the
 * lease description, the first reward's sprite and a penalty line. The small reward sprite is
 * shown at once. A large item or tag sprite is then loaded asynchronously and swapped in when it
 * arrives. A version counter, bumped by SetLease and OnDisable, lets a load that finishes after
 * the cell was reassigned or disabled release its sprite instead of showing it. At most one loaded
 * large sprite is held at a time. It is tracked by ID and kind and released before a new one is
 * stored, on disable and on destroy.
 */
using TMPro;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Input;

using Lease;
using System.Collections.Generic;
using System.Text;

using Items;
using Items.IRewards;
using Cysharp.Threading.Tasks;
using Items.Tag;
using Items.ValueCountSettings;

namespace UI.Lease
{
    public class LeaseCellComponents : CellComponents
    {
        [SerializeField] TextMeshProUGUI _penaltyText;
        [SerializeField] Image           _imageStamp;
        [SerializeField] HoldIndicatorUI _holdIndicatorUI;
        /// <summary>
        /// Incremented by every SetLease and OnDisable. An async load captures the value when it
        /// starts and discards its result if the value has changed by the time the load finishes.
        /// </summary>
        int _spriteLoadVersion;
        /// <summary>
        /// ID of the large sprite this cell currently holds. Null or empty means nothing is held
        /// and ReleaseLoadedLargeRewardSprite does nothing.
        /// </summary>
        string _loadedLargeRewardID;
        /// <summary>
        /// Records which getter loaded the held sprite, so the release goes back to ItemParamGetter
        /// or TagParamGetter to match.
        /// </summary>
        LoadedSpriteKind _loadedLargeRewardKind;

        public HoldIndicatorUI HoldIndicatorUI => _holdIndicatorUI;
        void Awake()
        {
            // The stamp starts red with alpha 0 and its object inactive, so it stays invisible
            // until other code changes it through GetStampImage.
            Color stampColor = Color.red;
            stampColor.a = 0f;
            _imageStamp.color = stampColor;
            _imageStamp.gameObject.SetActive(false);
        }

        public Image GetStampImage()
        {
            return _imageStamp;
        }
        public void SetLease(LeaseBase lease, int progressIncrease)
        {
            // Bumping the version first makes any load still pending for the previous lease drop
            // its result. The large sprite held for the previous lease is released before anything
            // new is set.
            _spriteLoadVersion++;
            ReleaseLoadedLargeRewardSprite();
            // A null lease only hides the cell; the release above has already run.
            gameObject.SetActive(lease != null);
            if (lease == null)
            {
                return;
            }
            // ラベルを変更（開始）
            string holdLabel = LocalizedTextGetter.GetMessageData("ConfirmLease");
            // 直接ラベルを設定（キー参照しない）
            _holdIndicatorUI.SetActionText(holdLabel);
            //===報酬ラベル===
            string rewardDesc = BuildRewardText(lease.GetDescription());
            SetText(rewardDesc);
            IReadOnlyList<IReward> rewards = lease.GetRewards();
            // Only the first reward's sprite is used, even when the lease has several rewards.
            SetRewardSprite(rewards);
            //===ペナルティ===
            string penaltyDesc = BuildPenaltyText(progressIncrease);
            _penaltyText.text  = penaltyDesc;
        }

        void SetRewardSprite(IReadOnlyList<IReward> rewards)
        {
            if (rewards == null || rewards.Count <= 0)
            {
                return;
            }

            // Only the first reward drives the image; the early return above guarantees index 0
            // exists.
            IReward reward = rewards[0];
            Sprite small = reward.GetRewardSprite();
            // Unity's truth check treats null or destroyed sprites as false. The image then keeps
            // whatever sprite it already had.
            if (small)
            {
                SetImageSprite(small);
            }

            string rewardID = reward.GetRewardID();
            LoadedSpriteKind rewardKind = GetSpriteKind(reward, rewardID);
            // Rewards that resolve to neither an item nor a tag keep only the small sprite.
            if (rewardKind == LoadedSpriteKind.None)
            {
                return;
            }

            // Snapshot of the version for this request, compared again after the await.
            int loadVersion = _spriteLoadVersion;
            // Fire-and-forget load whose cancellation is tied to this component's destruction.
            LoadLargeRewardSpriteAsync(
                    rewardID,
                    rewardKind,
                    loadVersion,
                    this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        async UniTask LoadLargeRewardSpriteAsync(string rewardID,
                                                 LoadedSpriteKind rewardKind,
                                                 int version,
                                                 System.Threading.CancellationToken token)
        {
            try
            {
                // Picks the loader by kind. None yields a completed null result without loading
                // anything.
                Sprite large = await (rewardKind switch
                {
                    LoadedSpriteKind.Item => ItemParamGetter.LoadLargeSpriteAsync(rewardID, token),
                    LoadedSpriteKind.Tag => TagParamGetter.LoadLargeSpriteAsync(rewardID, token),
                    _ => UniTask.FromResult<Sprite>(null)
                });
                // If SetLease or OnDisable ran meanwhile, or the component was destroyed, the
                // sprite loaded for this stale request is handed straight back to its getter and
                // not shown.
                if (version != _spriteLoadVersion || !this)
                {
                    ReleaseLargeSprite(rewardID, rewardKind);
                    return;
                }
                // A null result leaves the small sprite in place and records nothing, so there is
                // nothing to release later.
                if (!large)
                {
                    return;
                }

                // Releases any previously held large sprite before recording this one, which keeps
                // the count of held sprites at one.
                ReleaseLoadedLargeRewardSprite();
                _loadedLargeRewardID = rewardID;
                _loadedLargeRewardKind = rewardKind;
                SetImageSprite(large);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        void OnDisable()
        {
            // Disabling both invalidates pending loads and releases the held sprite. After
            // re-enabling, a large sprite appears again only after the next SetLease.
            _spriteLoadVersion++;
            ReleaseLoadedLargeRewardSprite();
        }

        void OnDestroy()
        {
            // Releases only. Pending loads notice destruction through the `!this` check or through
            // the destroy cancellation token.
            ReleaseLoadedLargeRewardSprite();
        }

        void ReleaseLoadedLargeRewardSprite()
        {
            if (string.IsNullOrEmpty(_loadedLargeRewardID))
            {
                return;
            }

            ReleaseLargeSprite(_loadedLargeRewardID, _loadedLargeRewardKind);
            _loadedLargeRewardID = null;
            _loadedLargeRewardKind = LoadedSpriteKind.None;
        }

        /// <summary>
        /// Resolution order: for an AddValueCountReward, the runtime type of its key (ItemID or
        /// TagID) decides. Otherwise the ID is looked up as an item first, then as a tag, so an ID
        /// present in both tables resolves to Item.
        /// </summary>
        static LoadedSpriteKind GetSpriteKind(IReward reward, string rewardID)
        {
            if (reward is AddValueCountReward valueCountReward)
            {
                LoadedSpriteKind keyKind = GetSpriteKind(valueCountReward.RewardValueCount?.Key);
                if (keyKind != LoadedSpriteKind.None)
                {
                    return keyKind;
                }
            }

            if (ItemParamGetter.HasItem(rewardID))
            {
                return LoadedSpriteKind.Item;
            }

            return TagParamGetter.HasTag(rewardID)
                ? LoadedSpriteKind.Tag
                : LoadedSpriteKind.None;
        }

        /// <summary>
        /// A null key falls to the default arm and returns None, so the caller goes on to the ID
        /// lookups.
        /// </summary>
        static LoadedSpriteKind GetSpriteKind(IItemKey rewardKey)
        {
            return rewardKey switch
            {
                ItemID => LoadedSpriteKind.Item,
                TagID => LoadedSpriteKind.Tag,
                _ => LoadedSpriteKind.None
            };
        }

        /// <summary>
        /// None, or any other kind, releases nothing.
        /// </summary>
        static void ReleaseLargeSprite(string rewardID, LoadedSpriteKind rewardKind)
        {
            switch (rewardKind)
            {
                case LoadedSpriteKind.Item:
                    ItemParamGetter.ReleaseLargeSprite(rewardID);
                    break;
                case LoadedSpriteKind.Tag:
                    TagParamGetter.ReleaseLargeSprite(rewardID);
                    break;
            }
        }
        /// <summary>
        /// Reused by this cell. Each Build method clears its builder before appending, so text
        /// never carries over from a previous lease.
        /// </summary>
        readonly StringBuilder _rewardBuilder  = new ();
        readonly StringBuilder _penaltyBuilder = new ();

        /* ---------- 組み立てユーティリティ ---------- */

        string BuildRewardText(string description)
        {
            // Produces the localized header, then " : " and a newline, then the lease description.
            string header = LocalizedTextGetter.GetPactData("Get");
            _rewardBuilder.Clear();
            return _rewardBuilder
                .Append(header)
                .Append(" : \n")
                .Append(description)
                .ToString();
        }
        
        /// <summary>
        /// Produces the localized label, then " + ", then the increase; for example, an increase of
        /// 3 ends the text with " + 3".
        /// </summary>
        string BuildPenaltyText(int increase)
        {
            string label = LocalizedTextGetter.GetMessageData("RepaymentCount");
            _penaltyBuilder.Clear();
            return _penaltyBuilder
                .Append(label)
                .Append(" + ")
                .Append(increase)
                .ToString();
        }
        /// <summary>
        /// Tells which getter a large sprite came from; None means no large sprite applies.
        /// </summary>
        enum LoadedSpriteKind
        {
            None,
            Item,
            Tag
        }
    }
}
