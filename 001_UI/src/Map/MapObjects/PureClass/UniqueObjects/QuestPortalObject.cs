/*
 * Represents a map portal that holds one quest, takes deliveries through the base class's
 * depositor and shows the quest's demand and reward icons on its attached `QuestPortalMono`. A
 * quest is set first with `SetQuest`; `InitializePresentationAsync` then loads the reward visuals
 * and hands them to the mono, and they are released when the pivot is destroyed.
 */
using BaseSystem;
using Utility.Localization;
using System;
using Cysharp.Threading.Tasks;
using Items.Quests;
using Map.FieldItem;
using Map.MapObjects.Mono;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// Carries the constructor inputs. `getDesc` is handed to `SetDescFunc`, and `presentation`
    /// must not be null.
    /// </summary>
    public struct QuestPortalArgs
    {
        public readonly Rarity rarity;
        public readonly string uniqueObjectID;
        public readonly GameObject pivot;
        public readonly Patron patron;
        public readonly Func<string> getDesc;
        public readonly PortalPresentationDefinition presentation;

        public QuestPortalArgs(
            Rarity rarity,
            string uniqueObjectID,
            GameObject pivot,
            Patron patron,
            Func<string> getDesc,
            PortalPresentationDefinition presentation)
        {
            this.rarity = rarity;
            this.uniqueObjectID = uniqueObjectID;
            this.pivot = pivot;
            this.patron = patron;
            this.getDesc = getDesc;
            this.presentation = presentation;
        }
    }
    /// <summary>
    /// クエスト付きポータル。
    /// </summary>
    public class QuestPortalObject : PortalObjectBase, IUniqueObject
    {
        private readonly QuestPortalMono _portalMono;
        private readonly PortalPresentationDefinition _presentation;
        private PortalRewardVisualContent _rewardVisualContent;
        public Quest Quest { get; private set; }
        public Patron Patron { get; }
        public Rarity Rarity { get; }
        public string ID { get; }
        public QuestPortalObject(QuestPortalArgs args, DeliveryDepositorExecutors executors, ConveyorTransportManager conveyorTransportManager) :
            base(args.uniqueObjectID, args.pivot, executors, conveyorTransportManager, false)
        {
            SetDescFunc(args.getDesc);
            // The component may be missing; later calls test it with Unity's object truth check,
            // which is also false once the object is destroyed.
            _portalMono = args.pivot.GetComponent<QuestPortalMono>();
            Patron = args.patron;
            Rarity = args.rarity;
            ID = args.uniqueObjectID;
            _presentation = args.presentation
                ?? throw new ArgumentNullException(nameof(args.presentation));
            InitializeDiscoveryEffect(new IMapObjectDiscoveryColorTarget[] { _portalMono });
        }
        public Items.Delivery.DeliveryDepositor GetDepositor()
        {
            return depositor;
        }
        public override Sprite GetIcon()
        {
            // Shows the reward icon while the mono exists, and otherwise falls back to the
            // patron's face icon.
            if (_portalMono)
            {
                return _portalMono.GetRewardIconSprite();
            }

            return Patrons.GetFaceIcon(Patron);
        }
        public void SetQuest(Quest quest)
        {
            SetQuest(quest, null);
        }
        public void SetQuest(
            Quest quest,
            PortalRewardVisualContent rewardVisualContent)
        {
            // A null quest is ignored, so any quest already set stays in place.
            if (quest == null) return;

            Quest = quest;
            // Stored for `InitializePresentationAsync`. The single-argument overload clears it to
            // null.
            _rewardVisualContent = rewardVisualContent;
            if (_portalMono)
            {
                _portalMono.SetDemandIconSprite(quest.GetSprite());
            }
            quest.SetCompletionMessage(LocalizedTextGetter.GetMapObjectData(GetNameKey()));
        }
        public async UniTask InitializePresentationAsync(
            System.Threading.CancellationToken ct)
        {
            if (Quest == null)
                throw new InvalidOperationException(
                    "Portal Quest is not assigned: " + ID);

            // Requires `SetQuest` to have run first, because the load uses the quest's reward.
            var resources = await PortalPresentationResolver.LoadAsync(
                Quest.Reward,
                _presentation,
                _rewardVisualContent,
                ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                if (!_portalMono)
                    throw new InvalidOperationException(
                        "Portal Mono was destroyed during Sprite load: " + ID);
                _portalMono.SetRewardPresentation(resources, _presentation);
                // Clearing the reference hands ownership to the mono. The `finally` block disposes
                // the resources only when cancellation or a destroyed mono stopped the handoff.
                resources = null;
            }
            finally
            {
                resources?.Dispose();
            }
        }
        public void ReleasePresentation()
        {
            if (_portalMono)
            {
                _portalMono.ReleaseRewardPresentation();
            }
        }
        public override void OnPivotDestruction()
        {
            // Reward visuals are released before the base class handles the pivot's destruction.
            ReleasePresentation();
            base.OnPivotDestruction();
        }
    }
}
