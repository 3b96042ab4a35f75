/*
 * Routes the player's main and sub map-interaction input to the equipped tool, the map-object
 * click handler and the vacuumer, and tracks how long each press is held. OnEnable subscribes to
 * the router singleton's events, but every handler except the intercepted-cancel one returns early
 * until SetEquipAction has supplied the equip handler and vacuumer. Before a main press reaches
 * the tool, the interceptor lets tips blocking, view-only clicks, pause exit, casting cancel and
 * map-object clicks consume it. A performed press stores its request and starts a hold counter
 * that Update advances while the coordinator reports that request as current and held. A release,
 * an abort or a pause cancel resets it.
 */
using UnityEngine;
using Items.Equip;
using UI.Cursor;
using Cysharp.Threading.Tasks;
using Map.MapObjects.PureClass;
using Map;
using Cysharp.Threading.Tasks.Linq;
using UI.Interaction;

namespace Input.PlayerAction
{
    public class ClickActionManager : MonoBehaviour
    {
        EquipActionHandler _equipActionHandler;
        MapObjectVacuumer _mapObjectVacuumer;

        [SerializeField] MapObjectClickHandler _mapObjectClickHandler;
        [SerializeField] PointerOverFinder _pointerOverFinder;

        /// <summary>
        /// Gate for Update and the input handlers. It becomes true only in SetEquipAction and
        /// nothing in this class clears it.
        /// </summary>
        bool _isSetEquipAction = false;

        #region CountHoldFrame
        /// <summary>
        /// ボタンホールド中はtrue
        /// </summary>
        bool _isCountingHold = false;
        /// <summary>
        /// ボタンホールドフレーム数をカウントする
        /// </summary>
        float _holdCounter = 0;
        /// <summary>
        /// 吸込モードの派生ホールド中はtrue
        /// </summary>
        bool _isCountingSubHold = false;
        /// <summary>
        /// 吸込モードの派生ホールドフレーム数をカウントする
        /// </summary>
        float _subHoldCounter = 0;
        #endregion

        /// <summary>
        /// Requests captured when the main and sub presses were performed. Update compares them
        /// with the coordinator's current request to notice that a press was superseded or ended.
        /// </summary>
        UIOperationRequest _mainRequest;
        UIOperationRequest _subRequest;

        #region Action
        /// <summary>
        /// EquipActionHandlerと連携してPlayerが持っている道具の動きを定義する
        /// </summary>
        /// <param name="equipActionHandler">The EquipActionHandler which handles selecting equip actions</param>
        public void SetEquipAction(EquipActionHandler equipActionHandler, MapObjectVacuumer inMapObjectVacuumer)
        {
            _equipActionHandler = equipActionHandler;
            // The click handler is given the equip handler's own CursorHitChecker, so map-object
            // clicks and tool actions hit-test through the same checker.
            CursorHitChecker cursorHitChecker = _equipActionHandler.GetCursorHitChecker();
            _mapObjectClickHandler.SetCursorHitChecker(cursorHitChecker);
            _mapObjectVacuumer = inMapObjectVacuumer;
            _isSetEquipAction = true;
        }

        /// <summary>
        /// EquipActionの実行内容を表す
        /// </summary>
        void Update()
        {
            if (!_isSetEquipAction) return;
            _equipActionHandler.UpdateCursorSet();
            _mapObjectClickHandler.UpdateHold(Time.deltaTime);
            var current = UIInputCoordinator.Current;
            // The abort checks must come first. When the coordinator is missing or has moved to
            // another request, the abort clears the counting flag, so the held checks below
            // short-circuit before they would dereference a null coordinator.
            if (_isCountingHold
                && (current == null || !current.IsRequestCurrent(in _mainRequest)))
                AbortMain();
            if (_isCountingSubHold
                && (current == null || !current.IsRequestCurrent(in _subRequest)))
                AbortSub();
            // The handler receives the time held before this frame's delta is added. The first
            // frame after a press passes 0, then values such as 0.016 and 0.033 follow at 60 fps.
            if (_isCountingHold
                && current.IsRequestHeld(in _mainRequest))
            {
                _equipActionHandler.OnHoldAction(_holdCounter);
                _holdCounter += Time.deltaTime;
            }
            if (_isCountingSubHold && current.IsRequestHeld(in _subRequest))
            {
                _mapObjectVacuumer.OnHoldAction(_subHoldCounter);
                _subHoldCounter += Time.deltaTime;
            }
        }

        void OnEnable()
        {
            PlayerMapInteractionInputRouter mapInteractionInputRouter = PlayerMapInteractionInputRouter.Instance;
            mapInteractionInputRouter.MainPerformedInterceptor += TryConsumeMainActionBeforePlayerAction;
            mapInteractionInputRouter.MainInterceptedCanceled += OnMainInterceptedCanceled;
            mapInteractionInputRouter.MainPerformed += OnMainActionPerformed;
            mapInteractionInputRouter.MainCanceled += OnMainActionCanceled;
            mapInteractionInputRouter.SubPerformed += OnSubActionPerformed;
            mapInteractionInputRouter.SubCanceled += OnSubActionCanceled;
            mapInteractionInputRouter.MapInteractionsCanceledByPause += OnMapInteractionsCanceledByPause;
        }
        void OnDisable()
        {
            _mapObjectClickHandler?.CancelHold();
            PlayerMapInteractionInputRouter mapInteractionInputRouter = PlayerMapInteractionInputRouter.Instance;
            mapInteractionInputRouter.MainPerformedInterceptor -= TryConsumeMainActionBeforePlayerAction;
            mapInteractionInputRouter.MainInterceptedCanceled -= OnMainInterceptedCanceled;
            mapInteractionInputRouter.MainPerformed -= OnMainActionPerformed;
            mapInteractionInputRouter.MainCanceled -= OnMainActionCanceled;
            mapInteractionInputRouter.SubPerformed -= OnSubActionPerformed;
            mapInteractionInputRouter.SubCanceled -= OnSubActionCanceled;
            mapInteractionInputRouter.MapInteractionsCanceledByPause -= OnMapInteractionsCanceledByPause;
        }

