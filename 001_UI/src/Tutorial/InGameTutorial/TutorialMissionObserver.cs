/*
 * Wires game events to the tutorial manager's mission updates. Each Set method subscribes to one
 * source's R3 observable and calls the matching method on the manager passed to Initialize, so
 * Initialize must run before any event arrives. Most subscriptions use Take to end after one event
 * or a required count, while the sale, craft and copy/paste ones keep forwarding every event.
 * AddTo ties all subscriptions to this component's lifetime.
 */
using GameState;
using System;
using System.Collections.Generic;
using Fams;
using Input.PlayerAction;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Equip;
using Items.Quests;
using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass.UniqueObjects;
using Player;
using UnityEngine;
using ParamModification = Fams.ParamModification;
using FamType = Fams.EditIfFamAdd.FamType;
using R3;

namespace Tutorial.InGameTutorial
{
    public class TutorialMissionObserver : MonoBehaviour
    {
        private InGameTutorialManager _manager;

        public void Initialize(InGameTutorialManager inGameTutorialManager)
        {
            _manager = inGameTutorialManager;
        }

        public void SetSleepMission(SleepController sleepController)
        {
            // Only the first change into sleep counts; changes out of sleep are filtered out.
            sleepController.SleepStateChanged
                .Where(isSleep => isSleep)
                .Take(1)
                .Subscribe(_ =>
                {
                    _manager.ClearTimeAccelTask();
                }).AddTo(this);
        }

        public void SetPauseMission(PlayerPauseController pauseController)
        {
            pauseController.Paused
                .Take(1)
                .Subscribe(_ =>
                {
                    _manager.ClearPauseTask();
                }).AddTo(this);
        }

        public void SetVacuumMission(MapObjectVacuumer mapObjectVacuumer)
        {
            mapObjectVacuumer.OnVacuum
                .Where(pickupType => pickupType == PickupType.Fam)
                .Take(1)
                .Subscribe(_ =>
                {
                    _manager.ClearVacuumTask();
                }).AddTo(this);
        }

        public void SetPlaceWorkerMission(MapObjectPlacer placer, int requireCount)
        {
            placer.OnMapObjectPlaced
                .Where(placed => placed is WorkerObject)
                .Take(requireCount)
                .Subscribe(_ =>
                {
                    _manager.AddPutWorkerCount();
                }).AddTo(this);
        }

        public void SetCollectIronOreMission(DeliveryDepositor depositor, int requireCount)
        {
            depositor.OnItemDeposited
                .Where(inStruct => inStruct.itemID == "IronOre")
                .Take(requireCount)
                .Subscribe(inStruct =>
                {
                    // One deposit event can carry several items, so the count is raised once per
                    // unit: a delta of 3 adds three. Take still counts events, not items.
                    for (int index = 0; index < inStruct.delta; index++)
                    {
                        _manager.AddCollectedIronOreCount();
                    }
                }).AddTo(this);
        }

        public void SetWorkerSpeedByPortalMission(QuestManager questManager)
        {
            var targetPortal = questManager.GetPortal("PortalWorkerSpeed");
            // Without the portal or its quest no subscription is made, so this mission cannot
            // clear through this path.
            if (targetPortal?.Quest == null) return;

            // The filters run in order on each completion: the mission 3 check, then the manager's
            // discovery check, then Worker WorkSpeed of at least 2. The discovery check is not
            // called while mission 3 is inactive.
            targetPortal.Quest.OnQuestCompleted
                .Where(_ => _manager.IsMission3Active)
                .Where(_ => _manager.ObserveWorkerSpeedPortalDiscovery())
                .Where(_ => IsFamParamAtLeast(FamType.Worker,
                    ParamModification.FamParamName.WorkSpeed,
                    2f))
                .Take(1)
                .Subscribe(_ =>
                {
                    _manager.ClearWorkerSpeedByPortal();
                }).AddTo(this);
        }

        public void SetOrderCompleteMission(Items.Orders.OrderManager orderManager)
        {
            orderManager.OnCompleteOrder
                .Where(_ => _manager.IsMission3Active)
                .Take(1)
                .Subscribe(_ =>
                {
                    _manager.ClearOrder();
                }).AddTo(this);
        }

        public void SetResourceSaleMission(DeliveryDepositor deliveryDepositor,
            QuestManager questManager)
        {
            // The HashSet gives one subscription per depositor even if the given one is also a
            // quest depositor; destroyed Unity objects fail the bool check and are skipped.
            HashSet<DeliveryDepositor> sourceDepositors = new();
            if (deliveryDepositor) sourceDepositors.Add(deliveryDepositor);
            if (questManager?.AllQuestDepositors != null)
            {
                foreach (var depositor in questManager.AllQuestDepositors)
                {
                    if (depositor) sourceDepositors.Add(depositor);
                }
            }

            foreach (var sourceDepositor in sourceDepositors)
            {
                sourceDepositor.OnItemDeposited
                    .Where(deposited => deposited.delta > 0)
                    .Subscribe(deposited =>
                    {
                        // Mission 4 tracking happens only while that mission is active, but the
                        // craft mission sees every sale and applies its own stage filter.
                        if (_manager.IsMission4Active)
                        {
                            _manager.AddMission4ResourceSale(
                                IsItemTagCountAtLeast(deposited.itemID, "Chemical", 1),
                                IsItemTagCountAtLeast(deposited.itemID, "Fuel", 1),
                                deposited.delta);
                        }
                        _manager.CraftMission.Sold(deposited.itemID, deposited.delta);
                    }).AddTo(this);
            }
        }

        public void SetCraftMission(OnCraftCompleteExecutor notifications)
        {
            notifications.OnRecipeCommanded.Subscribe(message =>
            {
                _manager.CraftMission.RecipeCommanded(message.Item1, message.Item2.RecipeID);
            }).AddTo(this);
            notifications.OnCraftCompleted.Subscribe(message =>
            {
                _manager.CraftMission.Crafted(message.Item1, message.Item2?.RecipeID);
            }).AddTo(this);
        }

        public void SetRecipeCopyPasteMission(CopyPasteInputManager copyPasteInputManager)
        {
            // Method groups bind to the CraftMission object current at this call, unlike the
            // lambdas above, which read CraftMission on every event.
            copyPasteInputManager.OnRecipeCopied.Subscribe(_manager.CraftMission.Copied)
                .AddTo(this);
            copyPasteInputManager.OnRecipePasteSucceeded.Subscribe(_manager.CraftMission.Pasted)
                .AddTo(this);
        }

        /// <summary>
        /// Returns true at the first tag with the same ID and a count of at least count; null tags
        /// give false.
        /// </summary>
        private static bool IsItemTagCountAtLeast(string itemID, string tagID, int count)
        {
            var tags = ItemParamGetter.GetTags(itemID);
            if (tags == null) return false;

            foreach (var tag in tags)
            {
                string currentTagID = tag.Item1;
                int currentCount = tag.Item2;
                if (currentTagID == tagID && currentCount >= count) return true;
            }

            return false;
        }

        private static bool IsFamParamAtLeast(FamType famType,
            ParamModification.FamParamName paramName, float count)
        {
            // A parameter that is not found yields false, so it never satisfies the threshold.
            return ParamModification.FamParamsManager.Instance.TryGetParam(famType, paramName,
                out var current) &&
                   current.GetCurrentValue() >= count;
        }
    }
}
