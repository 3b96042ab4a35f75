using System;
using System.Collections.Generic;
using Animator.Spine;
using Buff.BuffManagerHelpers;
using Cysharp.Threading.Tasks;
using EditorExtensions;
using UI.SelectableWindow.ISelectableWindows;
using Items;
using Items.Delivery;
using Items.Inventory;
using Items.ValueCountSettings;
using Items.Craft;
using Items.Inventory.Crafting;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.PureClass.FamObjects.CrafterHelpers;
using Stats;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// 제작형 Fam 공통 런타임입니다. 작업자/제작기/팜/용광로/소환기가 같은 상태 이벤트와 정리
    /// 루틴을 사용하도록 묶어 둔 상속 기반 클래스이며, 상태 의미는 <see cref="CrafterKind"/> 축으로 분리합니다.
    /// </summary>
    public abstract class CrafterFamObjectBase : FamObject, ICraftAble, IFamWorkTickable
    {
        /// <summary>
        /// Set only by TryStartWorking and cleared by both stop paths; TickWork stops the machine
        /// as soon as this is false.
        /// </summary>
        private bool _isWorking;
        private FamWorkProgress _workProgress;
        /// <summary>
        /// Each transition goes through SetWorkState, which also resets _workProgress so every
        /// state times its own interval from zero.
        /// </summary>
        private WorkState _workState;
        /// <summary>
        /// False means the next successful evaluation plays the WorkingStart phase; true means
        /// back-to-back crafts skip it.
        /// </summary>
        private bool _hasEnteredCraftingInterval;

        // 역할별 책임으로 분리된 헬퍼들
        private readonly CraftUISyncHandler _uiSyncHandler;
        private readonly CraftIngredientsManager _craftIngredientsManager;
        private readonly CraftRecipeSwitcher _craftRecipeSwitcher;
        private readonly CraftInventoryManager _craftInventoryManager;
        private readonly WorkingProgressUI _workingProgressUI;
        private CraftExecutor _craftExecutor;

        // 크래프팅 완성한 구간에 대해서만 일단 알림 받는다.
        private OnCraftCompleteExecutor _craftNotifications;

        /// <summary>
        /// <inheritdoc cref="FamObject.GetKind"/>
        /// </summary>
        public abstract CrafterKind GetKind();

        protected abstract bool TryGatherIngredients();

        private readonly CrafterAnimationController _animController;
        
        /// <summary>
        /// CrafterFamObject 생성자.
        /// FamObjectArgs를 통해 주입받은 의존성들을 헬퍼 클래스에 전달하여 초기화합니다.
        /// </summary>
        protected CrafterFamObjectBase(Fams.FamObjectArgs args, Fams.EditIfFamAdd.FamType famType) : base
        (
            new FamObjectParams(famType.ToString(), args.Pivot, args.Inv, famType, args.CommonParamsOnBoot, args.WorkScheduler),
            new ConnectableObject.ConnectableObjParams(args.CommonParamsOnBoot.IOPattern, args.PutDirection, args.transportManager)
        )
        {
            // Searches inactive children too; a missing controller is only logged, so every
            // animation call below tolerates a null controller.
            _animController = args.Pivot.GetComponentInChildren<CrafterAnimationController>(true);
            if (!_animController)
            {
                Debug.LogError("Missing Animation Controller");
            }
            // 역할별 매니저 초기화
            _craftIngredientsManager = new CraftIngredientsManager(
                getResourceTagsRecorder,
                GetBuffTagsRecorder);
            _craftInventoryManager = new CraftInventoryManager(_craftIngredientsManager);

            _workingProgressUI = args.Pivot.GetComponentInChildren<WorkingProgressUI>(true);
            _uiSyncHandler = new CraftUISyncHandler(
                _workingProgressUI,
                _craftInventoryManager,
                _craftIngredientsManager,
                getResourceTagsRecorder,
                GetBuffTagsRecorder);
            // Starts the UI with no recipe so the window shows an empty state until ChangeRecipe
            // is called.
            _uiSyncHandler.SetRecipe(null);

            _craftRecipeSwitcher = new CraftRecipeSwitcher(_craftInventoryManager);

            // CraftExecutor 초기화
            CreateCraftExecutor(args);
        }

        /// <summary>
        /// GetKind is abstract and is called here from the base constructor, so overrides must not
        /// depend on subclass fields set in their own constructors.
        /// </summary>
        private void CreateCraftExecutor(Fams.FamObjectArgs args)
        {
            _craftNotifications = StatsCollector.Instance.OnCraftCompleteExecutor;
            _craftExecutor = new CraftExecutor(
                GetKind(),
                _craftNotifications,
                GetBuffTagsRecorder,
                getResourceTagsRecorder,
                _craftIngredientsManager,
                _craftInventoryManager
            );
        }

        /// <summary>
        /// 재료 부족은 상태머신의 MISSING 상태로만 표현한다.
        /// SmelterObject는 이 값을 false로 재정의해 즉시 IO 시도를 유지한다.
        /// </summary>
        protected virtual bool DeferIngredientGather => true;

        public ResourceTagsRecorder getResourceTagsRecorder => DeliveryDepositor.MainDepositor.GetRecorder();
        private BuffTagsRecorder GetBuffTagsRecorder => Buff.BuffManager.PlayerBuffManager.GetBuffTagsRecorder();
        public Recipe OnGoingRecipe => _craftRecipeSwitcher.OnGoingRecipe;

        /// <summary>
        /// 레시피 인덱스로 리소스 DB 조회를 반복하지 않도록 CraftInventoryManager의 캐시된 리스트를 반환합니다.
        /// </summary>
        /// <returns>CraftResultInventory (lazy loading으로 캐싱됨)</returns>
        protected CraftResultInventory GetResultInv()
        {
            return _craftInventoryManager.ResultInv;
        }

        /// <summary>
        /// 레시피 재료(IngredientsObject) 인벤토리 목록을 반환합니다.
        /// </summary>
        protected List<DemandItemInventory> GetDemandInvList()
        {
            return _craftInventoryManager.DemandInvList;
        }

        /// <summary>
        /// 모든 재료가 충분한지 확인합니다.
        /// 일반 재료와 태그 재료를 모두 확인합니다.
        /// </summary>
        private bool IsEnoughIngredients()
        {
            // 1. 일반 재료 확인
            foreach (var invMono in _craftInventoryManager.DemandInvList)
            {
                if (!invMono.CheckIsEnough(invMono.DemandItem.ItemID))
                {
                    return false;
                }
            }

            // 2. 태그 재료 확인
            if (!_craftIngredientsManager.IsEnoughTags(OnGoingRecipe))
            {
                return false;
            }

            // 3. 촉매 재료 확인 (검사만, 소비 안 함)
            if (!_craftIngredientsManager.IsEnoughCatalysts(OnGoingRecipe))
            {
                return false;
            }

            return true;
        }

        protected void TryStartWorking()
        {
            // Guard against double start: a second call while working would reset progress
            // mid-cycle.
            if (!RecipeRuntimePolicy.IsExecutable(OnGoingRecipe) || _isWorking || !IsLeaseValid || IsPivotDestroyed)
            {
                return;
            }

            _isWorking = true;
            _workState = WorkState.InitialStart;
            _hasEnteredCraftingInterval = false;
            _workProgress.Reset();
            SetAnimationSpeed(1f);

            // If BeginWorking refuses, the flags are rolled back so a later call can try again.
            if (!BeginWorking())
            {
                _isWorking = false;
                _hasEnteredCraftingInterval = false;
            }
        }

        /// <summary>
        /// 실제 제작은 거치는 시간 없이 바로 끝나지만, 제작 개시/재료 부족 같은 관찰 가능한 상태
        /// 전이는 애니메이션 구간 동안 1초가 지난 뒤에만 진행한다.
        /// </summary>
        private enum WorkState
        {
            InitialStart,
            Evaluate,
            NoRecipeWait,
            GatherBeforeMissing,
            GatherAfterCraft,
            Missing,
            WorkingStart,
            RecipeWorking,
            WorkingEnd,
        }

        /// <summary>
        /// worker thread에서는 MonoBehaviour, UIElement 등에 접근하지 않습니다.
        /// 제작 틱에는 전역 Animation Speed Modifier를 포함하고 상태별 기준 시간은 1초입니다.
        /// </summary>
        public void TickWork(float deltaTime)
        {
            // Any loss of lease, pivot or working flag stops on the next tick, which also returns
            // pending ingredients.
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
            {
                StopWorking();
                return;
            }

            switch (_workState)
            {
                case WorkState.InitialStart:
                    // The opening wait advances with a fixed speed of 1 against 0.5 of work, so it
                    // ignores the global speed modifier.
                    if (_workProgress.Advance(deltaTime, 1f, 0.5f))
                    {
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }
                    break;

                case WorkState.Evaluate:
                    EvaluateNextWork();
                    break;

                case WorkState.NoRecipeWait:
                    // 재료를 다시 소비하는 쪽은 레시피 교체 호출 경로라서, 외부 교체만 누적된
                    // Evaluate 틱에서 1초 기준 대기를 통과시켜 새 레시피를 평가한다.
                    if (AdvanceCurrentSpeed(deltaTime, requiredWork: 1f))
                    {
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }
                    break;

                case WorkState.GatherBeforeMissing:
                    // Gathering runs one tick after the shortage was found, so it happens in its
                    // own tick rather than in the same tick as the evaluation.
                    TryGatherIngredients();
                    EnterMissing();
                    break;

                case WorkState.GatherAfterCraft:
                    TryGatherIngredients();
                    SetWorkState(WorkState.Evaluate);
                    EvaluateNextWork();
                    break;

                case WorkState.Missing:
                    // 재료 부족 표시는 두 배만큼 지속합니다.
                    if (AdvanceCurrentSpeed(deltaTime, requiredWork: 2f))
                    {
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }
                    break;

                case WorkState.WorkingStart:
                    // 중요한 이벤트이므로 절반으로 재생합니다.
                    if (!AdvanceCurrentSpeed(deltaTime, requiredWork: 0.5f))
                    {
                        // Returns early until the half-second start animation is done; ingredients
                        // are only consumed after it.
                        return;
                    }

                    BeginRecipeWorking();
                    break;

                case WorkState.RecipeWorking:
                    AdvanceRecipeWork(deltaTime);
                    break;

                case WorkState.WorkingEnd:
                    if (AdvanceCurrentSpeed(deltaTime, requiredWork: 0.5f))
                    {
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }
                    break;

                default:
                    // Reaching this means _workState holds a value outside the enum.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void OnWorkTickException()
        {
            StopWorking();
        }

        /// <summary>
        /// Picks the next state: no recipe waits, a shortage shows the missing state, otherwise
        /// crafting starts, with the start phase only after an interval.
        /// </summary>
        private void EvaluateNextWork()
        {
            // 새 평가값을 읽은 다음 애니메이션 속도를 적용한다.
            SetAnimationSpeed(GetWorkSpeedForProgress());

            // With no recipe the shortage flag is cleared so the UI does not show a stale warning.
            if (OnGoingRecipe is null)
            {
                _uiSyncHandler.SetIngredientShortageFeedback(false);
                SetWorkState(WorkState.NoRecipeWait);
                return;
            }

            if (!IsEnoughIngredients())
            {
                _uiSyncHandler.SetIngredientShortageFeedback(true);
                if (DeferIngredientGather)
                {
                    SetWorkState(WorkState.GatherBeforeMissing);
                }
                else
                {
                    TryGatherIngredients();
                    EnterMissing();
                }
                return;
            }

            _uiSyncHandler.SetIngredientShortageFeedback(false);

            // Missing/NoRecipe에서 복귀할 때만 시작 동작을 표시한다. 연속 제작은 제외한다.
            var shouldPlayStart = !_hasEnteredCraftingInterval;
            // The start animation is set even for back-to-back crafts; only the WorkingStart wait
            // is skipped.
            _animController?.SetAnimWorkingStart();
            _hasEnteredCraftingInterval = true;

            if (shouldPlayStart)
            {
                SetWorkState(WorkState.WorkingStart);
                return;
            }

            BeginRecipeWorking();
        }

        private void BeginRecipeWorking()
        {
            if (OnGoingRecipe is null)
            {
                _uiSyncHandler.SetIngredientShortageFeedback(false);
                SetWorkState(WorkState.Evaluate);
                return;
            }

            _uiSyncHandler.SetIngredientShortageFeedback(false);

            // Consumption happens at most once per cycle; a retry after an earlier success does
            // not consume twice.
            if (!_craftIngredientsManager.HasConsumedIngredients)
            {
                _craftIngredientsManager.TryConsumeIngredients(OnGoingRecipe);
            }

            // Still not consumed means the stock changed since IsEnoughIngredients passed; partial
            // holdings are returned before showing missing.
            if (!_craftIngredientsManager.HasConsumedIngredients)
            {
                // 중복 Evaluate 틱이나 evaluation 사이의 재료 변동에 대비한 fail-safe.
                _craftIngredientsManager.ReturnIngredients();
                _uiSyncHandler.SetIngredientShortageFeedback(true);
                EnterMissing();
                return;
            }

            _uiSyncHandler.SetIngredientShortageFeedback(false);
            _animController?.SetAnimWorking();
            SetWorkState(WorkState.RecipeWorking);
        }

        private void AdvanceRecipeWork(float deltaTime)
        {
            // Captured before the craft so a recipe switch during ExecuteCraft can be detected by
            // reference below.
            var startedRecipe = OnGoingRecipe;
            if (startedRecipe is null)
            {
                StopWorkingForRecipeChange();
                return;
            }

            var animationSpeed = GetWorkSpeedForProgress();
            SetAnimationSpeed(animationSpeed);

            // The required time is recomputed every tick from the current speed, so a change in
            // speed mid-cycle changes the target as well as the rate.
            var requiredWork = RecipeParam.GetEffectiveRequireTime(startedRecipe,
                animationSpeed);
            var virtualCycleCompleted = _workProgress.Advance(deltaTime, animationSpeed,
                requiredWork);
            // Refreshes progress before the completion check so the bar reaches full on the
            // finishing tick.
            _uiSyncHandler.RefreshWorkingProgress(_workProgress.GetNormalized(requiredWork));

            if (!virtualCycleCompleted)
            {
                return;
            }

            // If the craft fails, progress is not reset and the craft is tried again on the next
            // tick.
            if (!TryExecuteCraft())
            {
                return;
            }

            // 아이템 생성은 현재 틱에만 처리하고 주기 시간은 일정하게 유지한다.
            // 생성 직후의 상태 변경은 다음 주기 시작에서 평가한다.
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid ||
                !ReferenceEquals(startedRecipe, OnGoingRecipe))
            {
                return;
            }

            // 생성과 재료 재평가가 성공한 뒤에만 리셋해 예외/중단 시 허위 리셋을 막는다.
            SetCreatingItemPreview();
            _uiSyncHandler.RefreshWorkingProgress(0f);

            // Without an animation controller a shortage skips WorkingEnd and goes straight to
            // gathering and evaluating.
            if (!IsEnoughIngredients() && _animController)
            {
                SetWorkingEndAnimation(ensurePlayback: false);
                SetWorkState(WorkState.WorkingEnd);
                return;
            }

            if (DeferIngredientGather)
            {
                SetWorkState(WorkState.GatherAfterCraft);
            }
            else
            {
                TryGatherIngredients();
                SetWorkState(WorkState.Evaluate);
            }
        }

        private void EnterMissing()
        {
            _animController?.SetAnimMissing();
            SetWorkState(WorkState.Missing);
        }

        /// <summary>
        /// Applies the current work speed to both the animation and the timer so they stay in step.
        /// </summary>
        private bool AdvanceCurrentSpeed(float deltaTime, float requiredWork)
        {
            var speed = GetWorkSpeedForProgress();
            SetAnimationSpeed(speed);
            return _workProgress.Advance(deltaTime, speed, requiredWork);
        }

        private void SetWorkState(WorkState state)
        {
            _workProgress.Reset();
            _workState = state;

            // 제작 간격은 교체/재료 부족/중단이나 자동 중지 후 첫 제작의 시작 연출을 다시 허용한다.
            if (state is WorkState.Missing or WorkState.NoRecipeWait or WorkState.WorkingEnd)
            {
                // These states begin an interval, so the next successful evaluation plays
                // WorkingStart again.
                _hasEnteredCraftingInterval = false;
            }
        }

        /// <summary>
        /// NaN never equals itself, so the first SetAnimationSpeed call after a reset always
        /// reaches the controller.
        /// </summary>
        private float _lastAnimationSpeed = float.NaN;

        private void SetAnimationSpeed(float workSpeed)
        {
            // Skips the controller call when the speed has not changed.
            if (_lastAnimationSpeed == workSpeed) return;
            _lastAnimationSpeed = workSpeed;
            _animController?.SetTimeScale(workSpeed);
        }

        private void SetWorkingEndAnimation(bool ensurePlayback = true)
        {
            if (!_animController)
            {
                return;
            }

            if (ensurePlayback)
            {
                var speed = _lastAnimationSpeed;
                // Zero, negative, NaN or infinite speed would freeze or break the end animation,
                // so it is forced to 1 first.
                if (speed <= 0f || float.IsNaN(speed) || float.IsInfinity(speed))
                {
                    _animController.SetTimeScale(1f);
                    _lastAnimationSpeed = 1f;
                }
            }

            _animController.SetAnimWorkingEnd();
        }

        /// <summary>
        /// 본 작업 조건에 대해 작업 시간이 임계치를 넘어갈 때 실행합니다.
        /// CraftExecutor로 제작 로직을 위임합니다.
        /// </summary>
        private bool TryExecuteCraft()
        {
            if (!RecipeRuntimePolicy.IsExecutable(OnGoingRecipe) ||
                _craftInventoryManager.ResultInv == null)
            {
                return false;
            }

            // CraftExecutor로 제작 로직 실행
            return _craftExecutor.ExecuteCraft(OnGoingRecipe, _craftInventoryManager.ResultInv);
        }

        public override void StopWorking()
        {
            // Captured before clearing so the end animation and display stop only run when work
            // was actually in progress.
            var wasWorking = _isWorking;
            _isWorking = false;
            _hasEnteredCraftingInterval = false;
            _workProgress.Reset();

            // Ingredient를 반환해서 Pending Ingredient object가 사라지지 않는 문제를 해결.
            _craftIngredientsManager.ReturnIngredients();

            // 호출자가 Fam 스폰을 취소했거나 자동 중지한 경우에만 마지막 관찰 가능한 상태를 정리한다.
            if (wasWorking && !IsPivotDestroyed && IsLeaseValid)
            {
                SetWorkingEndAnimation();
                StopDisplay();
            }

            // Cancel/Destroy 뒤 같은 속도 값이 들어와도 애니메이션 속도를 다시 적용하도록 한다.
            _lastAnimationSpeed = float.NaN;

            base.StopWorking();
        }

        /// <summary>
        /// Like StopWorking but refreshes the progress bar to zero instead of stopping the
        /// selection display, so the window stays open across a recipe switch.
        /// </summary>
        private void StopWorkingForRecipeChange()
        {
            _isWorking = false;
            _hasEnteredCraftingInterval = false;
            _workProgress.Reset();

            // 제작은 취소하고 아직 소비하지 않은 재료만 돌려준다.
            _craftIngredientsManager.ReturnIngredients();

            if (!IsPivotDestroyed && IsLeaseValid)
            {
                SetWorkingEndAnimation();
                _uiSyncHandler.RefreshWorkingProgress(0f);
            }

            _lastAnimationSpeed = float.NaN;

            base.StopWorking();
        }

        public void CommandRecipe(Recipe recipe)
        {
            ChangeRecipe(recipe);
            // The recorded recipe is the one after the change, which may differ from the argument
            // after normalisation or a rejected switch.
            _craftNotifications?.RecordRecipeCommand(GetKind(), OnGoingRecipe);
        }

        /// <summary>
        /// 레시피 변경 과정을 CraftRecipeSwitcher에 위임합니다.
        /// </summary>
        public RecipeChangeResult ChangeRecipe(Recipe recipe)
        {
            recipe = RecipeRuntimePolicy.NormalizeForRuntime(recipe);

            // OnGoingRecipe 추적용 로컬 변수
            // Switcher가 변경하는 시점을 외부에서 감지 (Switcher 내부가 리팩토링되어도 이 코드는 불변)
            var oldRecipe = OnGoingRecipe;

            // 레시피 변경 여부 판단: 기존 레시피가 null이 아니고, 새 레시피와 다를 때
            bool hasRecipeChange = oldRecipe is not null && !ReferenceEquals(oldRecipe, recipe);

            // Switcher의 순수 로직만 담당 (레시피 변경, 인벤토리 초기화)
            var result = _craftRecipeSwitcher.ChangeRecipe(
                recipe,
                hasRecipeChange ? new Action(StopWorkingForRecipeChange) : null
            );

            // 변경 완료 후 후속 처리
            _uiSyncHandler.SetRecipe(OnGoingRecipe);
            // Refreshed after every change, including to null, so the port preview is hidden when
            // there is no result item.
            SetCreatingItemPreview();

            // 레시피가 설정되면 작업 시작
            if (OnGoingRecipe != null)
            {
                // TryStartWorking returns immediately when already working, so setting the same
                // recipe again does not restart the cycle.
                TryStartWorking();
            }

            return result;
        }

        /// <summary>
        /// 현재 레시피의 생성 아이템을 미리보기로 표시합니다.
        /// 제작기의 IO Port를 통해 아이템이 출력될 때의 미리보기를 표시합니다.
        /// CurrentContainCount를 통해 버퍼에 아이템이 있는지 확인하여 색상을 결정합니다.
        /// </summary>
        private void SetCreatingItemPreview()
        {
            if (this is IIoPortOut ioPortOut)
            {
                var resultInv = GetResultInv();
                if (resultInv != null)
                {
                    if (resultInv.Result is not ItemCount itemCount)
                    {
                        // 생성 아이템이 없으면 미리보기 숨김
                        ioPortOut.SetOutPortPreview(Color.clear);
                        return;
                    }

                    // varcount를 가져와서 preview
                    var itemStr = itemCount.ItemID;
                    var itemType = ItemParamGetter.GetType(itemStr);

                    if (itemType == Item.Type.Resource)
                    {
                        // 아이템 종류에 대한 sprite 찾아서 세팅
                        var itemSprite = ItemDB.GetItemByID(itemStr).GetSprite();

                        // 버퍼에서 아이템을 추출할 수 있는지 확인
                        var containIndex = resultInv.CurrentContainCount;
                        // An empty result buffer still shows the upcoming item, drawn at half
                        // opacity.
                        if (containIndex > 0)
                        {
                            // 추출 가능: sprite를 흰색으로 설정
                            ioPortOut.SetOutPortPreview(Color.white, itemSprite);
                        }
                        else
                        {
                            // 추출 불가능: sprite를 반투명하게 설정
                            ioPortOut.SetOutPortPreview(new Color(1f, 1f, 1f, 0.5f), itemSprite);
                        }
                    }
                    else
                    {
                        // 장비는 sprite 미리보기 미지원
                        ioPortOut.SetOutPortPreview(Color.white);
                    }
                }
                else
                {
                    // 출력 인벤토리가 없으면 기본 색상으로 표시
                    ioPortOut.SetOutPortPreview(Color.white);
                }
            }
        }

        /// <summary>
        /// 제작 결과 인벤토리를 읽기 전용 pusher 계약으로 노출한다.
        /// 슬롯 뷰 생성/추출/상한은 전송 로직이 처리하고, Fam 종류별 전송 타입은 계속 보존한다.
        /// </summary>
        public PushResult Push(bool isPullerEmpty, float a)
        {
            // The float argument is not used; the pusher decides from the result inventory alone.
            return ConveyorSlotPushUtil.PushFromCraftResultInv(
                GetResultInv(),
                HasAnyResult(),
                isPullerEmpty);
        }

        public void SetWindow(CraftWindow craftWindow)
        {
            _uiSyncHandler.SetWindow(craftWindow);
        }

        public void CloseCraftWindow()
        {
            _uiSyncHandler?.CloseWindow();
        }

        /// <summary>
        /// 생성 인벤토리가 출력되어야 하는지 확인합니다.
        /// </summary>
        public bool HasAnyResult()
        {
            if (GetResultInv() is null)
            {
                return false;
            }

            // Item1 of the tuple is whether any index holds an item.
            var db = GetResultInv().GetDB();
            var contains = db.GetAnyContainsIndex();

            return contains.Item1;
        }

        /// <summary>
        /// 레시피가 선택된 Crafter의 표시를 갱신합니다.
        /// </summary>
        public async UniTask StartDisplay(RecipeUIManager uiManager)
        {
            await _uiSyncHandler.StartDisplay(uiManager);
        }

        /// <summary>
        /// Crafter의 선택이 해제되었을 경우에 해당하는 처리.
        /// </summary>
        public void StopDisplay()
        {
            _uiSyncHandler.StopDisplay();
        }

        public override void OnPivotDestruction()
        {
            // Closes the window before base teardown so the UI handler no longer points at a
            // destroyed pivot.
            CloseCraftWindow();
            base.OnPivotDestruction();
        }
    }
}
