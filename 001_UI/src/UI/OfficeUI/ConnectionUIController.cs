/*
 * Runs the patron contact screen: it opens the screen for a contactable patron, follows patron
 * changes made in the perk window, and closes the screen with slide and fade animations. Opening,
 * refocusing from the perk window and closing each call RenewTransitionRequest. That call bumps a
 * version counter and replaces the shared cancellation source, so an older animation is cancelled,
 * or finds its version stale after its await and leaves _isOpen, _displayPatron and
 * _isTransitioning alone. The bottom buttons are wired by index: 0 contract, 1 meeting, 2 special
 * request, 3 close. InitializeAsync must run first, because it sets the canvas group, the button
 * image list and all event subscriptions.
 */
using Adventure;
using Adventure.Engine;
using Adventure.EpisodeManagement;
using Animator;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using BaseSystem;
using GameRule.SpecialMission;
using Scene.Initializer;
using System.Collections.Generic;
using System;
using System.Threading;
using TMPro;
using UI.Interaction;
using UI.OfficeUI.Cards;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.ZALRALIAApp;
using Utility.Localization;
using Utility.SaveData;

namespace UI.OfficeUI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class ConnectionUIController : OfficeUIBaseController, IOfficeAdvContextReceiver, IOfficeCancelSubActionTarget
    {
        /// <summary>
        /// Passed to AdvEpisodePlaybackRunner.Play when a meeting episode starts.
        /// </summary>
        [SerializeField] private ZalraliaAdvEngineController _zalraliaAdvEngineController;
        [SerializeField] private SpecialMissionUIController _specialMissionUIController;

        [Header("名刺カードスクロール制御")]
        [SerializeField] private ConnectionPatronCardScroller _cardScroller;

        /// <summary>
        /// True only after an open or refocus finished as the latest request, and set false at the
        /// very start of CloseUI.
        /// </summary>
        public bool IsOpen => _isOpen;
        /// <summary>
        /// Also true while any open, refocus or close is running; SyncDisplayPatronFromPerk ignores
        /// perk changes when this is false.
        /// </summary>
        public bool IsOpenOrTransitioning => _isOpen || _isTransitioning;

        // ADV再生中の閉じるボタン押下まわり不具合対策のため、遷移キャンセル用CTSは遅延生成する。
        private CancellationTokenSource _transitionAnimationCts;
        /// <summary>
        /// Told that this screen is active from the start of an open, so the cancel sub-action
        /// reaches HandleCancelSubAction; switched off when a close completes, on disable and on
        /// destroy.
        /// </summary>
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        /// <summary>
        /// Incremented by every RenewTransitionRequest; each async flow keeps its own value and
        /// compares it after awaiting to learn whether a newer request has taken over.
        /// </summary>
        private int _transitionRequestVersion;

        // 現在の表示状態
        private bool _isOpen;
        /// <summary>
        /// Set at the start of every transition and cleared only by the finally block of the latest
        /// one; while true, the cancel sub-action is ignored.
        /// </summary>
        private bool _isTransitioning;
        /// <summary>
        /// Highlighted button index; only index 2 changes a colour in ButtonHighlightChange.
        /// </summary>
        private int _selectIndex;
        /// <summary>
        /// Null means no patron is shown; a null value also makes the next card focus play its
        /// initial entrance.
        /// </summary>
        private Patron? _displayPatron;

        // ボタンの参照
        private List<Image> _buttonImageList;

        // ADV呼び出しまわり
        [SerializeField] private OfficeAdvPresentation _advPresentation;

        // CanvasGroup参照
        private CanvasGroup _canvasGroup;

        [Header("主要表示オブジェクト")]

        // 背景
        [SerializeField] private GameObject _backgroundRoot;
        [SerializeField] private GameObject _cardScrollerRoot;
        [SerializeField] private Image _patronStandImage;

        // 下部ボタンレイヤー
        [SerializeField] private GameObject _buttonLayerRoot;

        [Header("契約 / Meeting / 特別依頼 / BackToOffice")]

        // UI上のボタン
        [SerializeField] private Button[] _buttons;
        [SerializeField] private TextMeshProUGUI _unlockButtonText;
        [SerializeField] private TextMeshProUGUI _meetingButtonText;
        [SerializeField] private TextMeshProUGUI _specialMissionButtonText;
        [SerializeField] private TextMeshProUGUI _backToOfficeButtonText;

        [SerializeField] private UnlockPerkHoverTrigger _specialMissionUnlockPerkHoverTrigger;
        /// <summary>
        /// FormerlySerializedAs loads serialized data stored under the name _dealChooseUIManager
        /// into this field.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("_dealChooseUIManager")][SerializeField] private PerkUIManager _perkUIManager;
        [SerializeField] private AdvHistoryUI _advHistoryUI;
        /// <summary>
        /// If left unassigned, SetupMeetingHistoryButton looks it up among the children by the name
        /// "ButtonMeetingHistory".
        /// </summary>
        [SerializeField] private Button _buttonMeetingHistory;

        /// <summary>
        /// Null until SetAdvContext runs; while null, Meeting is never available.
        /// </summary>
        private OfficeAdvContext _advContext;

        // 外から見えたくない項目はprivateで

        #region public

        public async UniTask InitializeAsync(OfficeInitializer officeInitializer, PerkUIManager perkUIManager = null, AdvHistoryUI advHistoryUI = null, OfficeCancelSubActionRouter cancelSubActionRouter = null)
        {
            // Resets the view state so that a repeated InitializeAsync starts from a closed screen
            // with no patron.
            _isOpen = false;
            _cancelSubActionRouter = cancelSubActionRouter;

            _selectIndex = 0;
            _displayPatron = null;

            _buttonImageList = new List<Image>(_buttons.Length);
            _canvasGroup = GetComponent<CanvasGroup>();

            // Makes the canvas transparent and non-interactive before the object is activated, so
            // the card scroller can be set up without the screen showing.
            Enable(false);
            this.gameObject.SetActive(true);

            // Must run before ButtonHighlightChange and RefreshSpecialMissionButton, both of which
            // read _buttonImageList.
            CollectButtonImageList();

            if (_cardScroller != null)
            {
                await _cardScroller.InitializeAsync(Patrons.CAN_CONTACT_PATRONS);
            }

            // With no patron set, CanOpenSpecialRequest is false, so button 2 starts in the
            // invalid colour.
            ButtonHighlightChange(_selectIndex);

            SetupButtons();
            _specialMissionUnlockPerkHoverTrigger?.Configure(GetSpecialMissionUnlockPerkHoverContent);

            // The handler is removed before it is added, so repeated initialisation keeps a single
            // subscription.
            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged -= RefreshSpecialMissionButton;
            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged += RefreshSpecialMissionButton;
            RefreshSpecialMissionButton();

            // Injected references replace the inspector values only when they are not null.
            if (advHistoryUI != null)
            {
                _advHistoryUI = advHistoryUI;
            }

            // Runs after _advHistoryUI is resolved, because the initializer fallback is used only
            // when it is still missing.
            SetupMeetingHistoryButton(officeInitializer);

            if (perkUIManager != null)
            {
                _perkUIManager = perkUIManager;
            }

            if (_perkUIManager != null)
            {
                // Same remove-then-add pattern, so a repeated init does not double the handler.
                _perkUIManager.PatronChanged -= SyncDisplayPatronFromPerk;
                _perkUIManager.PatronChanged += SyncDisplayPatronFromPerk;
            }

            // Not null-checked; the special mission controller must be assigned in the inspector.
            _specialMissionUIController.Initialize(officeInitializer, _cancelSubActionRouter);
        }

        public void OpenUI(Patron patron)
        {
            // Returns at once; the open animation runs in the background through Forget.
            OpenUIAsync(patron).Forget();
        }

        private async UniTask OpenUIAsync(Patron patron)
        {
            // どんなパトロンでも開く処理は行なってはならない
            if (!IsHasConnection(patron))
            {
                Debug.LogWarning($"Locked patron cannot be opened: {patron}");
                return;
            }

            // Cancels any running transition and captures this request's version and token, which
            // must be read before another request replaces the source.
            int requestVersion = RenewTransitionRequest();
            CancellationToken token = _transitionAnimationCts.Token;

            _isTransitioning = true;
            _cancelSubActionRouter?.SetActive(this, true);

            try
            {
                // Read before SetDisplayPatron. The first open after a close therefore plays the
                // scroller's initial entrance, while switching patrons on an open screen does not.
                bool playInitialEntrance = _displayPatron == null;
                ChangePatronStandImage(patron);
                ChangeActive(true);
                // The patron is set before the animation so the buttons reflect it during the
                // animation, and set again only if this request is still the latest.
                SetDisplayPatron(patron);

                await OpenAnimationAsync(patron, playInitialEntrance, token);

                token.ThrowIfCancellationRequested();

                // A newer open, refocus or close began during the await; that flow now owns the
                // state, so this one stops here.
                if (!IsLatestTransitionRequest(requestVersion))
                {
                    return;
                }

                // 表示用のパトロンを更新
                SetDisplayPatron(patron);

                _isOpen = true; // UIの表示状態を更新

            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // A superseded request must leave the flag set for the newer one. For example, if
                // open v1 is followed by close v2, v1's finally sees version 2 and leaves the
                // flag; v2 clears it when it finishes.
                if (IsLatestTransitionRequest(requestVersion))
                {
                    _isTransitioning = false;
                }
            }
        }

        /// <summary>
        /// The only place where a non-null patron is stored; every change re-evaluates the Meeting
        /// and special mission buttons.
        /// </summary>
        private void SetDisplayPatron(Patron patron)
        {
            _displayPatron = patron;
            RefreshMeetingButton();
            RefreshSpecialMissionButton();
        }

        /// <summary>
        /// Handler for PerkUIManager.PatronChanged; patrons that cannot be contacted, and changes
        /// made while the screen is neither open nor transitioning, are ignored.
        /// </summary>
        private void SyncDisplayPatronFromPerk(Patron patron)
        {
            if (!IsHasConnection(patron))
            {
                return;
            }

            if (!IsOpenOrTransitioning)
            {
                return;
            }

            SyncDisplayPatronFromPerkAsync(patron).Forget();
        }

        /// <summary>
        /// コンタクトUI に表示されるパトロンが変更された時、
        /// カードスクローラーを対象パトロンへフォーカスする。
        /// </summary>
        /// <param name="patron"></param>
        /// <returns></returns>
        private async UniTask SyncDisplayPatronFromPerkAsync(Patron patron)
        {
            // Uses the same version protocol as OpenUIAsync, but runs only the card focus: there
            // is no stand slide, no fade and no router activation.
            int requestVersion = RenewTransitionRequest();
            CancellationToken token = _transitionAnimationCts.Token;

            _isTransitioning = true;

            try
            {
                ChangePatronStandImage(patron);

                /*
                 * OpenAnimationAsyncでも呼ばれる内容の要約
                 * - 表示状態切り替え
                 * - コンタクトUIのロックを解除
                 */
                ChangeActive(true);
                // Sets the alpha to 1 and enables input at once, unlike an open, which enables
                // input only after its animations finish.
                Enable(true);


                // True only when no patron has been stored yet.
                bool playInitialEntrance = _displayPatron == null;
                if (_cardScroller != null)
                {
                    await _cardScroller.FocusAsync(patron, playInitialEntrance, token);

                }

                token.ThrowIfCancellationRequested();

                if (!IsLatestTransitionRequest(requestVersion))
                {
                    return;
                }

                // Unlike OpenUIAsync, the patron is stored only after the focus succeeds.
                SetDisplayPatron(patron);
                _isOpen = true;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (IsLatestTransitionRequest(requestVersion))
                {
                    _isTransitioning = false;
                }
            }
        }

        /// <summary>
        /// Button 1's interactable state and colour both follow CanOpenAdv. This runs on patron
        /// changes, on RuntimeService.Changed, after SetAdvContext, and is also passed to the
        /// episode playback runner.
        /// </summary>
        private void RefreshMeetingButton()
        {
            bool availableAdv = CanOpenAdv();

            if (!availableAdv)
            {
                _buttons[1].interactable = false;
                Image disabledImage = _buttonImageList[1];
                if (disabledImage)
                {
                    ZALRALIAColors.SetColor_Invalid(disabledImage);
                }
            }
            if (availableAdv)
            {
                _buttons[1].interactable = true;
                Image activeImage = _buttonImageList[1];
                if (activeImage)
                {
                    ZALRALIAColors.SetColor_Selectable(activeImage);
                }
            }
        }

        #endregion

        #region private

        /// <summary>
        /// コンタクトUI の起動 演出処理
        /// </summary>
        /// <param name="patron"></param>
        /// <param name="isFirstOpen"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private async UniTask OpenAnimationAsync(Patron patron, bool isFirstOpen, CancellationToken token)
        {
            // Without a scroller, the card part is already complete and WhenAll waits only for the
            // stand and the fade.
            UniTask cardTask = _cardScroller != null
                ? _cardScroller.FocusAsync(patron, isFirstOpen, token)
                : UniTask.CompletedTask;

            // パトロン画像（スタンド画像）のスライドインアニメーション。
            await UniTask.WhenAll(
                cardTask,
                _patronStandImage.RunAsync(
                    token,
                    () => UIAnimator.PopupFromRight(_patronStandImage.transform,
                        new Vector3(
                            300f,
                            -130f,
                            0f),
                        0.6f,
                        300f,
                        false)
                ),
                _canvasGroup.RunAsync(
                    token,
                    () => _canvasGroup.DOFade(1f, 0.6f).SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDisable)
                )
            );

            // Input is enabled only when every animation completed without cancellation.
            token.ThrowIfCancellationRequested();
            Enable(true);
        }

        private async UniTask CloseAnimationAsync(CancellationToken token)
        {
            // Target position passed to PopupFromLeft; the y value matches the one used when
            // opening.
            Vector3 patronStandImageOutPosition = new Vector3(
                1000f,
                -130f,
                0f);
            await UniTask.WhenAll(
                _patronStandImage.RunAsync(
                    token,
                    () => UIAnimator.PopupFromLeft(_patronStandImage.transform, patronStandImageOutPosition, 0.6f,
                        300f, false)
                ),
                _canvasGroup.RunAsync(
                    token,
                    () => _canvasGroup.DOFade(0f, 0.6f).SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDisable)
                )
            );

            token.ThrowIfCancellationRequested();

            // The roots are hidden only after the fade completes; a cancelled close skips this and
            // leaves the roots for the newer request.
            ChangeActive(false);
            Enable(false);
        }

        /// <summary>
        /// Sets the alpha straight to 0 or 1, replacing whatever value a fade had reached.
        /// </summary>
        private void Enable(bool isEnable)
        {
            _canvasGroup.interactable = isEnable;
            _canvasGroup.blocksRaycasts = isEnable;
            _canvasGroup.alpha = isEnable ? 1 : 0;
        }

        /// <summary>
        /// Highlights index 0 and opens the perk window for the shown patron; patron changes in
        /// that window come back through SyncDisplayPatronFromPerk.
        /// </summary>
        private void OpenContract()
        {
            _selectIndex = 0;

            ButtonHighlightChange(_selectIndex);

            if (_displayPatron.HasValue) // 表示用のパトロンが設定されているなら契約ウィンドウを開く
            {
                _perkUIManager?.Open(_displayPatron.Value);
            }
        }

        /// <summary>
        /// Both guards must pass before _displayPatron.Value is read.
        /// </summary>
        private void OpenSpecialRequest()
        {
            if (!CanOpenSpecialRequest())
            {
                return;
            }

            if (_displayPatron == null)
            {
                return;
            }

            TryOpenSpecialMission(_displayPatron.Value);
        }

        /// <summary>
        /// 指定パトロンの特別依頼UIを開く。Perk作成などの内部操作から利用し、作成確定前はカレンダーに反映しない。
        /// </summary>
        /// <param name="patron">開く特別依頼UI対象。</param>
        /// <returns>特別依頼UIを開けた場合はtrue。</returns>
        public bool TryOpenSpecialMission(Patron patron)
        {
            // Short-circuit order means the special mission controller's TryOpen is attempted only
            // for a contactable patron with at least one unlocked mission; the highlight moves to
            // 2 only when it succeeds.
            if (!IsHasConnection(patron) || !SpecialMissionMaster.HasAnyUnlockedMission() || !_specialMissionUIController.TryOpen(patron))
            {
                return false;
            }

            _selectIndex = 2;
            ButtonHighlightChange(_selectIndex);
            return true;
        }

        /// <summary>
        /// Closing starts at once: IsOpen becomes false before the fade-out begins, and the
        /// highlight is reset to index 0.
        /// </summary>
        public void CloseUI()
        {
            int requestVersion = RenewTransitionRequest();
            CancellationToken token = _transitionAnimationCts.Token;

            // 閉じる中は、契約から戻ったコンタクトを通常表示へ追従させない。
            _isTransitioning = true;
            _selectIndex = 0;
            ButtonHighlightChange(_selectIndex);

            _isOpen = false;

            CloseUIAsync(requestVersion, token).Forget();
        }

        /// <summary>
        /// Only the latest request clears the patron and releases the cancel router. The next
        /// OpenUIAsync then sees a null patron and plays the initial entrance.
        /// </summary>
        private async UniTask CloseUIAsync(int requestVersion, CancellationToken token)
        {
            try
            {
                await CloseAnimationAsync(token);

                token.ThrowIfCancellationRequested();

                // 演出待機中に開始した別の開閉要求がある場合は、現在のContactの状態を壊さない。
                if (!IsLatestTransitionRequest(requestVersion))
                {
                    return;
                }

                _displayPatron = null;
                _cancelSubActionRouter?.SetActive(this, false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (IsLatestTransitionRequest(requestVersion))
                {
                    _isTransitioning = false;
                }
            }
        }

        /// <summary>
        /// The cancel sub-action is ignored while any transition runs; otherwise it acts like the
        /// close button.
        /// </summary>
        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            if (_isTransitioning)
            {
                return;
            }

            CloseUI();
        }

        /// <summary>
        /// Keeps the cancel router from targeting a disabled screen.
        /// </summary>
        private void OnDisable()
        {
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void ChangePatronStandImage(Patron patronID)
        {
            _patronStandImage.sprite = Patrons.GetStand(patronID);
        }

        /// <summary>
        /// アクティブ状態の切り替えを行う
        /// </summary>
        /// <param name="isActive"></param>
        private void ChangeActive(bool isActive)
        {
            // Toggles only the four content roots; the canvas group's alpha and input stay with
            // Enable.
            _backgroundRoot.SetActive(isActive);
            _cardScrollerRoot.SetActive(isActive);
            _patronStandImage.gameObject.SetActive(isActive);
            _buttonLayerRoot.SetActive(isActive);
        }

        /// <summary>
        /// 各ボタンに対するImageの参照を保存しておく。
        /// </summary>
        private void CollectButtonImageList()
        {
            // Keeps one entry per button at the same index, null images included, so
            // _buttonImageList[i] always matches _buttons[i].
            for (int i = 0; i < _buttons.Length; i++)
            {
                _buttonImageList.Add(_buttons[i].image);
            }
        }

        /// <summary>
        /// For example, version 3 becomes 4, and the old source is cancelled and disposed. The new
        /// source is linked to the destroy token, so destroying the object also cancels the running
        /// transition.
        /// </summary>
        private int RenewTransitionRequest()
        {
            _transitionRequestVersion++;
            UniTaskUtil.CancelAndDisposeCts(ref _transitionAnimationCts);
            _transitionAnimationCts = CancellationTokenSource.CreateLinkedTokenSource(
                    this.GetCancellationTokenOnDestroy());
            return _transitionRequestVersion;
        }

        private bool IsLatestTransitionRequest(int requestVersion)
        {
            return requestVersion == _transitionRequestVersion;
        }

        /// <summary>
        /// ボタンのハイライト変更
        /// </summary>
        /// <param name="selectedIndex"></param>
        private void ButtonHighlightChange(int selectedIndex)
        {
            // Leaves immediately when the list is not built yet or has no usable third image.
            if (_buttonImageList is null || _buttonImageList.Count <= 2 || !_buttonImageList[2])
            {
                return;
            }

            // With a patron and an unlocked mission, index 2 gives the Select colour and any other
            // index gives Selectable; with no patron, or with nothing unlocked, the button gets
            // the Invalid colour whatever the index.
            if (CanOpenSpecialRequest())
            {
                if (selectedIndex == 2)
                {
                    ZALRALIAColors.SetColor_Select(_buttonImageList[2]);
                    return;
                }

                ZALRALIAColors.SetColor_Selectable(_buttonImageList[2]);
                return;
            }

            ZALRALIAColors.SetColor_Invalid(_buttonImageList[2]);
        }

        /// <summary>
        /// 特別依頼ボタンを表示するか
        /// </summary>
        /// <returns></returns>
        private bool IsAppearSpecialRequest()
        {
            // The button is visible whenever a patron is shown, even with no unlocked mission; it
            // is then visible but not interactable.
            return _displayPatron.HasValue;
        }

        private bool CanOpenSpecialRequest()
        {
            return _displayPatron.HasValue && SpecialMissionMaster.HasAnyUnlockedMission();
        }

        /// <summary>
        /// Also subscribed to SpecialMissionUnlockChanged, so unlocking a mission updates
        /// visibility, interactability, text, highlight and hover content.
        /// </summary>
        private void RefreshSpecialMissionButton()
        {
            if (_buttons == null || _buttons.Length <= 2 || !_buttons[2])
            {
                return;
            }

            bool appear = IsAppearSpecialRequest();
            _buttons[2].gameObject.SetActive(appear);
            _buttons[2].interactable = CanOpenSpecialRequest();

            if (_specialMissionButtonText)
            {
                _specialMissionButtonText.text = LocalizedTextGetter.GetMessageData("SpecialMission");
            }

            ButtonHighlightChange(_selectIndex);
            _specialMissionUnlockPerkHoverTrigger?.Refresh();
        }

        /// <summary>
        /// Built from the same two flags that drive the button's visibility and interactability.
        /// </summary>
        private UnlockPerkHoverContent GetSpecialMissionUnlockPerkHoverContent()
        {
            return UnlockPerkHoverContentResolver.ResolveSpecialMission(IsAppearSpecialRequest(), CanOpenSpecialRequest());
        }

        private bool IsHasConnection(Patron inPatron)
        {
            return Patrons.CAN_CONTACT_PATRONS.Contains(inPatron);
        }

        /// <summary>
        /// コンタクトUI に存在する 各ボタン に対するリスナー登録
        /// </summary>
        private void SetupButtons()
        {
            // Not null-checked: _buttons must hold at least four buttons in this order.
            _buttons[0].onClick.AddListener(OpenContract);
            _buttons[1].onClick.AddListener(OpenMeeting);
            _buttons[2].onClick.AddListener(OpenSpecialRequest);
            _buttons[3].onClick.AddListener(CloseUI);
        }

        private void SetupMeetingHistoryButton(OfficeInitializer officeInitializer)
        {
            // The initializer is consulted only when no history UI was injected or assigned.
            if (!_advHistoryUI && officeInitializer)
            {
                _advHistoryUI = officeInitializer.GetAdvHistoryUI();
            }

            if (!_buttonMeetingHistory)
            {
                // The true argument includes inactive children in the search.
                Button[] buttons = GetComponentsInChildren<Button>(true);
                _buttonMeetingHistory = System.Linq.Enumerable.FirstOrDefault(buttons,
                    button => button.name == "ButtonMeetingHistory");
            }

            // Remove-then-add keeps a single listener across repeated initialisation.
            _buttonMeetingHistory?.onClick.RemoveListener(OpenMeetingHistory);
            _buttonMeetingHistory?.onClick.AddListener(OpenMeetingHistory);
        }

        /// <summary>
        /// Removes every subscription made in InitializeAsync and SetAdvContext, and cancels any
        /// running transition.
        /// </summary>
        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);

            if (_perkUIManager != null)
            {
                _perkUIManager.PatronChanged -= SyncDisplayPatronFromPerk;
            }

            if (_advContext?.RuntimeService != null)
            {
                _advContext.RuntimeService.Changed -= RefreshMeetingButton;
            }

            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged -= RefreshSpecialMissionButton;
            _buttonMeetingHistory?.onClick.RemoveListener(OpenMeetingHistory);

            UniTaskUtil.CancelAndDisposeCts(ref _transitionAnimationCts);
            _isTransitioning = false;
        }

        /// <summary>
        /// 会話用のADV（Meetingボタン）
        /// </summary>
        private void OpenMeeting()
        {
            // Only button 2 has a highlight colour, so leaving index 2 here switches it from
            // Select back to Selectable.
            _selectIndex = 1;

            ButtonHighlightChange(_selectIndex);
            TryOpenAdv();
        }

        private void OpenMeetingHistory()
        {
            if (_displayPatron == null)
            {
                return;
            }

            _advHistoryUI?.Open(_displayPatron.Value);
        }

        /// <summary>
        /// The handler is detached from the previous context's runtime service before the new one
        /// is stored; a null context throws ArgumentNullException.
        /// </summary>
        public void SetAdvContext(OfficeAdvContext context)
        {
            if (_advContext?.RuntimeService != null)
            {
                _advContext.RuntimeService.Changed -= RefreshMeetingButton;
            }

            _advContext = context ?? throw new ArgumentNullException(nameof(context));
            _advContext.RuntimeService.Changed += RefreshMeetingButton;
            _advHistoryUI?.SetAdvContext(context);
            RefreshMeetingButton();
        }

        /// <summary>
        /// True only with a context, a shown patron and a next meeting episode for that patron; the
        /// episode itself is discarded.
        /// </summary>
        private bool CanOpenAdv()
        {
            if (_advContext == null)
            {
                return false;
            }

            if (_displayPatron == null)
            {
                return false;
            }

            return _advContext.RuntimeService.TryGetNextMeetingEpisode(_displayPatron.Value, out _);
        }

        /// <summary>
        /// 初期ADV起動メソッド
        /// </summary>
        /// <returns></returns>
        private bool TryOpenAdv()
        {
            if (_advContext == null)
            {
                Debug.LogWarning("ADV context is not set yet.");
                return false;
            }

            if (_displayPatron == null)
            {
                Debug.LogWarning("Patron is not selected yet.");
                return false;
            }

            Patron patron = _displayPatron.Value;

            // With no next episode, this returns false without logging.
            if (!_advContext.RuntimeService.TryGetNextMeetingEpisode(patron, out AdvEpisodeRuntimeState episode))
            {
                return false;
            }

            // Uses the destroy token rather than the transition token, so closing the screen does
            // not cancel playback; the result is whatever Play returns.
            return AdvEpisodePlaybackRunner.Play(
                _zalraliaAdvEngineController,
                _advContext,
                episode.Definition,
                _advPresentation,
                this.GetCancellationTokenOnDestroy(),
                RefreshMeetingButton);
        }

        #endregion
    }
}