        void OnMapInteractionsCanceledByPause()
        {
            if (!_isSetEquipAction) return;
            AbortMain();
            AbortSub();
        }

        /// <summary>
        /// Full teardown of a main hold: it resets the counter, cancels the tool's hold action,
        /// ends the summon voice gesture and cancels any map-object long press, all without sending
        /// the tool a release call.
        /// </summary>
        void AbortMain()
        {
            _isCountingHold = false;
            _holdCounter = 0;
            _equipActionHandler.CancelHoldAction();
            _equipActionHandler.EndSummonVoiceGesture();
            _mapObjectClickHandler.CancelHold();
        }
        void AbortSub()
        {
            _isCountingSubHold = false;
            _subHoldCounter = 0;
            _mapObjectVacuumer.CancelHoldAction();
        }

        /// <summary>
        /// Interceptor run before MainPerformed, where true consumes the press. Tips blocking
        /// swallows it. Without a vacuum equipped, a view-only map click may take it, given a
        /// callback that tries a casting cancel and yields false when one was consumed. While
        /// paused, it is swallowed if the pause exit request is refused. Then a casting cancel, or
        /// a map-object click whose result is not None, consumes it. False means none handled it.
        /// </summary>
        bool TryConsumeMainActionBeforePlayerAction(UIOperationRequest context)
        {
            if (!_isSetEquipAction) return false;
            _equipActionHandler.UpdateCursorSet();
            PlayerMapInteractionInputRouter mapInteractionInputRouter = PlayerMapInteractionInputRouter.Instance;
            if (UI.Tips.TipsInputPolicy.IsBlocked) return true;

            if (!_equipActionHandler.IsVacuum())
            {
                bool isViewOnlyMainHandled = _mapObjectClickHandler.TryViewOnlyMainAction(
                    () => !_equipActionHandler.TryConsumeCastingCancelAction());
                if (isViewOnlyMainHandled) return true;
            }

            if (GameState.ZALRALIATimeScale.IsPausing()
                && !mapInteractionInputRouter.RequestMapInteractionExitPause(context))
                return true;
            if (_equipActionHandler.TryConsumeCastingCancelAction()) return true;

            if (!_equipActionHandler.IsVacuum()
                && _mapObjectClickHandler.MainAction(
                    () => mapInteractionInputRouter.RequestMapInteractionExitPause(context))
                    != MapInteractionResult.None)
                return true;

            return false;
        }

        void OnMainActionPerformed(UIOperationRequest context)
        {
            if (!_isSetEquipAction) return;
            // Hold tracking starts only when the tool accepts the press. Otherwise the request is
            // not stored and Update ignores it.
            if (!_equipActionHandler.OnMainAction(context)) return;
            _mainRequest = context;
            _holdCounter = 0;
            _isCountingHold = true;
        }

        void OnMainActionCanceled(UIOperationRequest context)
        {
            if (!_isSetEquipAction) return;
            // An aborted phase goes through AbortMain with no release sent to the tool. Only a
            // normal release takes the path below.
            if (context.Phase == UIOperationPhase.Aborted)
            {
                AbortMain();
                return;
            }
            _mapObjectClickHandler.CancelHold();

            // The flag is captured before it is cleared. The tool then gets the release context,
            // and the voice gesture is ended, only for a press it had accepted.
            bool wasCountingHold = _isCountingHold;
            if (wasCountingHold)
                _equipActionHandler.OnMainAction(context);
            _isCountingHold = false;
            _holdCounter = 0;
            if (wasCountingHold)
                _equipActionHandler.EndSummonVoiceGesture();
        }

        void OnMainInterceptedCanceled(UIOperationRequest context)
        {
            //マップオブジェクトの長押しキャンセル処理
            _mapObjectClickHandler?.CancelHold();
        }

        void OnSubActionPerformed(UIOperationRequest context)
        {
            if (!_isSetEquipAction) return;
            _equipActionHandler.UpdateCursorSet();
            _subRequest = context;
            _mapObjectVacuumer.OnSubAction(context);
            _isCountingSubHold = true;
        }

        void OnSubActionCanceled(UIOperationRequest context)
        {
            if (!_isSetEquipAction) return;
            // Aborts only cancel the vacuumer's hold. A normal release forwards the context to
            // OnSubAction so the vacuumer sees the release.
            if (context.Phase == UIOperationPhase.Aborted)
            {
                AbortSub();
                return;
            }
            //UpdateCursorSetは呼ばない
            //WhileImage <-検知ずれ-> ItemAction
            _mapObjectVacuumer.OnSubAction(context);
            _isCountingSubHold = false;
            _subHoldCounter = 0;
        }
        #endregion
    }
}
