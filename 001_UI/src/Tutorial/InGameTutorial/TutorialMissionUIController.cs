/*
 * Drives the in-game tutorial's mission panel. InitializeAsync loads one hint page per mission and
 * builds the mission text list. After that, each parameterless SetNextTutorial call shows the next
 * hint page, fills the reward line and up to three mission cells, and stores a completion callback
 * behind the complete button. Outside code reports progress through UpdateMissionText and
 * ClearMissionCellUpdate, then unlocks the button with SetCompleteButtonInteractable(true); a
 * press locks it again and runs the stored callback once. _missionIndex is one cursor for both the
 * text list and the hint pages, so their entries must stay in the same order.
 */
#nullable enable

using System.Collections.Generic;
using System.Threading;
using System;
using AddressableSystems;
using Animator;
using BaseSystem;
using Cysharp.Threading.Tasks;
using UI;
using UI.Interaction;
using UI.TutorialUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using Utility;
using Utility.ZALRALIAApp;
using Utility.Localization;
using Utility.StringFormatter;
using static BaseSystem.BuildDefinition;

namespace Tutorial.InGameTutorial
{
    public class TutorialMissionUIController : MonoBehaviour
    {
        [SerializeField]
        UIInputView _generationView = default!;
        UIInputOwner GenerationOwner => _generationView.GenerationOwner;

        // dependency
        ActionTagTextBinding _rewardTextBinding;

        /// <summary>
        /// SetMissionTexts addresses cells 0 to 2 directly, so the array needs at least three
        /// entries. The indices passed to UpdateMissionText and ClearMissionCellUpdate refer to
        /// these same cells.
        /// </summary>
        [SerializeField]
        CellMissionController[] _cellMissions = default!;

        [SerializeField]
        TextMeshProUGUI _tmpReward = default!;

        [SerializeField]
        RectTransform _bodyDisplayBudget = default!;

        [SerializeField]
        Transform _parentHint = default!;
        /// <summary>
        /// Taken from _parentHint at the end of InitializeAsync. ShowHintAnim fades it, so hints
        /// must not be shown before initialization finishes.
        /// </summary>
        CanvasGroup _hintCanvasGroup = default!;

        [SerializeField]
        Transform _listParent = default!;
        [SerializeField]
        Transform _buttonCompleteTransform = default!;

        [SerializeField]
        Button _buttonHintOpen = default!;
        [SerializeField]
        GameObject _gameObjectHintArrowOpen = default!;
        [SerializeField]
        GameObject _gameObjectHintArrowClose = default!;

        [SerializeField]
        Button _buttonCompleteMission = default!;

        [SerializeField]
        GameObject _orderUI = default!;
        [SerializeField]
        TextMeshProUGUI[] _tmpRewardButton = default!;

        [SerializeField]
        private GameObject _normalGameUIList = default!;

        Vector3 _initialPositionHint;
        Vector3 _initialPositionCompleteButton;
        bool _bIsInitialized = false;
        public bool IsInitialized => _bIsInitialized;
        /// <summary>
        /// Number of mission cells filled by the latest SetNextTutorial, from 1 to 3. For example,
        /// it is 3 for the fourth entry and 2 for the first entry in an Exhibition build.
        /// </summary>
        public int MissionCount => _missionCount;

        /// <summary>
        /// ボタンに紐づけた登録済みアクションを格納する
        /// </summary>
        Action _currentCompleteAction = default!;


        /// <summary>
        /// Index of the entry the next parameterless SetNextTutorial will use. It starts at 0 and
        /// rises by one per call.
        /// </summary>
        int _missionIndex;
        /// <summary>
        /// Reset to 0 for each mission, then incremented once for each cell SetMissionTexts
        /// initializes.
        /// </summary>
        int _missionCount;
        /// <summary>
        /// Owns the token watched by the current SetButtonColor run. SetCompleteButtonInteractable
        /// replaces it on every call.
        /// </summary>
        CancellationTokenSource? _cts;
        /// <summary>
        /// Source of the running hint fade, or null when none runs. ShowHintAnim and OnDestroy
        /// compare against it to tell whether a run is still the current one.
        /// </summary>
        CancellationTokenSource? _showHintAnimCts;

