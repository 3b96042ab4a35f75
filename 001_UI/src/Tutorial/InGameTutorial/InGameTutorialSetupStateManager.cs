/*
 * Runs the in-game tutorial setup as a small state machine. Loading waits until the adventure
 * engine has finished boot loading, and Adventure plays a scenario whose completion callback moves
 * to InitContract. InitContract enables a hold-to-confirm signature; after the stamp animation and
 * an afterglow delay, End loads the tutorial game scene. Update drives the timed transitions and
 * ChangeState applies each state's side effects. Confirm input is gated by _actionsRegistered and
 * a game menu override flag, and Initialize must run before any confirm press because
 * HandleConfirmStarted links its hold token to _disposeCts.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Input;
using Scene;
using Sounds;
using UI;
using UI.Interaction;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Adventure.Engine;

namespace Tutorial.InGameTutorial
{
    public class InGameTutorialSetupStateManager : MonoBehaviour, IGameMenuInputOverrideOwner
    {
        /// <summary>
        /// Set by the first Initialize call; OnDestroy clears it only while it still points to this
        /// instance.
        /// </summary>
        public static InGameTutorialSetupStateManager Instance { get; private set; }

        enum GameSequence { Loading, Adventure, InitContract, End }
        GameSequence _gameSequence = GameSequence.Loading;
        /// <summary>
        /// Reset on every state change and again when the stamp finishes, so each timed check
        /// measures from that moment.
        /// </summary>
        float _elapsedSequenceTime;

        [SerializeField] GameObject _initContractUIRoot;
        [SerializeField] HoldIndicatorUI _signature;
        [SerializeField] UIInputView _inputView;
        /// <summary>
        /// Session id returned by BeginPresentation and passed to every later SetPresentation call.
        /// </summary>
        long _inputSession;
        /// <summary>
        /// Non-null while a hold is in progress. HandleConfirmStarted ignores new presses while it
        /// is set, and SetConfirmInputRegistered(false) cancels it.
        /// </summary>
        CancellationTokenSource _holdCancellation;
        [SerializeField] Image _image;
        [SerializeField] Transform _stampTarget;
        [SerializeField] ZalraliaAdvEngineController _zalraliaAdvEngineController;
        /// <summary>
        /// Set by ContractFinish; until then InitContract never advances, however long it lasts.
        /// </summary>
        bool _initContractAfterglowFlag;

        /// <summary>
        /// With zero, Loading leaves on the first frame with positive elapsed time on which the
        /// engine is ready.
        /// </summary>
        const float _officeShowTime = 0f;
        const float _initContractAfterglowTime = 1f;

        CancellationTokenSource _disposeCts;
        bool _actionsRegistered;
        bool _isGameMenuInputOverrideActive;
        /// <summary>
        /// Remembers whether confirm input was registered when the game menu took over, so it can
        /// be restored afterwards.
        /// </summary>
        bool _resumeConfirmInputAfterGameMenu;

        void PlayWriteSE()
        {
            UISoundPlayer.Instance?.PlayWriteSE(true);
        }

        void StopWriteSE()
        {
            UISoundPlayer.Instance?.StopWriteSE();
        }

        public void Initialize()
        {
            // Only the first instance sets itself up; a later one calling Initialize removes this
            // component, not its GameObject.
            if (!Instance)
            {
                Instance = this;
                if (!_inputView || _inputView.Router == null || !_inputView.SelectionTarget)
                    throw new System.InvalidOperationException("Tutorial confirmation input view is missing.");

                // 最初はタイトル以降の UI を非アクティブにしておく
                _initContractUIRoot.SetActive(false);

                _disposeCts = new CancellationTokenSource();
                var target = _inputView.SelectionTarget;
                target.ClearCommands();
                // Availability is tied to the same two flags that HandleConfirmStarted and
                // WaitAndPurchaseAsync check.
                target.Initialize(_inputView.Router, new object(),
                    () => _actionsRegistered && !_isGameMenuInputOverrideActive);
                // A confirm press starts the hold; the cancel callback stops the writing sound and
                // empties an unconfirmed indicator.
                target.Bind(GameActions.ConfirmAction, UIOperationPhase.Started,
                    request =>
                    {
                        HandleConfirmStarted(request);
                        return UIOperationResult.Executed;
                    },
                    cancel: HandleConfirmCanceled);
                // The view starts hidden and the action maps disabled, because Loading is not
                // InitContract.
                _inputSession = _inputView.BeginPresentation();
                _inputView.SetPresentation(_inputSession, UIPresentationPhase.Hidden);
                ApplyInputMapForCurrentState();
            }
            else if (Instance != this)
            {
                Destroy(this);
            }
        }

        public void BeginGameMenuInputOverride()
        {
            _isGameMenuInputOverrideActive = true;
            _resumeConfirmInputAfterGameMenu = _actionsRegistered;
            // Deregistering also cancels any running hold. The action maps are left to the menu.
            SetConfirmInputRegistered(false);
        }

        public void EndGameMenuInputOverride(bool restoreInput)
        {
            // Repeated or unmatched calls do nothing.
            if (!_isGameMenuInputOverrideActive) return;

            _isGameMenuInputOverrideActive = false;
            // Returns before ApplyInputMapForCurrentState, so the action maps stay as the menu
            // left them.
            if (!restoreInput)
            {
                _resumeConfirmInputAfterGameMenu = false;
                SetConfirmInputRegistered(false);
                return;
            }

            // Confirm is restored only if it was on before and the sequence is still InitContract.
            // For example, a menu opened during Adventure restores nothing, and the maps are
            // disabled again.
            if (_resumeConfirmInputAfterGameMenu && _gameSequence == GameSequence.InitContract)
                SetConfirmInputRegistered(true);
            _resumeConfirmInputAfterGameMenu = false;
            ApplyInputMapForCurrentState();
        }

        void Update()
        {
            _elapsedSequenceTime += Time.deltaTime;

            switch (_gameSequence)
            {
                case GameSequence.Loading:
                    // Adventure leaves through the scenario callback and End loads a scene, so
                    // only these two states have timed exits.
                    if (_elapsedSequenceTime > _officeShowTime && IsAdventureEngineReady())
                    {
                        ChangeState(GameSequence.Adventure);
                    }
                    break;
                case GameSequence.Adventure:
                    break;
                case GameSequence.InitContract:
                    // ContractFinish resets the elapsed time, so the one second counts from the
                    // end of the stamp.
                    if (_initContractAfterglowFlag && _elapsedSequenceTime > _initContractAfterglowTime)
                    {
                        ChangeState(GameSequence.End);
                    }
                    break;
                case GameSequence.End:
                    break;
            }
        }

        bool IsAdventureEngineReady()
        {
            if (!_zalraliaAdvEngineController) return false;
            var advEngine = _zalraliaAdvEngineController.AdvEngine;
            // The Unity object check also treats a destroyed engine as not ready.
            return advEngine && !advEngine.IsWaitBootLoading;
        }

        void ChangeState(GameSequence inGameTutorialSetupSequence)
        {
            // Re-entering the current state is ignored, so a repeated callback cannot rerun the
            // side effects.
            if (_gameSequence == inGameTutorialSetupSequence) return;

            _gameSequence = inGameTutorialSetupSequence;
            _elapsedSequenceTime = 0;
            switch (inGameTutorialSetupSequence)
            {
                case GameSequence.Adventure:
                    ApplyInputMapForCurrentState();
                    // EndAdventure is the completion callback. The action maps were just disabled,
                    // since this state is not InitContract.
                    _zalraliaAdvEngineController.JumpScenario("tutorial_1", EndAdventure);
                    break;
                case GameSequence.InitContract:
                    // Registration must come first: ApplyInputMapForCurrentState enables the UI
                    // map only when _actionsRegistered is already true in InitContract.
                    SetConfirmInputRegistered(true);
                    ApplyInputMapForCurrentState();
                    _signature?.SetActionText(LocalizedTextGetter.GetMessageData("HoldToPact"));
                    _initContractUIRoot.SetActive(true);
                    break;
                case GameSequence.End:
                    // Deregistering cancels any hold before the scene load starts.
                    SetConfirmInputRegistered(false);
                    ApplyInputMapForCurrentState();
                    ZalraliaSceneManager.LoadInGame(global::GameState.GameMode.TutorialGame,
                        global::GameState.Difficulty.NewCustomer, 0);
                    break;
            }
        }

        void EndAdventure()
        {
            ChangeState(GameSequence.InitContract);
        }

        void SetConfirmInputRegistered(bool canInput)
        {
            _actionsRegistered = canInput;
            // Cancelling hands the pending WaitAndPurchaseAsync a cancelled token; its finally
            // block then resets the indicator and sound.
            if (!canInput) _holdCancellation?.Cancel();

            if (_inputView && _inputView.Router != null)
            {
                // Visibility follows the state, while the selection target follows canInput.
                // During a game menu in InitContract, the view stays visible but the target is
                // off.
                _inputView.SetPresentation(
                    _inputSession,
                    _gameSequence == GameSequence.InitContract
                        ? UIPresentationPhase.Visible
                        : UIPresentationPhase.Hidden);
                _inputView.SelectionTarget.SetPresentation(_inputSession, canInput);
                _inputView.SelectionTarget.SetOperationContext(new object());
            }
        }

        void ApplyInputMapForCurrentState()
        {
            // While the game menu owns input, the action maps are left as it set them.
            if (_isGameMenuInputOverrideActive)
                return;
            if (_gameSequence == GameSequence.InitContract && _actionsRegistered)
            {
                ActionMapSwitcher.Instance.EnableUIMap();
                return;
            }

            ActionMapSwitcher.Instance.DisableAllMaps();
        }

        void OnDestroy()
        {
            // Deregistering cancels the hold, and cancelling _disposeCts also reaches any linked
            // hold token.
            SetConfirmInputRegistered(false);
            _isGameMenuInputOverrideActive = false;
            _resumeConfirmInputAfterGameMenu = false;
            _disposeCts?.Cancel();
            _disposeCts?.Dispose();
            _disposeCts = null;
            if (Instance == this)
                Instance = null;
        }

        void HandleConfirmStarted(UIOperationRequest ctx)
        {
            // Ignores a press while a hold is running or the menu owns input.
            if (_isGameMenuInputOverrideActive || _holdCancellation != null)
                return;
            // Linked to _disposeCts, so destroying the manager ends the hold as well.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
            _holdCancellation = cancellation;
            PlayWriteSE();
            WaitAndPurchaseAsync(ctx, cancellation).Forget();
        }

        void HandleConfirmCanceled(UIOperationRequest ctx)
        {
            StopWriteSE();
            // A confirmed signature keeps its full indicator; otherwise progress drops to zero.
            if (!_signature.isConfirmed)
                _signature.Report(0f);
        }

        async UniTask WaitAndPurchaseAsync(UIOperationRequest request, CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            try
            {
                var completed = await HoldRecognizer.WaitForHoldAsync(
                    request, _signature.ConfirmHoldSeconds, _signature, token);
                // Conditions are checked again because the state or the menu may have changed
                // during the hold; on an early return, the finally block resets the indicator.
                if (!completed || !_actionsRegistered || _isGameMenuInputOverrideActive ||
                    _gameSequence != GameSequence.InitContract)
                    return;
                // Cleared before deregistering so that SetConfirmInputRegistered does not cancel
                // this hold's own source.
                _holdCancellation = null;
                SetConfirmInputRegistered(false);
                ApplyInputMapForCurrentState();
                StopWriteSE();
                Stamp();
            }
            catch (System.OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                // Clears the field only while it still refers to this hold's source.
                if (ReferenceEquals(_holdCancellation, cancellation))
                    _holdCancellation = null;
                StopWriteSE();
                if (_signature && !_signature.isConfirmed)
                    _signature.Report(0f);
                // Each hold owns its linked source and disposes it here.
                cancellation.Dispose();
            }
        }

        void Stamp()
        {
            // ContractFinish runs as the stamp animation's completion callback.
            Animator.ConfirmationStampAnimator.Animate(_image, _stampTarget, ContractFinish);
        }

        void ContractFinish()
        {
            // Starts the afterglow countdown that Update checks.
            _initContractAfterglowFlag = true;
            _elapsedSequenceTime = 0;
        }
    }
}
