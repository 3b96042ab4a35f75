using Cysharp.Threading.Tasks;
using Items.Craft;
using Items.Inventory;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using UnityEngine;
namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Smelter"/> — 결과물 출력을 가진 용광로 FAM.
    /// <br></br>CrafterObject의 버퍼 수령을 상속하지 않고 CraftObject와 같은 제작 상태 의미를 공유한다.
    /// <br></br>커넥션 연결시나 인벤토리(IO 포트) 변경시 작업에 대한 피드백 업데이트
    /// </summary>
    public class SmelterObject
        : CrafterFamObjectBase,
          IIoPortOut,
          Map.FieldItem.IConveyorSlotPusher
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Smelter;
        private const CrafterKind Kind = CrafterKind.Smelter;
        /// <inheritdoc cref="CrafterKind.Smelter"/>
        public override CrafterKind GetKind() => CrafterKind.Smelter;

        public SmelterObject(Fams.FamObjectArgs args)
            : base(args, Fams.EditIfFamAdd.FamType.Smelter) { }

        /// <summary>
        /// The Smelter has no intake buffer, so it never gathers; it relies on ingredients that
        /// reach its demand inventories by other paths.
        /// </summary>
        protected override bool TryGatherIngredients()
        {
            // 재료 버퍼를 따로 채우지 않기 때문에 항상 false
            return false;
        }

        /// <summary>
        /// 용광로는 재료 수집을 다음 틱으로 미루지 않고 즉시 시도한다.
        /// </summary>
        protected override bool DeferIngredientGather => false;

        public void SetOutPortPreview(Color color, Sprite sprite = null)
        {
            SetPortOutPreviewToAllOut(color, sprite);
        }

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            await base.Connect(myDir, neighbourObj, neighbourIo);

            if (!IsLeaseValid || IsPivotDestroyed)
            {
                return;
            }

            // 출력 포트를 가진 이웃과 연결되면 작업 시작을 시도한다.
            if (neighbourObj is IIoPortOut)
            {
                TryStartWorking();
            }
        }
        public bool TryOutputAny(IIoPortIn outPutTo)
        {
            // Like the Crafter, a Smelter never pushes output straight into a conveyor through
            // this path.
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
       

    }
}
