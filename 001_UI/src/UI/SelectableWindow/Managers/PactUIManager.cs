/*
 * Opens the pact selection window for a named pact pool and fills its cards, rarity rates, header
 * texts and roll controls. It also lets the player suspend the open pact window to view the
 * encyclopedia, stats, history list or factory review, then resumes it afterwards. _historySource
 * and _referenceCancellation mark a suspension in progress; they block a second one, and OnDisable
 * aborts whichever is open. SetPactManager, InitializeReferenceNavigation and
 * InitializeHistoryNavigation are expected before OpenUI. OpenUI also relies on Start having
 * created _rarityView.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameState;
using Input.PlayerAction;
using Pact;
using R3;
using Sounds;
using TMPro;
using UI.Cursor;
using UI.Interaction;
using UI.PactHistory;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace UI.SelectableWindow.Managers
{
    public class PactUIManager : WindowWithCellUIManager
    {
        /// <summary>
        /// 生成数の表示先
        /// </summary>
        [SerializeField]
        UIInputView _generationView;

        // UIの枠組みを開くと共通で使う
        [SerializeField] TextMeshProUGUI _tmpHeader;
        [SerializeField] TextMeshProUGUI _tmpDescReason;
        [SerializeField] TextMeshProUGUI _tmpDescPactAfterChoose;
        /// <summary>
        /// 閉じるボタン
        /// </summary>
        [SerializeField] List<UnityEngine.UI.Button> _closeButtons;
        /// <summary>
        /// UIを開くボタン
        /// </summary>
        [SerializeField] UnityEngine.UI.Button _openButton;

        [SerializeField]
        Button _checkFactoryButton;

        /// <summary>
        /// Root group of the pact presentation. SetPactPresentationVisible hides it through alpha
        /// and raycasts, and factory review deactivates its GameObject.
        /// </summary>
        [SerializeField]
        CanvasGroup _canvasGroupPact;

        [SerializeField]
        FactoryReviewUIController _factoryReviewUIController;

        [SerializeField]
        Button _encyclopediaButton;

        [SerializeField]
        Button _statsButton;

        /// <summary>
        /// Shortcut input views; their buttons are wired in InitializeReferenceNavigation and
        /// InitializeHistoryNavigation.
        /// </summary>
        [SerializeField]
        UIInputView _encyclopediaInputView;

        [SerializeField]
        UIInputView _statsInputView;

        [SerializeField]
        UIInputView _factoryInputView;

        [SerializeField]
        UIInputView _historyInputView;

        PactHistoryUIController _pactHistoryUIController;
        /// <summary>
        /// The pact window suspended behind the history list; non-null means history is open.
        /// Cleared by ResumeAfterHistory or OnDisable.
        /// </summary>
        PactWindow _historySource;
        CommonUIController _commonUIController;
        /// <summary>
        /// Subscription to the current window's browsing availability, replaced whenever
        /// CreateWindow builds a new window.
        /// </summary>
        IDisposable _browsingSubscription;
        /// <summary>
        /// Non-null while an encyclopedia or stats session runs, which also refuses a second
        /// TryOpenReference. It is cleared only by that session's own finally block.
        /// </summary>
        CancellationTokenSource _referenceCancellation;
        /// <summary>
        /// Remembers which reference screen is open, so OnDisable closes the matching one.
        /// </summary>
        bool _referenceIsEncyclopedia;
        bool _referenceNavigationInitialized;

        /// <summary>
        /// Undefined gets the same header texts as Repayment in SetHeaderTextByReason.
        /// </summary>
        public enum PactUIOpenReason
        {
            Undefined = -1,
            Repayment = 0,//返済 通常報酬
            Initial = 1,//初期契約
        }

        void Awake()
        {
            // Reference buttons stay disabled until a window reports that browsing is available.
            SetReferenceButtonsInteractable(false);
        }

        /// <summary>
        /// 図鑑・統計・工場確認の参照ボタンを登録する
        /// </summary>
        public void InitializeReferenceNavigation(CommonUIController commonUIController)
        {
            // The controller is stored even on a repeated call, so a later call swaps the
            // controller without rewiring the shortcuts.
            _commonUIController = commonUIController;
            if (_referenceNavigationInitialized)
            {
                return;
            }
            // Throws before the initialized flag is set, so a failed call leaves navigation
            // uninitialized and can be retried.
            if (_encyclopediaButton == null || _statsButton == null || _canvasGroupPact == null || commonUIController == null)
            {
                throw new InvalidOperationException("Pact reference navigation dependencies are not assigned.");
            }
            _referenceNavigationInitialized = true;
            // Each shortcut acts only while the window is a PactWindow that can browse.
            // TryOpenReference is called with playConfirmSound false here.
            _encyclopediaInputView.ShortcutButton.Initialize(
                _encyclopediaInputView.Router,
                () => TryOpenReference(true, false),
                () => window is PactWindow pact && pact.CanBrowse,
                () => window is PactWindow && windowSwitcher.GetCurrent() == window,
                true);
            _statsInputView.ShortcutButton.Initialize(
                _statsInputView.Router,
                () => TryOpenReference(false, false),
                () => window is PactWindow pact && pact.CanBrowse,
                () => window is PactWindow && windowSwitcher.GetCurrent() == window,
                true);
            // The factory shortcut passes null for the predicate that the other shortcuts use to
            // require the pact window to be current, and false as the last argument.
            _factoryInputView.ShortcutButton.Initialize(
                _factoryInputView.Router,
                OpenFactoryReview,
                () => window is PactWindow pact && pact.CanBrowse,
                null,
                false);
            SetReferenceButtonsInteractable(false);
        }

        /// <summary>
        /// Registers the entry from the pact UI to the history list.
        /// </summary>
        public void InitializeHistoryNavigation(PactHistoryUIController history)
        {
            if (history == null || _historyInputView == null || _historyInputView.ShortcutButton == null)
            {
                throw new InvalidOperationException("Pact history entry dependencies are not assigned.");
            }
            _pactHistoryUIController = history;
            _historyInputView.ShortcutButton.Initialize(
                _historyInputView.Router,
                () => TryOpenHistory(),
                () => window is PactWindow pact && pact.CanBrowse,
                () => window is PactWindow && windowSwitcher.GetCurrent() == window,
                true);
            SetReferenceButtonsInteractable(false);
        }

        /// <summary>
        /// Suspends the pact UI behind the full-screen history list without using its close animation.
        /// </summary>
        public bool TryOpenHistory()
        {
            // Fails if the manager is inactive, no history controller is set, history is already
            // open, or the window is not the current pact window. TrySuspendInteraction is checked
            // last, so the window is only suspended when every other check has passed.
            if (!isActiveAndEnabled || _pactHistoryUIController == null || _historySource != null ||
                window is not PactWindow pact || windowSwitcher.GetCurrent() != pact || !pact.TrySuspendInteraction())
            {
                return false;
            }
            // Set before TryOpen so that ResumeAfterHistory's identity check matches even if the
            // close callback fires during TryOpen.
            _historySource = pact;
            bool opened = false;
            try
            {
                opened = _pactHistoryUIController.TryOpen(() => ResumeAfterHistory(pact));
                return opened;
            }
            finally
            {
                // Runs both when TryOpen returns false and when it throws: the flag is cleared and
                // the window resumes, and any exception still propagates.
                if (!opened)
                {
                    _historySource = null;
                    pact.ResumeInteraction();
                }
            }
        }

        void ResumeAfterHistory(PactWindow pact)
        {
            // Ignores stale callbacks, for example after OnDisable has already cleared
            // _historySource.
            if (_historySource != pact)
            {
                return;
            }
            _historySource = null;
            // `this` tests that the Unity object is not destroyed. A missing GameStateManager
            // counts as not ending. If any condition fails, the flag is still cleared but the pact
            // window stays suspended.
            if (this && isActiveAndEnabled && window == pact && windowSwitcher.GetCurrent() == pact &&
                (!GameStateManager.Instance || !GameStateManager.Instance.IsEndingGame()))
            {
                pact.ResumeInteraction();
            }
        }

        /// <summary>
        /// 参照ボタンの押下可否を切り替える
        /// </summary>
        void SetReferenceButtonsInteractable(bool interactable)
        {
            // Null-tolerant because Awake calls it before the shortcuts are initialized.
            if (_encyclopediaButton) _encyclopediaButton.interactable = interactable;
            if (_statsButton) _statsButton.interactable = interactable;
            if (_historyInputView)
            {
                _historyInputView.ShortcutButton.Button.interactable = interactable;
            }
        }

        /// <summary>
        /// 契約UIの操作を保留して図鑑または統計を開く。
        /// 開けなかった場合はfalseを返す
        /// </summary>
        public bool TryOpenReference(bool encyclopedia, bool playConfirmSound)
        {
            // Refuses while a session is running, before initialization, or when the controller
            // denies the reference for this pact. The window is suspended only after every other
            // check has passed.
            if (!_referenceNavigationInitialized || _referenceCancellation != null ||
                !isActiveAndEnabled || window is not PactWindow pact ||
                _commonUIController == null || !_commonUIController.CanOpenPactReference(pact, encyclopedia) ||
                !pact.TrySuspendInteraction())
            {
                return false;
            }
            // Linked to the destroy token, so destroying this manager also cancels the session.
            _referenceCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            _referenceIsEncyclopedia = encyclopedia;
            if (playConfirmSound) {
                UISoundPlayer.Instance?.PlayConfirmSE(true);
            }
            // Fire-and-forget: true means the session has started, not that the screen has
            // finished opening.
            OpenReferenceAsync(pact, encyclopedia, _referenceCancellation).Forget();
            return true;
        }

        /// <summary>
        /// Swallows cancellation only when this session's own token was cancelled. Other exceptions
        /// are logged and not rethrown, so Forget never sees a faulted task.
        /// </summary>
        async UniTask OpenReferenceAsync(PactWindow pact, bool encyclopedia, CancellationTokenSource session)
        {
            CancellationToken token = session.Token;
            try
            {
                try
                {
                    await _commonUIController.OpenPactReferenceAsync(encyclopedia, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            finally
            {
                // Waits until the LastPostLateUpdate timing before resuming, so the pact window
                // regains input only after that frame's update code has run.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                // Only the session still stored in the field clears it. After OnDisable cancels
                // the session, the token is cancelled, so the pact window is not resumed. The
                // session is disposed on every path.
                if (_referenceCancellation == session)
                {
                    _referenceCancellation = null;
                    if (this && isActiveAndEnabled && !token.IsCancellationRequested &&
                        window == pact && (!GameStateManager.Instance || !GameStateManager.Instance.IsEndingGame()))
                    {
                        pact.ResumeInteraction();
                    }
                }
                session.Dispose();
            }
        }

        /// <summary>
        /// Hides the presentation without deactivating the GameObject, so its components keep
        /// running.
        /// </summary>
        void SetPactPresentationVisible(bool visible)
        {
            _canvasGroupPact.alpha = visible ? 1f : 0f;
            _canvasGroupPact.interactable = visible;
            _canvasGroupPact.blocksRaycasts = visible;
        }

        /// <summary>
        /// 開いている履歴と参照画面を中断する。
        /// </summary>
        void OnDisable()
        {
            if (_historySource != null)
            {
                // 再入する実装でClose(false)がここに戻る場合でも、最初の1件だけをabortへ渡す。
                _historySource = null;
                if (_pactHistoryUIController != null)
                {
                    _pactHistoryUIController.AbortForTerminalTransition();
                }
            }
            if (_referenceCancellation == null)
            {
                return;
            }
            // Cancelling makes OpenReferenceAsync skip resumption. The field itself is left for
            // that method's finally block to clear.
            _referenceCancellation.Cancel();
            if (_commonUIController != null)
            {
                _commonUIController.ClosePactReference(_referenceIsEncyclopedia);
            }
        }

        void OnDestroy()
        {
            // Releases window input before disposing the window.
            ReleaseWindowInput();
            window?.Dispose();
        }

        public void Initialize()
        {
            // Does nothing unless the serialized cell components are PactCellComponents.
            if (_cellComponents is PactCellComponents pactCells)
            {
                pactCells.Initialize();
            }
        }

        [SerializeField] LayoutGroup _rarityLayoutGroup;
        [SerializeField] RarityRateCellComponent _rarityCell;

        RarityView _rarityView;

        protected override void Start()
        {
            base.Start();

            // Created in Start, so OpenUI calls made before Start would find _rarityView null.
            _rarityView = new RarityView(_generationView.GenerationOwner, _rarityLayoutGroup, 5, _rarityCell);
        }

        void OpenFactoryReview()
        {
            if (_canvasGroupPact == null || _factoryReviewUIController == null)
            {
                return;
            }

            // The pact canvas is deactivated only when the review actually opened. RestorePactUI
            // is handed over as the close callback that reactivates it.
            if (!_factoryReviewUIController.TryOpen(
                    FactoryReviewOrigin.Pact,
                    null,
                    RestorePactUI))
            {
                return;
            }

            _canvasGroupPact.gameObject.SetActive(false);
        }

        void RestorePactUI()
        {
            // Unity's boolean check also skips a canvas group that has been destroyed.
            if (_canvasGroupPact)
            {
                _canvasGroupPact.gameObject.SetActive(true);
            }
        }

        PactManager _pactManager;
        /// <summary>
        /// Pool ID of the current window, compared in OpenUI to detect a pool switch.
        /// </summary>
        string _currentPoolID;

        /// <summary>
        /// Roll controls, dimmed by UpdateCells when rolling is unavailable.
        /// </summary>
        [SerializeField] CanvasGroup _canvasGroupRollUIs;

        public void SetPactManager(PactManager pactManager)
        {
            _pactManager = pactManager;
        }

        /// <summary>
        /// 契約選択UIを開く
        /// </summary>
        /// <param name="openReason"></param>
        public void OpenUI(PactUIOpenReason openReason, string poolID = "Main")
        {
            // Does nothing while the game is ending or when the base class refuses to open a
            // window.
            if (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame())
            {
                return;
            }
            if (!CanOpenWindow())
            {
                return;
            }

            // PactPool を Manager から検索して取得する
            PactPool pactPool = _pactManager?.GetPactPool(poolID);
          
           if (pactPool == null) {
                return;
           }
 
            // rarity rateをここで表示する
            _rarityView.SetRarity(pactPool.GetCurrentRate());

            // プールが変わった場合は窓を作り直す
            if (window != null && _currentPoolID != pactPool.PoolID) {
                window.Dispose();
                window = null;
            }
            if (window == null)
            {
                CreateWindow(pactPool);
                _currentPoolID = pactPool.PoolID;
            }
            // 生成に失敗した場合は開かない
            if (window is not PactWindow pactWindow)
            {
                return;
            }
            SetPactPresentationVisible(true);
            SetReferenceButtonsInteractable(false);
            // Computed the same way as in CreateWindow. For example, ChoiceCount 3 with
            // CanChooseAlwaysPact opens 4 cells, while UpdateCells fills only the first 3.
            int actualChoiceCount = pactPool.ChoiceCount;
            if (pactPool.CanChooseAlwaysPact)
            {
                actualChoiceCount++;
            }
            OpenWindow(actualChoiceCount);
            //コールバックで入力受け付けを行う
            Animator.UIAnimator.PopupFromBelow(this.transform, Vector3.zero, 0.5f, 600f, false, () => pactWindow.RegisterActions(true));

            //ここでPactCardを更新しておく
            UpdateCells(pactPool);
            // Called after the cards have been filled from the pool.
            pactWindow.BeginCurrentOffer();

            // 初期契約以外では契約提示ボイスを再生する
            if (openReason != PactUIOpenReason.Initial)
            {
                Sounds.PactVoicePlayer.PlayOfferByHighestRarity(pactPool);
            }

            // Close buttons are reactivated on every open.
            foreach (var btn in _closeButtons)
            {
                btn?.gameObject.SetActive(true);//ボタンは有効にしておく
            }
            SetHeaderTextByReason(openReason);

            // カーソルをリセット
            _cursorViewSwitcher.CursorReset();
        }

        /// <summary>
        /// 起動理由ごとのヘッダ文言を適用する
        /// </summary>
        void SetHeaderTextByReason(PactUIOpenReason reason)
        {
            string tHeader;
            string tReason;
            string tAfter;
            // Only Initial uses the initial-pact texts; Undefined falls through to the repayment
            // texts.
            if (reason is PactUIOpenReason.Repayment or PactUIOpenReason.Undefined)
            {
                tHeader = T("RepaymentProgressed");
                tReason = T("YouCanGetPact");
                tAfter = T("PactContinuesToNext");
            }
            else
            {
                tHeader = T("InitialPactSelectionHeader");
                tReason = T("InitialPactSelectionReason");
                tAfter = T("InitialPactSelectionAfterChoose");
            }
            _tmpHeader.text = tHeader;
            _tmpDescReason.text = tReason;
            _tmpDescPactAfterChoose.text = tAfter;

            static string T(string key) => LocalizedTextGetter.GetMessageData(key);
        }

       

        void UpdateCells(PactPool pactPool)
        {
            // Cell i receives the pool's chosen pact i. Cells past ChoiceCount are not touched
            // here.
            var cells = window.GetCellComponentsList();

            for (int i = 0; i < pactPool.ChoiceCount; i++)
            {
                PactBase pact = pactPool.GetChosenPact(i);
                if (cells?[i] is PactCellComponents pactCell)
                {
                    pactCell.SetPact(pact, pactPool, i);
                }
            }

            //選択した契約によりRoll可能性あり
            bool canRoll = pactPool.CanRoll();

            // 契約ロールUI群を透過
            if (!canRoll || pactPool.IsHandFixing)
            {
                _canvasGroupRollUIs.alpha = 0.5f;
            }
            else
            {
                _canvasGroupRollUIs.alpha = 1f;
            }
        }

        /// <summary>
        /// Leaves window null when no switcher is set. The cell count includes the always-pact
        /// slot, as in OpenUI.
        /// </summary>
        void CreateWindow(PactPool pactPool)
        {
            if (!isSetSwitcher)
            {
                return;
            }
            int actualChoiceCount = pactPool.ChoiceCount;
            if (pactPool.CanChooseAlwaysPact)
            {
                actualChoiceCount++;
            }
            window = new PactWindow(_landPurchaseInputManager, pactPool, windowSwitcher, _layoutGroup, actualChoiceCount, _cellComponents as PactCellComponents);
            // The old subscription is disposed first, so only the newest window drives the
            // buttons. AddTo also ends the new one with this component.
            _browsingSubscription?.Dispose();
            _browsingSubscription = ((PactWindow)window).BrowsingAvailabilityChanged
                .Subscribe((bool available) => SetReferenceButtonsInteractable(_referenceNavigationInitialized && available))
                .AddTo(this);
        }

        [SerializeField] Input.PlayerAction.LandPurchaseInputManager _landPurchaseInputManager;
        [SerializeField] CursorViewSwitcher _cursorViewSwitcher;
    }
}