        /// <summary>
        /// Filled by LoadHintAsync in address order, so page i belongs to mission i.
        /// </summary>
        readonly PageUITutorial[] _hintUIs = new PageUITutorial[ADDRESSES_MISSION_HINT.Length];

        static readonly string[] ADDRESSES_MISSION_HINT = new string[]
        {
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_0.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_1.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_2.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_3.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_4.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_5.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_6.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_7.prefab",
            "Assets/Prefab/UI/030_InGame/Tutorial/PageUI_8.prefab",
        };

        /// <summary>
        /// チュートリアルミッションテーブルのプロパティ作ってないのでここにベタ書き
        /// </summary>
        List<TutorialMissionTextArgs> _missionTexts = new();

        /// <summary>
        /// Reverses the hiding done in InitializeAsync.
        /// </summary>
        public void ShowNormalGameUIList()
        {
            _normalGameUIList.SetActive(true);
        }

        /// <summary>
        /// Expected to run once, before any other public call. It registers the button listeners,
        /// so a second call would add them again, and later methods rely on the hint pages and
        /// mission list it creates.
        /// </summary>
        public async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Hint pages load one after another, so initialization waits on every Addressables
            // load in turn.
            await LoadHintAsync();


            CreateTextMessageTags();
            _buttonHintOpen.onClick.AddListener(OnHintButtonDown);
            _buttonCompleteMission.onClick.AddListener(OnCompleteMissionButtonDown);

            // With false, SetHintEnable only toggles objects and cancels, so it can run before
            // _hintCanvasGroup is assigned below. With true at this point, it would reach
            // ShowHintAnim with no canvas group.
            SetHintEnable(false);
            HideOrderUI();
            _normalGameUIList.SetActive(false);

            _missionIndex = 0;
            _missionCount = 0;
            _hintCanvasGroup = _parentHint.GetComponent<CanvasGroup>();

            _buttonCompleteTransform.gameObject.SetActive(false);

            // （暫定対応） 基準のUIを最後に非表示にする
            gameObject.SetActive(false);
            // Set last, so IsInitialized stays false if the cancellation check or the loading
            // throws earlier.
            _bIsInitialized = true;
        }

        /// <summary>
        /// Activates the panel hidden by InitializeAsync, then waits for the list's pop-in from the
        /// left. The pop-in runs 0.6 seconds toward the zero position and stops if this object is
        /// destroyed.
        /// </summary>
        public async UniTask ShowMissionUI()
        {
            var ct = this.GetCancellationTokenOnDestroy();

            gameObject.SetActive(true);

            await ZalraliaTweenRunner.RunAsync(_listParent, ct, () => UIAnimator.PopupFromLeft(_listParent, Vector3.zero, 0.6f));
        }

        /// <summary>
        /// Same pop-in as ShowMissionUI, applied to the complete button that InitializeAsync
        /// deactivated.
        /// </summary>
        public async UniTask ShowCompleteButton()
        {
            var ct = this.GetCancellationTokenOnDestroy();

            _buttonCompleteTransform.gameObject.SetActive(true);
            await ZalraliaTweenRunner.RunAsync(_buttonCompleteTransform, ct, () => UIAnimator.PopupFromLeft(_buttonCompleteTransform, Vector3.zero, 0.6f));
        }

