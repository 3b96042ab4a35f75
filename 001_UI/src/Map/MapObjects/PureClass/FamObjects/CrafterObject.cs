/*
 * Recipe crafter that fills its demand inventories from neighbours and exposes its result
 * inventory as an output port, while the crafting state machine itself runs in
 * CrafterFamObjectBase. Ingredients arrive by two routes: the base's gather states call
 * TryGatherIngredients, which asks each Output-type neighbour for every ingredient ID that
 * CanReceive still accepts, and conveyor pushers are drained through Pull, which hands the pulled
 * count to TryReceive for deposit. CanReceive decides which IDs are requested from neighbours and
 * what Pull tells a terminal source.
 */
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.Inventory;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Crafter"/>
    /// </summary>
    public class CrafterObject
        : CrafterFamObjectBase,
          IIoPortIn,
          IConveyorSlotPuller,
          IIoPortOut,
          IConveyorSlotPusher
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Crafter;

        private const CrafterKind CrafterKind = Items.Craft.CrafterKind.Crafter;
        /// <inheritdoc cref="CrafterKind.Crafter"/>
        public override CrafterKind GetKind()
        {
            // The base constructor calls GetKind through CreateCraftExecutor before any derived
            // constructor body runs, so this returns a constant and must not read instance state.
            return CrafterKind.Crafter;
        }


        public CrafterObject(Fams.FamObjectArgs args)
            : base(args, Fams.EditIfFamAdd.FamType.Crafter) { }

        /// <summary>
        /// Lets FarmerObject and SummonerObject reuse this ingredient and output handling under
        /// their own FamType.
        /// </summary>
        protected CrafterObject(Fams.FamObjectArgs args, Fams.EditIfFamAdd.FamType f)
            : base(args, f) { }

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            await base.Connect(myDir, neighbourObj, neighbourIo);

            // The awaited base Connect can finish after the lease is lost or the pivot is
            // destroyed, so work is not started in that case.
            if (!IsLeaseValid || IsPivotDestroyed)
            {
                return;
            }

            // 출력 포트를 가진 이웃과 연결되면 작업 시작을 시도한다.
            if (neighbourObj is IIoPortOut)
            {
                // TryStartWorking returns early when already working or when the recipe is not
                // executable, so repeated connections do not restart a running cycle.
                TryStartWorking();
            }
        }

        /// <summary>
        /// Returns false with no recipe, when itemID has no demand inventory, or when no demand
        /// entry is of Resource type; otherwise it compares held stock against a cap of
        /// 2^(Resource-type entries) × demanded count.
        /// </summary>
        private bool CanReceive(string itemID)
        {
            if (OnGoingRecipe == null)
            {
                return false;
            }

            var target = GetDemandInvList();

            var typeResourceCount = 0;
            var containCount = 0;
            var demandCount = 0;

            var isContain = false;

            // typeResourceCount counts every Resource-type demand entry, not only the one for
            // itemID; if itemID appears in several entries, the last one sets containCount and
            // demandCount.
            foreach (var invMono in target)
            {
                var objID = invMono.DemandItem.ItemID;
                // 재료 개수 구하기 위해.
                if (ItemParamGetter.GetType(objID) == Item.Type.Resource)
                {
                    typeResourceCount++;
                }

                // 들어온 요청이 어떤 재료인지 확인
                if (objID == itemID)
                {
                    isContain = true;

                    // 보유 개수와 필요 개수
                    containCount = invMono.CurrentContainCount;
                    demandCount = invMono.DemandItem.Count;
                }
            }

            // 요청된 재료가 없으면 false
            if (!isContain)
            {
                return false;
            }

            // 자원이 없으면 false
            if (typeResourceCount == 0)
            {
                // Example: with two Resource entries and a demand of 3 the cap is 2^2 × 3 = 12, so
                // holding 10 returns true and holding 12 returns false.
                return false;
            }

            // 2^(자원 종류 수) * 필요 개수가 보유 개수보다 크면 true
            return System.Math.Pow(2d, typeResourceCount) * demandCount > containCount;
        }

        /// <summary>
        /// Deposits the whole ItemCount into the first demand inventory for that ID whose depositor
        /// accepts it; returns true if any deposit succeeded, and false with no recipe or no
        /// matching ingredient.
        /// </summary>
        public bool TryReceive(ItemCount demandCount)
        {
            var returnValue = false;

            if (OnGoingRecipe is null)
            {
                return false;
            }

            // Non-ItemCount ingredients are skipped; each matching ItemCount entry runs its own
            // search for an inventory.
            foreach (var ingredient in OnGoingRecipe.Ingredients)
            {
                if (ingredient is not ItemCount ingredientItemcount)
                {
                    continue;
                }

                // 들어온 요청에 따른 재료 대상 필터링
                if (demandCount.ItemID != ingredientItemcount.ItemID)
                {
                    continue;
                }

                var invObjs = GetDemandInvList();

                // 넣을 공간 찾기
                foreach (var invMono in invObjs)
                {
                    if (invMono.DemandItem.ItemID != ingredientItemcount.ItemID)
                    {
                        continue;
                    }


                    // The second value from Deposit is ignored; only a success ends the search.
                    var (isSucceed, _) = invMono.GetDepositor().Deposit(demandCount);
                    if (isSucceed)
                    {
                        returnValue = true;
                        break;
                    }
                }
            }

            return returnValue;
        }


        /// <summary>
        /// Asks one output neighbour for each ingredient ID that CanReceive still accepts; returns
        /// true if the neighbour reported any output.
        /// </summary>
        private bool TryReceiveAnyIngredient(IIoPortOut ioPortOut)
        {
            if (OnGoingRecipe == null)
            {
                return false;
            }

            var returnValue = false;

            foreach (var ingredient in OnGoingRecipe.Ingredients)
            {
                if (ingredient is not ItemCount asItemCount)
                {
                    continue;
                }

                // 대응되는 인벤토리 없음
                if (!CanReceive(asItemCount.ItemID))
                {
                    continue;
                }

                if (ioPortOut.TryOutputByID(this, asItemCount.ItemID))
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }
        public void Pull(IConveyorSlotPusher pullSource, float pullDistance = 1f)
        {
            bool terminalCanReceive;
            // Only a terminal provider gets a CanReceive answer for its item; any other source is
            // told false.
            if (pullSource is IConveyorTerminalItemProvider terminalProvider) //포장 :감
            {
                var terminalItemID = terminalProvider.CheckTerminalItemID();            
                terminalCanReceive = CanReceive(terminalItemID);
            }
            else // 맨땅
            {
                terminalCanReceive = false;
            }

            var pullResult = pullSource.Push(terminalCanReceive, pullDistance);       
            if (pullResult.Count <= 0)
            {
                return;
            }
            // pulledItem is refilled on each pull, and the slot view goes back to the pool before
            // the deposit because only the ID and count are kept.
            pulledItem.SetItemID(pullResult.ItemId);
            pulledItem.SetCount(pullResult.Count);
            ConveyorSlotViewPool.Instance.Release(pullResult.View);
            TryReceive(pulledItem);
        }

        protected override bool TryGatherIngredients()
        {
            var returnValue = false;

            // Only connections typed Output that implement IIoPortOut are asked; the result is
            // true if any of them supplied something.
            foreach (var (connectedObj, ioType) in connections)
            {
                if (ioType != IOType.Output)
                {
                    continue;
                }

                if (connectedObj is not IIoPortOut asIIoportOut)
                {
                    continue;
                }

                if (TryReceiveAnyIngredient(asIIoportOut))
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        public bool TryOutputAny(IIoPortIn outPutTo)
        {
            // A ConveyorObject target gets false without touching the result inventory, and other
            // targets go through ItemTransferHelper; TryOutputByID has no such check.
            if (outPutTo is ConveyorObject)
            {
                return false;
            }

            return ItemTransferHelper.TryOutputAny(GetResultInv(), outPutTo);
        }

        public bool TryOutputByID(IIoPortIn outPutTo, string itemID)
        {
            return ItemTransferHelper.TryOutputByID(GetResultInv(), outPutTo, itemID);
        }

        public void SetOutPortPreview(Color color, Sprite sprite = null)
        {
            // The base SetCreatingItemPreview reaches this through IIoPortOut, and the colour and
            // sprite are applied to every out port.
            SetPortOutPreviewToAllOut(color, sprite);
        }


    }
}