        /// <summary>
        /// ヒントUIの有効化処理を設定する
        /// </summary>
        public void SetHintEnable(bool isEnable)
        {
            // The previous state decides whether to fade. Only a hidden-to-shown change starts
            // ShowHintAnim, so enabling an already open hint does not restart its fade.
            bool lastActiveState = _parentHint.gameObject.activeSelf;
            _parentHint.gameObject.SetActive(isEnable);

            _gameObjectHintArrowOpen.SetActive(!isEnable);
            _gameObjectHintArrowClose.SetActive(isEnable);

            if (!isEnable)
            {
                // Hiding cancels a running fade. That run is still the current one, so its finally
                // block nulls the field and leaves alpha at 1.
                _showHintAnimCts?.Cancel();
                return;
            }

            if (!lastActiveState)
            {
                ShowHintAnim().Forget();
            }
        }

        /// <summary>
        /// チュートリアルUIの各要素を設定を行い、次のチュートリアルセットを行う
        /// </summary>
        /// <param name="actionOnClickCompleteButton"></param>
        public void SetNextTutorial(Action actionOnClickCompleteButton)
        {
            // MissionCount restarts here, and SetMissionTexts counts the cells again.
            _missionCount = 0;
            // Uses the cursor before advancing it: the first call shows entry 0, the second entry
            // 1. The list holds nine entries, so a tenth call would index past its end and throw.
            SetNextTutorial(_missionIndex, _missionTexts[_missionIndex], actionOnClickCompleteButton);
            _missionIndex++;
        }

        /// <summary>
        /// ボタンを押したときのチュートリアルのIndexと表示する文字列とミッションを押した際のアクションをセットする
        /// </summary>
        /// <param name="nextTutorialIndex">トリガーとなるミッションのインデックス</param>
        /// <param name="args">表示する文字列のキー</param>
        /// <param name="actionOnClickCompleteButton">完了ボタンを押した際のアクション</param>
        public void SetNextTutorial(int nextTutorialIndex, TutorialMissionTextArgs args, Action actionOnClickCompleteButton)
        {
            ShowHint(nextTutorialIndex);
            SetMissionTexts(args);
            //ボタンの受け取るメソッドにセットした際にコンテンツを実行するように設定する
            _currentCompleteAction = actionOnClickCompleteButton;
            // Every new mission starts with a locked button. Outside code unlocks it once the
            // goals are met.
            SetCompleteButtonInteractable(false);
        }


        /// <summary>
        /// ミッションを達成したボタンを押した場合。
        /// </summary>
        private void OnCompleteMissionButtonDown()
        {
            // Clicks that arrive while the button is locked do nothing.
            if (!_buttonCompleteMission.interactable)
            {
                return;
            }

            // The action is taken and the field cleared before it runs. A repeated click therefore
            // cannot run it twice, and an action that calls SetNextTutorial keeps the new callback
            // that call stores.
            var action = _currentCompleteAction;
            _currentCompleteAction = null;
            SetCompleteButtonInteractable(false);

            if (action == null)
            {
                return;
            }

            action();
        }

        /// <summary>
        /// ミッションクリアボタンを押せる可否を設定する
        /// </summary>
        /// <param name="interactable">trueで押せる、falseで押せない</param>
        public void SetCompleteButtonInteractable(bool interactable)
        {
            //設定される前にトークンをキャンセルする
            UniTaskUtil.CancelAndRenewCts(ref _cts);
            //生成したトークンをリンクする
            var linkCts = this.LinkDestroyCts(_cts);
            // The pulse started below watches this token. Cancel-and-renew is what ends a previous
            // pulse, and the destroy link ends it when the object goes away.
            var token = linkCts.Token;

            //ボタンのクリックで設定する
            _buttonCompleteMission.interactable = interactable;

            // Reward labels on the button use the header color while it can be pressed and the
            // invalid color while locked.
            foreach (var iter in _tmpRewardButton)
            {
                iter.color = interactable ? ZALRALIAColors.HEADER_COLOR : ZALRALIAColors.INVALID_COLOR;
            }

            //ボタンが押せる際にはアニメーションするように動かす
            SetButtonColor(interactable, token).Forget();
        }
        /// <summary>
        /// Checks that the button still exists, since the color loop can outlive it.
        /// </summary>
        void SetCompleteButtonImageColor(Color color)
        {
            if (_buttonCompleteMission)
            {
                _buttonCompleteMission.image.color = color;
            }
        }

        async UniTask SetButtonColor(bool interactable, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            var defaultColor = Color.white;

            try
            {
                if (interactable)
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // PingPong on Time.time runs from 0 to 1 and back every two seconds. At
                        // 0.25 s the color is a quarter of the way from orange to white; at 1.5 s
                        // it is halfway.
                        float pingpongNum = Mathf.PingPong(Time.time, 1.0f);
                        Color newColor = Color.Lerp(ZALRALIAColors.ORANGE_COLOR, defaultColor, pingpongNum);
                        SetCompleteButtonImageColor(newColor);
                        await UniTask.Yield();
                    }
                    // When the loop condition sees cancellation, the method ends here without
                    // resetting the color. The call that cancelled it sets the next color through
                    // its own run.
                    return;
                }

                // A locked button gets a plain white image.
                SetCompleteButtonImageColor(defaultColor);

            }
            catch (OperationCanceledException)
            {
                // Reached when the token was already cancelled on entry. The image is reset to
                // white before the cancellation is passed on.
                SetCompleteButtonImageColor(defaultColor);

                throw;
            }

        }

        /// <summary>
        /// ミッション内の現在量の更新を行う
        /// </summary>
        /// <remarks>別クラスとのインターフェース用</remarks>
        /// <param name="trgMissionIndex">現在地の部分を表示する対象が現在の何番のミッションか</param>
        public void UpdateMissionText(int trgMissionIndex, int count)
        {
            // trgMissionIndex should be below MissionCount to reach a cell filled for the current
            // mission. Indices outside the array throw.
            _cellMissions[trgMissionIndex].UpdateCountText(count);
        }

        /// <summary>
        /// ミッションの達成状況を更新する
        /// </summary>
        /// <param name="trgMissionIndex">更新する対象が現在の何番のミッションか</param>
        public void ClearMissionCellUpdate(int trgMissionIndex)
        {
            // Starts the cell's clear effect without waiting for it; the index range is the same
            // as for UpdateMissionText.
            _cellMissions[trgMissionIndex].ClearMission().Forget();
        }

        /// <summary>
        /// UI部分の読み込みを行う
        /// </summary>
        async UniTask LoadHintAsync()
        {
            for (int i = 0; i < ADDRESSES_MISSION_HINT.Length; i++)
            {
                // Each page is created under _parentHint through UIInputFactory with this view's
                // owner. The prefab address is then released right away, leaving only the instance
                // in use.
                var prefab = (await AddressablesLoader.LoadAssetAsync<GameObject>(ADDRESSES_MISSION_HINT[i])).GetComponent<PageUITutorial>();
                _hintUIs[i] = UIInputFactory.Create(GenerationOwner, prefab, _parentHint);
                _hintUIs[i].SetBodyDisplayBudget(_bodyDisplayBudget);
                AddressablesLoader.Release(ADDRESSES_MISSION_HINT[i]);
                // Each page finishes its own initialization before it is hidden and the next
                // address is loaded.
                await _hintUIs[i].InitializeAsync();
                _hintUIs[i].gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// チュートリアル文字列のタグを文字列に置き換えるタグを作成する
        /// </summary>
        void CreateTextMessageTags()
        {
            TutorialMissionTextArgs reward_0;

            // In Exhibition builds the first mission has two cells, with keys 0_0 and 0_2 and no
            // 0_1. Other builds show all three.
            if (CurrentBuild == BuildType.Exhibition)
            {
                reward_0 = new TutorialMissionTextArgs(
                                rewardKey: "InGameMission0_reward",
                                missionKey0: "InGameMission0_0",
                                missionKey1: "InGameMission0_2");
            }
            else
            {
                reward_0 = new TutorialMissionTextArgs(
                                rewardKey: "InGameMission0_reward",
                                missionKey0: "InGameMission0_0",
                                missionKey1: "InGameMission0_1",
                                missionKey2: "InGameMission0_2");
            }


            // Entry order is mission order and must match ADDRESSES_MISSION_HINT, since
            // _missionIndex indexes both.
            _missionTexts = new List<TutorialMissionTextArgs>()
            {
                reward_0,
                new TutorialMissionTextArgs(
                    rewardKey : "InGameMission1_reward",
                    missionKey0 : "InGameMission1_0",
                    missionKey1 : "InGameMission1_1"),

                 new TutorialMissionTextArgs(
                    rewardKey : "InGameMission2_reward",
                    missionKey0 : "InGameMission2_0"),

                 new TutorialMissionTextArgs(
                    rewardKey : "InGameMission3_reward",
                    missionKey0 : "InGameMission3_0",
                    missionKey1 : "InGameMission3_1",
                    missionKey2 : "InGameMission3_2"),

                new TutorialMissionTextArgs(
                    rewardKey : "InGameMission4_reward",
                    missionKey0 : "InGameMission4_0",
                    missionKey1 : "InGameMission4_1"),

                 new TutorialMissionTextArgs(
                    rewardKey : "InGameMission5_reward",
                    missionKey0 : "InGameMission5_0",
                    missionKey1 : "InGameMission5_1"),

                new TutorialMissionTextArgs(
                    rewardKey : "InGameMission6_reward",
                    missionKey0 : "InGameMission6_0",
                    missionKey1 : "InGameMission6_1",
                    missionKey2 : "InGameMission6_2"),

                new TutorialMissionTextArgs(
                    rewardKey : "InGameMission7_reward",
                    missionKey0 : "InGameMission7_0",
                    missionKey1 : "InGameMission7_1",
                    missionKey2 : "InGameMission7_2"),

                new TutorialMissionTextArgs(
                    rewardKey : "InGameMission8_reward",
                    missionKey0 : "InGameMission8_0"),
            };

        }

        /// <summary>
        /// ヒントとして表示するUIを設定する
        /// </summary>
        void ShowHint(int indexHint)
        {

            // Only the page at indexHint becomes active. Empty slots are skipped by the Unity null
            // check.
            for ( int i=0; i < _hintUIs.Length; i++)
            {
                var ui = _hintUIs[i];
                if (ui)
                {
                    ui.gameObject.SetActive(i == indexHint);
                }
            }

            // Index 0 leaves the hint panel as it is, which is hidden after initialization. Later
            // missions open it and start the fade if it was hidden.
            if (indexHint > 0)
            {
                SetHintEnable(true);
            }
        }

        async UniTask ShowHintAnim()
        {
            // The new source is published before the old one is cancelled. The old run's catch and
            // finally then see they are no longer current and leave the alpha and the field alone.
            var previousAnimationCts = _showHintAnimCts;
            var animationCts = new CancellationTokenSource();
            _showHintAnimCts = animationCts;
            previousAnimationCts?.Cancel();

            try
            {
                // When it replaces a run, this run waits until the end of the frame and stops if
                // it has itself been replaced in the meantime.
                if (previousAnimationCts != null)
                {
                    await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                    animationCts.Token.ThrowIfCancellationRequested();
                }

                // Starts fully transparent and fades to opaque over 0.5 seconds. SetUpdate(true)
                // makes the DOTween tween ignore Time.timeScale.
                _hintCanvasGroup.alpha = 0.0f;
                await ZalraliaTweenRunner.RunAsync(
                    _hintCanvasGroup,
                    animationCts.Token,
                    () => _hintCanvasGroup.DOFade(1.0f, 0.5f).SetUpdate(true));
            }
            catch (OperationCanceledException)
            {
                // After the frame ends, only the current run touches the alpha, and the Unity
                // check covers a destroyed canvas group.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                if (_showHintAnimCts == animationCts && _hintCanvasGroup)
                {
                    _hintCanvasGroup.alpha = 0f;
                }
            }
            finally
            {
                // The current run clears the field and leaves the panel fully opaque. A superseded
                // run only disposes its own source.
                if (_showHintAnimCts == animationCts)
                {
                    _showHintAnimCts = null;
                    if (_hintCanvasGroup)
                    {
                        _hintCanvasGroup.alpha = 1f;
                    }
                }

                animationCts.Dispose();
            }
        }

        void SetMissionTexts(TutorialMissionTextArgs args)
        {
            // The reward line goes through ActionTagTextBinding, with a callback that stops
            // writing once the label is destroyed.
            ActionTagTextBinding.SetText(
                ref _rewardTextBinding,
                this,
                GetTutorialData(args.rewardKey),
                text =>
                {
                    if (_tmpReward)
                    {
                        _tmpReward.SetText(text);
                    }
                });
            // Cell 0 is always filled and counted, and its active state is not changed here.
            _cellMissions[0].InitializeMission(GetTutorialData(args.missionKey0));
            _missionCount++;
            // Cells 1 and 2 are shown only when their key is set, and each shown cell adds one to
            // MissionCount. For example, an entry with only missionKey0 hides both cells and
            // leaves the count at 1.
            _cellMissions[1].gameObject.SetActive(args.missionKey1 != "");
            if (args.missionKey1 != "")
            {
                _cellMissions[1].InitializeMission(GetTutorialData(args.missionKey1));
                _missionCount++;
            }
            _cellMissions[2].gameObject.SetActive(args.missionKey2 != "");
            if (args.missionKey2 != "")
            {
                _cellMissions[2].InitializeMission(GetTutorialData(args.missionKey2));
                _missionCount++;
            }
        }

        /// <summary>
        /// Fetches the localized tutorial string for key and resolves its table links before
        /// display.
        /// </summary>
        string GetTutorialData(string key)
        {
            return TableLinkReplacer.ReplaceAllLinks(LocalizedTextGetter.GetTutorialData(key));
        }

        void OnHintButtonDown()
        {
            // Toggles from the panel's own active state, so a press opens a hidden hint with the
            // fade and closes an open one.
            SetHintEnable(!_parentHint.gameObject.activeSelf);
        }


        public void ShowOrderUI()
        {
            _orderUI.SetActive(true);
        }
        void HideOrderUI()
        {
            _orderUI.SetActive(false);
        }

        void OnDestroy()
        {
            _buttonHintOpen?.onClick.RemoveListener(OnHintButtonDown);
            _buttonCompleteMission?.onClick.RemoveListener(OnCompleteMissionButtonDown);
            _currentCompleteAction = null;

            // The field is cleared before cancelling, so the fade's cleanup sees itself as no
            // longer current and leaves the canvas group untouched.
            var showHintAnimCts = _showHintAnimCts;
            _showHintAnimCts = null;
            showHintAnimCts?.Cancel();
        }
    }

    /// <summary>
    /// チュートリアルミッションのテキストを作る際に置き換えが必要な文字列を格納する構造体
    /// 構造体にしたのはミッションの段数が増える場合は引数を増やせる形にすることで可変できるようにするため
    /// </summary>
    public struct TutorialMissionTextArgs
    {
        public readonly string rewardKey;
        public readonly string missionKey0;
        /// <summary>
        /// missionKey1 and missionKey2 default to an empty string, which SetMissionTexts treats as
        /// no cell.
        /// </summary>
        public readonly string missionKey1;

        public readonly string missionKey2;

        public TutorialMissionTextArgs(string rewardKey, string missionKey0, string missionKey1 = "", string missionKey2 = "")
        {
            this.rewardKey = rewardKey;
            this.missionKey0 = missionKey0;
            this.missionKey1 = missionKey1;
            this.missionKey2 = missionKey2;
        }
    }

}
