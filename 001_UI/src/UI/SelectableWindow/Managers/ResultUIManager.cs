/*
 * Runs the end-of-game result screen. Awake finds the reward cells in the hierarchy and builds
 * three difficulty tone applicators. PrepareResultUI creates the ResultWindow if none exists,
 * shows the canvas group for the current build and fills the texts and reward rows. OpenResultUI,
 * which does nothing without a ResultWindow, then plays the opening tween and the currency
 * count-up and pauses the game. Reward amounts are calculated during preparation and granted to
 * save data at most once per instance, so the count-up only animates numbers that are already
 * fixed. One CancellationTokenSource owns each count-up, and every completion, skip or cancel path
 * checks it by reference so a stale task never clears a newer run's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameRule;
using GameState;
using Pact;
using Unlocks;
using Sounds;
using TMPro;
using UI.PactHistory;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using Utility;
using Utility.Localization;
using Utility.SaveData;
using Animator;
using UnityEngine;
using UnityEngine.UI;
using StringFormatter = Utility.StringFormatter;

namespace UI.SelectableWindow.Managers
{
    public class ResultUIManager : WindowWithCellUIManager, IPauseSource
    {
        /// <summary>
        /// Read once when the component is constructed. It chooses which canvas group is visible,
        /// which data is prepared, and whether the played difficulty or NewCustomer drives the
        /// tone.
        /// </summary>
        [Header("表示するResultType")]
        private readonly BuildDefinition.BuildType _buildType = BuildDefinition.CurrentBuild;
        /// <summary>
        /// These blend colours and factors are always passed as one set, both to the blended
        /// applicator and to GetResultBlendedImageColor, so both paths produce the same tint.
        /// </summary>
        private const float ResultHellToneBlendFactor = 0.2f;
        private const float ResultInfernoToneBlendFactor = 0.8f;
        private static readonly Color ResultHellToneBlendColor = new Color32(0x5E, 0x11, 0x00, 0xFF);
        private static readonly Color ResultInfernoToneBlendColor = new Color32(0x2E, 0x00, 0x00, 0xFF);
        /// <summary>
        /// Kept non-interactable but raycast-blocking whenever it is shown. When it is unassigned,
        /// the opening plays the popup without a fade and OpenFactoryReview does nothing.
        /// </summary>
        [SerializeField] private CanvasGroup _backgroundBlocker;
        [SerializeField] private FactoryReviewUIController _factoryReviewUIController;

        #region NormalGame専用

        /// <summary>
        /// HandleCanvasGroup makes one of these three visible and raycast-blocking for the current
        /// build; the other two are hidden.
        /// </summary>
        [SerializeField] private CanvasGroup _canvasGroupNormalGame;
        [SerializeField] private CanvasGroup _canvasGroupExhibition;
        [SerializeField] private CanvasGroup _canvasGroupPlaytest;

        /// <summary>
        /// The achievement root is used here only as one of the roots handed to the hierarchy tone
        /// applicator.
        /// </summary>
        [Header("NormalGame用")][SerializeField] private GameObject _achievementRoot;
        [SerializeField] private GameObject _achievementParamPrefab;

        [SerializeField] private TextMeshProUGUI _winLoseText;
        [SerializeField] private TextMeshProUGUI _gameModeText;
        [SerializeField] private GameObject _rewardsRoot;
        [SerializeField] private Transform _incomeBaseRoot;
        [SerializeField] private Transform _incomeModRoot;
        [SerializeField] private Transform _totalRewardRoot;

        /// <summary>
        /// Extra images for the blended applicator. They are added to the blended images from
        /// DifficultyToneTargetReferences and to the two known scene transforms.
        /// </summary>
        [SerializeField] private UnityEngine.UI.Image[] _resultToneBlendedImages = Array.Empty<UnityEngine.UI.Image>();
        /// <summary>
        /// Optional serialized references for the three mod rows. Any row without a root falls back
        /// to a Mod child found by exact name or by position (see CreateModCell).
        /// </summary>
        [SerializeField] private ResultModCellReferences _difficultyModCell = new();
        [SerializeField] private ResultModCellReferences _progressModCell = new();
        [SerializeField] private ResultModCellReferences _mostPactPatronModCell = new();
        [SerializeField] private TextMeshProUGUI _normalRemainTimeText;
        [SerializeField] private Button _buttonSkipAnimation;
        /// <summary>
        /// Start delay in unscaled seconds. Zero or a negative value skips the delay.
        /// </summary>
        [SerializeField] private float _currencyRewardStartDelay = 1f;
        /// <summary>
        /// Duration budget that AnimateCurrencyRewardsAsync divides into per-step tween durations.
        /// </summary>
        [SerializeField] private float _currencyRewardCountUpDuration = 1f;
        
        /// <summary>
        /// Both lists are cleared and rebuilt by every ResolveCurrencyRewardViews call.
        /// </summary>
        private readonly List<ResultIncomeBaseCell> _incomeBaseCells = new();
        private readonly List<ResultModCell> _modCells = new();
        private ResultModCell _difficultyModCellView;
        private ResultModCell _progressModCellView;
        private ResultModCell _mostPactPatronModCellView;
        /// <summary>
        /// Indexed directly by currency ID, 1 to 8. Slot 0 is never filled.
        /// </summary>
        private readonly ResultCurrencyCell[] _totalRewardCells = new ResultCurrencyCell[9];
        /// <summary>
        /// Sorted by ascending currency ID, so income cell i shows the i-th smallest ID.
        /// </summary>
        private CurrencyReward[] _currencyRewards = Array.Empty<CurrencyReward>();
        /// <summary>
        /// Never reset in this class, so a second PrepareCurrencyRewardDisplay on the same instance
        /// does not add currency again.
        /// </summary>
        private bool _hasGrantedCurrencyReward;
        /// <summary>
        /// Belongs to the count-up that is currently running. Every path that ends a run first
        /// compares its own source with this field by reference.
        /// </summary>
        private CancellationTokenSource _currencyRewardAnimationCts;
        /// <summary>
        /// Set by PlayCurrencyRewardAnimationAsync. It is cleared on cancel or abort, so it runs
        /// only when the count-up completes or a skip finishes.
        /// </summary>
        private Action _onCurrencyRewardAnimationCompleted;
        private CanvasGroup _skipAnimationCanvasGroup;
        private Graphic[] _skipAnimationGraphics;
        private bool _hasInitializedSkipAnimationButton;
        private bool _isCurrencyRewardAnimationPlaying;
        private bool _isCurrencyRewardSkipRequested;
        /// <summary>
        /// While this is true, OpenFactoryReview ignores clicks.
        /// </summary>
        private bool _isResultOpeningAnimationPlaying;
        private DifficultyToneApplicator _commonResultToneApplicator;
        private DifficultyToneApplicator _commonResultAdditionalToneApplicator;
        private DifficultyToneApplicator _commonResultBlendedToneApplicator;
        
        #endregion

        /// <summary>
        /// Injected through SetCommonUIController. The statistics button does nothing while this is
        /// unset.
        /// </summary>
        private CommonUIController _commonUIController;
        [SerializeField] private PactHistoryUIController _pactHistoryUIController;

        #region プレイテスト用
        
        [SerializeField] private TextMeshProUGUI _difficultyNameFeedback;
        [SerializeField] private TextMeshProUGUI _remainTimeFeedback;
        
        #endregion

        /// <summary>
        /// Overrides the base flag so the result window may open while the game is ending.
        /// </summary>
        protected override bool CanOpenDuringGameEnd => true;

        private void Awake()
        {
            InitializeBackgroundBlocker();
            InitializeSkipAnimationButton();
            // Must run before the tone setup, because it may fill the income and reward roots by
            // name search and it fills _modCells. InitializeCommonResultToneApplicators reads
            // both.
            ResolveCurrencyRewardViews();
            InitializeCommonResultToneApplicators();
        }

        /// <summary>
        /// Builds three applicators for the NormalGame canvas. The first is created from the
        /// hierarchy under it, together with a set of roots plus every collected image and text.
        /// The second covers images and texts listed by DifficultyToneTargetReferences under the
        /// income and reward roots. The third covers blended images only and is the one that
        /// receives the blend colours.
        /// </summary>
        private void InitializeCommonResultToneApplicators()
        {
            var toneRoot = _canvasGroupNormalGame ? _canvasGroupNormalGame.transform : null;
            var blendedImages = _resultToneBlendedImages ?? Array.Empty<UnityEngine.UI.Image>();
            // Distinct drops references that are found twice when the roots overlap, for example
            // when one root is nested inside another.
            var toneTargetReferences = GetToneTargetReferences(_incomeBaseRoot)
                .Concat(GetToneTargetReferences(_incomeModRoot))
                .Concat(GetToneTargetReferences(_totalRewardRoot))
                .Distinct()
                .ToArray();
            // The Unity boolean check drops destroyed or unassigned entries before they reach an
            // applicator.
            var commonImages = toneTargetReferences
                .SelectMany(references => references.Images ?? Array.Empty<UnityEngine.UI.Image>())
                .Where(image => image)
                .Distinct()
                .ToArray();
            var commonTexts = toneTargetReferences
                .SelectMany(references => references.Texts ?? Array.Empty<TextMeshProUGUI>())
                .Where(text => text)
                .Distinct()
                .ToArray();
            var blendedTargetReferenceImages = toneTargetReferences
                .SelectMany(references => references.BlendedImages ?? Array.Empty<UnityEngine.UI.Image>());
            // Blended images come from three places: the reference components, the serialized
            // array, and the two transforms picked by hierarchy position.
            var sceneBlendedImages = blendedTargetReferenceImages
                .Concat(blendedImages)
                .Concat(GetKnownSceneBlendedImages(toneRoot, _incomeBaseRoot, _incomeModRoot))
                .Where(image => image)
                .Distinct()
                .ToArray();

            // Entries may be null when fields are unassigned. They are filtered out before the
            // list is passed on.
            var commonRoots = new List<Transform>
            {
                _achievementRoot ? _achievementRoot.transform : null,
                _incomeBaseRoot,
                _totalRewardRoot,
                _layoutGroup ? _layoutGroup.transform : null,
                _buttonSkipAnimation ? _buttonSkipAnimation.transform : null,
                GetDirectChildUnderRoot(toneRoot, _normalRemainTimeText ? _normalRemainTimeText.transform : null),
                _winLoseText ? _winLoseText.transform : null
            };
            // Adds the patron and currency image transforms of each mod cell.
            commonRoots.AddRange(_modCells
                .Where(cell => cell != null)
                .SelectMany(cell => cell.GetToneExcludedRoots()));

            _commonResultToneApplicator = DifficultyToneApplicator.CreateFromHierarchy(
                toneRoot,
                commonRoots
                    .Where(root => root)
                    .Distinct()
                    .ToArray(),
                commonImages
                    .Concat(sceneBlendedImages)
                    .Distinct()
                    .ToArray(),
                commonTexts);
            _commonResultAdditionalToneApplicator = new DifficultyToneApplicator(
                commonImages,
                commonTexts,
                1f);
            _commonResultBlendedToneApplicator = new DifficultyToneApplicator(
                sceneBlendedImages,
                Array.Empty<TextMeshProUGUI>(),
                1f);
        }

        /// <summary>
        /// Passing true includes inactive objects, so cells hidden at Awake are still collected.
        /// </summary>
        private static IEnumerable<DifficultyToneTargetReferences> GetToneTargetReferences(Transform root)
        {
            if (!root)
            {
                return Array.Empty<DifficultyToneTargetReferences>();
            }

            return root.GetComponentsInChildren<DifficultyToneTargetReferences>(true);
        }

        private static IEnumerable<UnityEngine.UI.Image> GetKnownSceneBlendedImages(
            Transform toneRoot,
            Transform incomeBaseRoot,
            Transform incomeModRoot)
        {
            if (!toneRoot)
            {
                return Array.Empty<UnityEngine.UI.Image>();
            }

            var targetTransforms = GetKnownSceneBlendedImageTransforms(toneRoot, incomeBaseRoot, incomeModRoot);
            // Scans every Image under the tone root and keeps only those sitting on one of the
            // known transforms.
            return toneRoot.GetComponentsInChildren<UnityEngine.UI.Image>(true)
                .Where(image => image && targetTransforms.Contains(image.transform));
        }

        /// <summary>
        /// Picks two transforms by position. The first is the first child of the tone root's direct
        /// child that contains incomeModRoot. The second is the parent of incomeBaseRoot. Missing
        /// ones are dropped, and Distinct covers the case where both are the same transform.
        /// </summary>
        internal static Transform[] GetKnownSceneBlendedImageTransforms(
            Transform toneRoot,
            Transform incomeBaseRoot,
            Transform incomeModRoot)
        {
            var incomeNumberSocketRoot = GetDirectChildUnderRoot(toneRoot, incomeModRoot);
            var incomeNumberSocket = incomeNumberSocketRoot && incomeNumberSocketRoot.childCount > 0
                ? incomeNumberSocketRoot.GetChild(0)
                : null;
            var incomeAddIcon = incomeBaseRoot ? incomeBaseRoot.parent : null;
            return new[] { incomeNumberSocket, incomeAddIcon }
                .Where(target => target)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Walks up from descendant until its parent is root and returns that ancestor. It returns
        /// null when either input is missing, when descendant is root, or when root is not an
        /// ancestor. Example: with R &gt; A &gt; B &gt; C, descendant C returns A, and descendant A
        /// returns A.
        /// </summary>
        internal static Transform GetDirectChildUnderRoot(Transform root, Transform descendant)
        {
            if (!root || !descendant || descendant == root)
            {
                return null;
            }

            var current = descendant;
            while (current.parent && current.parent != root)
            {
                current = current.parent;
            }

            return current.parent == root ? current : null;
        }

        /// <summary>
        /// Puts the blocker into its hidden starting state: transparent and inactive, but already
        /// set to block raycasts once ShowBackgroundBlocker activates it.
        /// </summary>
        private void InitializeBackgroundBlocker()
        {
            if (!_backgroundBlocker)
            {
                return;
            }

            _backgroundBlocker.enabled = true;
            _backgroundBlocker.alpha = 0f;
            _backgroundBlocker.interactable = false;
            _backgroundBlocker.blocksRaycasts = true;
            _backgroundBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Playtest only. It shows the current difficulty name and the remaining time.
        /// </summary>
        private void PrepareFeedbackUI()
        {
            if (_difficultyNameFeedback)
            {
                _difficultyNameFeedback.text =
                    LocalizedTextGetter.GetDifficultyName(StaticStateHolders.CurrentDifficulty.Get);
            }

            UpdateRemainingTimeFeedback(_remainTimeFeedback);
        }

        private void HandleCanvasGroup(BuildDefinition.BuildType buildType)
        {
            // Common and Demo both count as the normal game. A build type matching none of the
            // three checks hides all three groups.
            var isNormalGame = buildType is BuildDefinition.BuildType.Common or BuildDefinition.BuildType.Demo;
            _canvasGroupNormalGame.alpha = isNormalGame ? 1 : 0;
            _canvasGroupNormalGame.blocksRaycasts = isNormalGame;
            var isExhibition = buildType == BuildDefinition.BuildType.Exhibition;
            _canvasGroupExhibition.alpha = isExhibition ? 1 : 0;
            _canvasGroupExhibition.blocksRaycasts = isExhibition;
            var isPlaytest = buildType == BuildDefinition.BuildType.Playtest;
            _canvasGroupPlaytest.alpha = isPlaytest ? 1 : 0;
            _canvasGroupPlaytest.blocksRaycasts = isPlaytest;
        }

        /// <summary>
        /// リザルト画面それぞれの情報を設定します。
        /// </summary>
        public void PrepareResultUI(Difficulty playedDifficulty)
        {
            // When the base class refuses, the method returns before the window, canvas groups or
            // data are touched.
            if (!CanOpenWindow()) return;

            // CreateWindow itself returns without a window when no switcher is set, and
            // OpenResultUI then does nothing.
            if (window == null)
            {
                CreateWindow();
            }

            HandleCanvasGroup(_buildType);
            // Guarded by _hasInitializedSkipAnimationButton, so this repeat call adds no second
            // click listener.
            InitializeSkipAnimationButton();
            ApplyCommonResultDifficultyTone(playedDifficulty);

            // Exhibition builds only get their canvas group. No result data is filled in.
            switch (_buildType)
            {
                case BuildDefinition.BuildType.Common:
                case BuildDefinition.BuildType.Demo:
                {
                    _canvasGroupNormalGame.alpha = 1;
                    UpdateDisplayInfo(playedDifficulty);
                    break;
                }
                case BuildDefinition.BuildType.Playtest:
                {
                    PrepareFeedbackUI();
                    break;
                }
            }
        }

        private void ApplyCommonResultDifficultyTone(Difficulty playedDifficulty)
        {
            var toneDifficulty = GetResultToneDifficulty(_buildType, playedDifficulty);
            ApplyCommonResultDifficultyToneApplicators(toneDifficulty);
        }

        /// <summary>
        /// All three applicators receive the same difficulty. Only the blended one also receives
        /// the result blend colours and factors.
        /// </summary>
        private void ApplyCommonResultDifficultyToneApplicators(Difficulty toneDifficulty)
        {
            _commonResultToneApplicator?.Apply(toneDifficulty);
            _commonResultAdditionalToneApplicator?.Apply(toneDifficulty);
            _commonResultBlendedToneApplicator?.Apply(
                toneDifficulty,
                ResultHellToneBlendColor,
                ResultInfernoToneBlendColor,
                ResultHellToneBlendFactor,
                ResultInfernoToneBlendFactor);

        }

        /// <summary>
        /// Only Common builds tint by the played difficulty. Demo, Exhibition and Playtest always
        /// tint as NewCustomer, whatever was played.
        /// </summary>
        internal static Difficulty GetResultToneDifficulty(
            BuildDefinition.BuildType buildType,
            Difficulty playedDifficulty)
        {
            return buildType == BuildDefinition.BuildType.Common ? playedDifficulty : Difficulty.NewCustomer;
        }

        /// <summary>
        /// Gives, for one authored colour, the same tint the blended applicator produces. It needs
        /// no instance.
        /// </summary>
        internal static Color GetResultBlendedImageColor(Difficulty difficulty, Color authoredColor)
        {
            return DifficultyToneApplicator.GetImageColor(
                difficulty,
                authoredColor,
                ResultHellToneBlendColor,
                ResultInfernoToneBlendColor,
                ResultHellToneBlendFactor,
                ResultInfernoToneBlendFactor);
        }

        /// <summary>
        /// Shows the blocker, opens the window with its cell count, and starts two unawaited tasks:
        /// the opening, tied to this component's destroy token, and the count-up, which has its own
        /// source. It then pauses the game. The callback runs after the count-up completes or after
        /// a skip finishes.
        /// </summary>
        public void OpenResultUI(Action onRewardAnimationCompleted = null)
        {
            if (window is not ResultWindow resultWindow) return;

            ShowBackgroundBlocker();
            OpenWindow(resultWindow.CellCount);
            PlayResultOpeningAnimationsAsync(this.GetCancellationTokenOnDestroy()).Forget();
            PlayCurrencyRewardAnimationAsync(onRewardAnimationCompleted).Forget();
            Pause(this);
        }

        private void ShowBackgroundBlocker()
        {
            if (!_backgroundBlocker)
            {
                return;
            }

            _backgroundBlocker.enabled = true;
            // Starts transparent because the opening animation fades it from 0 to 1.
            _backgroundBlocker.alpha = 0f;
            _backgroundBlocker.interactable = false;
            _backgroundBlocker.blocksRaycasts = true;
            _backgroundBlocker.gameObject.SetActive(true);
        }

        /// <summary>
        /// While this runs, the flag keeps the factory review closed. The finally clears the flag
        /// even when the tween is cancelled.
        /// </summary>
        private async UniTask PlayResultOpeningAnimationsAsync(CancellationToken cancellationToken)
        {
            _isResultOpeningAnimationPlaying = true;
            try
            {
                if (_backgroundBlocker)
                {
                    // With a blocker, the popup and the fade run in parallel and the method
                    // returns after both end. Without one, only the popup plays.
                    await UniTask.WhenAll(
                        ZalraliaTweenRunner.RunAsync(
                            this,
                            cancellationToken,
                            () => UIAnimator.PopupFromAbove(transform, Vector3.zero)),
                        ZalraliaTweenRunner.RunAsync(
                            _backgroundBlocker,
                            cancellationToken,
                            () => UIAnimator.FadeIn(_backgroundBlocker, 0f, 1f)));
                    return;
                }

                await ZalraliaTweenRunner.RunAsync(
                    this,
                    cancellationToken,
                    () => UIAnimator.PopupFromAbove(transform, Vector3.zero));
            }
            finally
            {
                _isResultOpeningAnimationPlaying = false;
            }
        }

        private void CreateWindow()
        {
            if (!isSetSwitcher) return;

            // The three callbacks become the window's statistics, pact history and factory review
            // handlers.
            window = new ResultWindow(windowSwitcher, _layoutGroup, _cellComponents, OpenStatistics, OpenPactHistory, OpenFactoryReview);
        }

        private void OpenStatistics()
        {
            if (!_commonUIController) return;
            if (window is not ResultWindow resultWindow) return;

            // Interaction stays suspended until OpenStatisticsAsync resumes it.
            resultWindow.SuspendInteraction();
            OpenStatisticsAsync(resultWindow, this.GetCancellationTokenOnDestroy()).Forget();
        }

        public void SetCommonUIController(CommonUIController commonUIController)
        {
            _commonUIController = commonUIController;
        }

        /// <summary>
        /// A cancellation from the destroy token is swallowed. Interaction is resumed only if this
        /// component still exists, the same window is current, and no cancellation was requested.
        /// Any other exception still passes through the finally and out of the forgotten task.
        /// </summary>
        private async UniTask OpenStatisticsAsync(ResultWindow resultWindow, CancellationToken token)
        {
            try
            {
                await _commonUIController.OpenStatsFromResultAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                if (this && window == resultWindow && !token.IsCancellationRequested)
                {
                    resultWindow.ResumeInteraction();
                }
            }
        }

        /// <summary>
        /// Ignored while another pact history session is active. The close callback resumes
        /// interaction. If TryOpen returns false or throws, the finally resumes it at once, because
        /// no close callback will follow.
        /// </summary>
        private void OpenPactHistory()
        {
            if (!_pactHistoryUIController || _pactHistoryUIController.HasActiveSession) return;
            if (window is not ResultWindow resultWindow) return;

            resultWindow.SuspendInteraction();
            var opened = false;
            try
            {
                opened = _pactHistoryUIController.TryOpen(
                    InGameWindowPresentationContext.ResultOverlay,
                    transform,
                    () =>
                    {
                        // The guard skips the resume when this component was destroyed or
                        // disabled, or the window was replaced, while the history was open.
                        if (this && isActiveAndEnabled && window == resultWindow)
                        {
                            resultWindow.ResumeInteraction();
                        }
                    });
            }
            finally
            {
                if (!opened && this && isActiveAndEnabled && window == resultWindow)
                {
                    resultWindow.ResumeInteraction();
                }
            }
        }

        /// <summary>
        /// Ignored during the opening animation. When TryOpen succeeds, the blocker and this whole
        /// object are hidden until RestoreResultAfterFactoryReview runs. When it fails, interaction
        /// resumes immediately.
        /// </summary>
        private void OpenFactoryReview()
        {
            if (_isResultOpeningAnimationPlaying) return;
            if (!_backgroundBlocker || !_factoryReviewUIController) return;
            if (window is not ResultWindow resultWindow) return;

            resultWindow.SuspendInteraction();
            const FactoryReviewOrigin origin = FactoryReviewOrigin.Result;
            if (!_factoryReviewUIController.TryOpen(
                    origin,
                    transform,
                    RestoreResultAfterFactoryReview))
            {
                resultWindow.ResumeInteraction();
                return;
            }

            _backgroundBlocker.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// The Unity null check returns early if the component was destroyed while the review was
        /// open. The blocker comes back at full alpha with no fade, and the window is moved back to
        /// the zero position the opening popup ends at.
        /// </summary>
        private void RestoreResultAfterFactoryReview()
        {
            if (!this) return;

            _backgroundBlocker.enabled = true;
            _backgroundBlocker.alpha = 1f;
            _backgroundBlocker.interactable = false;
            _backgroundBlocker.blocksRaycasts = true;
            _backgroundBlocker.gameObject.SetActive(true);
            gameObject.SetActive(true);
            if (transform is RectTransform rectTransform)
            {
                rectTransform.anchoredPosition = Vector2.zero;
            }
            ResumeResultInteraction();
        }

        private void ResumeResultInteraction()
        {
            // Resuming is skipped while the object is inactive in the hierarchy.
            if (!this || !gameObject.activeInHierarchy) return;
            if (window is ResultWindow resultWindow)
            {
                resultWindow.ResumeInteraction();
            }
        }

        /// <summary>
        /// Normal-game data. PrepareCurrencyRewardDisplay also grants the rewards.
        /// </summary>
        private void UpdateDisplayInfo(Difficulty playedDifficulty)
        {
            UpdateGameModeText();
            UpdateRemainingTimeFeedback(_normalRemainTimeText);
            PrepareCurrencyRewardDisplay(playedDifficulty);
        }

        private void UpdateGameModeText()
        {
            if (!_gameModeText) return;

            // Any game mode not listed shows an empty string.
            _gameModeText.text = StaticStateHolders.CurrentGameMode.Get switch
            {
                GameMode.NormalGame => LocalizedTextGetter.GetMessageData("FactoryDevelop"),
                GameMode.Reckoning => LocalizedTextGetter.GetMessageData("Reckoning"),
                GameMode.TutorialGame => LocalizedTextGetter.GetMessageData("Tutorial"),
                GameMode.SpecialMission => FormatSpecialMissionName(GameStateManager.GetMissionType()),
                _ => string.Empty
            };
        }

        /// <summary>
        /// An undefined mission shows only the prefix. Otherwise the text is the prefix, " : ", and
        /// the localized name looked up by the enum member's name.
        /// </summary>
        private static string FormatSpecialMissionName(SpecialMission.MissionType missionType)
        {
            var prefix = LocalizedTextGetter.GetMessageData("SpecialMission");
            if (missionType == SpecialMission.MissionType.Undefined)
            {
                return prefix;
            }

            return $"{prefix} : {LocalizedTextGetter.GetSpecialMissionData(missionType.ToString())}";
        }

        private void PrepareCurrencyRewardDisplay(Difficulty playedDifficulty)
        {
            // Cancels any running count-up first, so an old tween cannot write into cells that are
            // reset below. It then rebuilds the cell wrappers.
            CancelCurrencyRewardAnimation();
            ResolveCurrencyRewardViews();

            var stateManager = GameStateManager.Instance;
            // Without a GameStateManager, progress is treated as 0 of 0.
            var currentProgress = stateManager ? stateManager.GetCurrentProgress() : 0;
            var targetProgress = stateManager ? stateManager.GetTargetProgress() : 0;
            var mostPactPatron = GetMostPactPatron();
            _currencyRewards = CurrencyRewardCalculator.CalculateGameplayRewards(
                    StaticStateHolders.CurrentPatrons.Get(StaticStateHolders.CurrentGameMode.Get),
                    playedDifficulty,
                    currentProgress,
                    targetProgress,
                    mostPactPatron)
                .OrderBy(reward => reward.CurrencyID)
                .ToArray();

            // These two multipliers are used only for the mod row texts. The count-up uses the
            // multipliers stored in each reward.
            var difficultyMultiplier = CurrencyParams.GetDifficultyMultiplier(playedDifficulty);
            var progressMultiplier = CurrencyParams.GetProgressMultiplier(currentProgress, targetProgress);

            // Cells beyond the reward count are hidden. Rewards beyond the cell count get no
            // income row but are still granted.
            for (var i = 0; i < _incomeBaseCells.Count; i++)
            {
                var reward = i < _currencyRewards.Length ? _currencyRewards[i] : default;
                var rewardExists = i < _currencyRewards.Length;
                _incomeBaseCells[i].SetActive(rewardExists);
                if (rewardExists)
                {
                    _incomeBaseCells[i].Set(reward.Patron, reward.CurrencyID, reward.BaseAmount);
                }
            }

            // Indices 0, 1 and 2 match the order in which ResolveCurrencyRewardViews adds the
            // difficulty, progress and most-pact-patron rows.
            SetModCell(0, LocalizedTextGetter.GetDifficultyName(playedDifficulty), difficultyMultiplier);
            SetModCell(1, FormatProgressText(), progressMultiplier);
            // 0 is passed as the currency ID when no patron qualifies.
            var mostPactPatronCurrencyID =
                mostPactPatron == Patron.Undefined ? 0 : CurrencyRecord.ToCurrencyID(mostPactPatron);
            SetModCell(
                2,
                FormatMostPactPatronText(mostPactPatron),
                GetMostPactPatronMultiplier(mostPactPatron),
                mostPactPatron,
                mostPactPatronCurrencyID);
            // Every total cell starts at 0 and half alpha. The count-up fades each shown cell to
            // full alpha.
            for (var currencyID = 1; currencyID <= 8; currencyID++)
            {
                var cell = _totalRewardCells[currencyID];
                if (cell == null) continue;
                cell.SetCurrency(currencyID);
                cell.SetAmount(0);
                cell.SetAlpha(0.5f);
            }

            // Granting happens here, before any animation, so skipping the count-up or destroying
            // the window does not change what is saved.
            GrantCurrencyRewardsOnce();
        }

        /// <summary>
        /// Takes over from any earlier run and installs a new source. On normal completion the
        /// callback runs. On cancellation it finishes the display only if this run still owns the
        /// source and a skip was requested. Cancellations from CancelCurrencyRewardAnimation have
        /// already cleared ownership, so they end silently. Other exceptions abort without the
        /// callback and are logged.
        /// </summary>
        private async UniTaskVoid PlayCurrencyRewardAnimationAsync(Action onCompleted)
        {
            CancelCurrencyRewardAnimation();
            _onCurrencyRewardAnimationCompleted = onCompleted;
            _isCurrencyRewardAnimationPlaying = true;
            _isCurrencyRewardSkipRequested = false;
            SetSkipAnimationInteractable(true);
            var animationCts = new CancellationTokenSource();
            _currencyRewardAnimationCts = animationCts;
            var token = animationCts.Token;

            try
            {
                if (_currencyRewardStartDelay > 0f)
                {
                    await UniTask.Delay(
                        TimeSpan.FromSeconds(_currencyRewardStartDelay),
                        DelayType.UnscaledDeltaTime,
                        PlayerLoopTiming.Update,
                        token);
                }

                await AnimateCurrencyRewardsAsync(token);
                CompleteCurrencyRewardAnimation(animationCts);
            }
            catch (OperationCanceledException)
            {
                // Waits until the end of the frame before writing final amounts, then checks
                // ownership again because a new run may have started during the wait.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                if (!ReferenceEquals(_currencyRewardAnimationCts, animationCts) || !_isCurrencyRewardSkipRequested)
                {
                    return;
                }

                CompleteCurrencyRewardDisplay();
                CompleteCurrencyRewardAnimation(animationCts);
            }
            catch (Exception exception)
            {
                AbortCurrencyRewardAnimation(animationCts);
                Debug.LogException(exception);
            }
            finally
            {
                // This is a no-op after completion, because completion already cleared the field.
                // Disposing here ends the source's lifetime with this run.
                AbortCurrencyRewardAnimation(animationCts);
                animationCts.Dispose();
            }
        }

        /// <summary>
        /// Animates each active income cell in currency ID order. Its total cell fades in, counts
        /// to the base amount, then to base times the difficulty multiplier, then to base times
        /// difficulty times progress (at least 0), then to reward.Amount. Example: base 100,
        /// difficulty 1.5, progress 0.8, Amount 180 counts 100, 150, 120, 180.
        /// </summary>
        private async UniTask AnimateCurrencyRewardsAsync(CancellationToken token)
        {
            var incomeAnimationCells = _incomeBaseCells
                .Where(cell => cell != null && cell.IsActive)
                .OrderBy(cell => cell.CurrencyID)
                .ToArray();
            // With no active cells the method returns at once, and the caller completes straight
            // after the delay.
            if (incomeAnimationCells.Length == 0) return;

            // Example: a budget of 1 s with 2 cells gives 1 / 8 = 0.125 s per step. A step never
            // drops below 0.01 s.
            var stepDuration = Mathf.Max(0.01f, _currencyRewardCountUpDuration / Mathf.Max(1, incomeAnimationCells.Length * 4));
            var currentTotals = new int[9];
            foreach (var baseCell in incomeAnimationCells)
            {
                token.ThrowIfCancellationRequested();

                if (baseCell == null || !baseCell.IsValid) continue;
                var currencyID = baseCell.CurrencyID;
                var totalCell = CurrencyRecord.IsValidCurrencyID(currencyID) ? _totalRewardCells[currencyID] : null;
                if (totalCell == null || !totalCell.IsValid) continue;

                await totalCell.FadeToAsync(1f, stepDuration, token);

                // currentTotals matters only when two cells share a currency ID: the second starts
                // from the first cell's final Amount.
                var calculated = currentTotals[currencyID] + baseCell.BaseAmount;
                await totalCell.CountToAsync(calculated, stepDuration, token);

                var reward = GetCurrencyReward(currencyID);
                calculated = Mathf.RoundToInt(calculated * reward.DifficultyMultiplier);
                await ApplyModAsync(totalCell, calculated, stepDuration, token);

                calculated = Mathf.Max(0, Mathf.RoundToInt(baseCell.BaseAmount * reward.DifficultyMultiplier * reward.ProgressMultiplier));
                await ApplyModAsync(totalCell, calculated, stepDuration, token);

                calculated = reward.Amount;
                await ApplyModAsync(totalCell, calculated, stepDuration, token);
                currentTotals[currencyID] = calculated;
            }
        }

        /// <summary>
        /// Skip path: each shown total cell jumps to full alpha and its final Amount, with no
        /// tweens.
        /// </summary>
        private void CompleteCurrencyRewardDisplay()
        {
            var totals = CalculateCurrencyRewardTotals();
            var incomeAnimationCells = _incomeBaseCells
                .Where(cell => cell != null && cell.IsActive)
                .ToArray();
            foreach (var baseCell in incomeAnimationCells)
            {
                if (baseCell == null || !baseCell.IsValid) continue;
                var currencyID = baseCell.CurrencyID;
                var totalCell = CurrencyRecord.IsValidCurrencyID(currencyID) ? _totalRewardCells[currencyID] : null;
                if (totalCell == null || !totalCell.IsValid) continue;

                totalCell.SetAlpha(1f);
                totalCell.SetAmount(totals[currencyID]);
            }
        }

        /// <summary>
        /// Invalid IDs are skipped. If two rewards share an ID, the later one wins.
        /// </summary>
        private int[] CalculateCurrencyRewardTotals()
        {
            var totals = new int[9];
            foreach (var reward in _currencyRewards)
            {
                var currencyID = reward.CurrencyID;
                if (!CurrencyRecord.IsValidCurrencyID(currencyID)) continue;

                totals[currencyID] = reward.Amount;
            }

            return totals;
        }

        /// <summary>
        /// When no reward has the ID, a fixed zero-amount reward for that ID's patron is returned
        /// instead of failing.
        /// </summary>
        private CurrencyReward GetCurrencyReward(int currencyID)
        {
            foreach (var reward in _currencyRewards)
            {
                if (reward.CurrencyID == currencyID)
                {
                    return reward;
                }
            }

            return CurrencyReward.FixedAmount(CurrencyRecord.ToPatron(currencyID), currencyID, 0);
        }

        /// <summary>
        /// Amounts of zero or less and invalid IDs are skipped. All additions go through one
        /// BatchProgressChanges call.
        /// </summary>
        private void GrantCurrencyRewardsOnce()
        {
            if (_hasGrantedCurrencyReward) return;

            _hasGrantedCurrencyReward = true;
            ZalraliaSaveDataAccessor.BatchProgressChanges(() =>
            {
                foreach (var reward in _currencyRewards)
                {
                    if (reward.Amount <= 0 || !CurrencyRecord.IsValidCurrencyID(reward.CurrencyID)) continue;

                    ZalraliaSaveDataAccessor.AddCurrency(reward.CurrencyID, reward.Amount);
                }
            });
        }

        /// <summary>
        /// Acts only for the run that owns the current source and only while it is playing. The
        /// callback is taken and cleared before it is invoked, so it runs once even if it starts
        /// another run.
        /// </summary>
        private void CompleteCurrencyRewardAnimation(CancellationTokenSource animationCts)
        {
            if (!ReferenceEquals(_currencyRewardAnimationCts, animationCts) || !_isCurrencyRewardAnimationPlaying)
            {
                return;
            }

            _currencyRewardAnimationCts = null;
            _isCurrencyRewardAnimationPlaying = false;
            _isCurrencyRewardSkipRequested = false;
            SetSkipAnimationInteractable(false);
            var completed = _onCurrencyRewardAnimationCompleted;
            _onCurrencyRewardAnimationCompleted = null;
            completed?.Invoke();
        }

        private async UniTask ApplyModAsync(
            ResultCurrencyCell totalCell,
            int targetAmount,
            float duration,
            CancellationToken token)
        {
            await totalCell.CountToAsync(targetAmount, duration, token);
        }

        /// <summary>
        /// Serialized roots take priority. Otherwise roots are found by name under this transform,
        /// and the total-reward root also tries _rewardsRoot first. Income cells and mod roots are
        /// collected by name prefix, depth first. Reward cells are sorted by their trailing _N
        /// index and the first eight become currency IDs 1 to 8. Example: CellReward_3,
        /// CellReward_1, CellReward_2 map IDs 1, 2, 3 to _1, _2, _3.
        /// </summary>
        private void ResolveCurrencyRewardViews()
        {
            _incomeBaseRoot = _incomeBaseRoot ? _incomeBaseRoot : FindChildRecursive("LayoutIncomes");
            _incomeModRoot = _incomeModRoot ? _incomeModRoot : FindChildRecursive("LayoutMods");
            _totalRewardRoot = _totalRewardRoot ? _totalRewardRoot : _rewardsRoot ? _rewardsRoot.transform : FindChildRecursive("RewardLayout");

            _incomeBaseCells.Clear();
            if (_incomeBaseRoot)
            {
                foreach (var cell in FindChildrenRecursive(_incomeBaseRoot, "IncomeBaseCell"))
                {
                    _incomeBaseCells.Add(new ResultIncomeBaseCell(cell));
                }
            }

            _modCells.Clear();
            var modRoots = _incomeModRoot
                ? FindChildrenRecursive(_incomeModRoot, "Mod").ToArray()
                : Array.Empty<Transform>();
            _difficultyModCellView = CreateModCell(_difficultyModCell, FindModRoot(modRoots, "ModDifficulty", 0));
            _progressModCellView = CreateModCell(_progressModCell, FindModRoot(modRoots, "ModProgress", 1));
            _mostPactPatronModCellView = CreateModCell(_mostPactPatronModCell, FindModRoot(modRoots, "ModMostPactPatron", 2));
            _modCells.Add(_difficultyModCellView);
            _modCells.Add(_progressModCellView);
            _modCells.Add(_mostPactPatronModCellView);

            Array.Clear(_totalRewardCells, 0, _totalRewardCells.Length);
            if (!_totalRewardRoot) return;

            var rewardCells = new List<ResultCurrencyCell>();
            foreach (var cell in FindChildrenRecursive(_totalRewardRoot, "CellReward"))
            {
                rewardCells.Add(new ResultCurrencyCell(cell));
            }

            // Names without a numeric suffix all sort as 0, and List.Sort does not keep their
            // relative order.
            rewardCells.Sort((a, b) => a.SortIndex.CompareTo(b.SortIndex));
            for (var i = 0; i < rewardCells.Count && i < 8; i++)
            {
                var currencyID = i + 1;
                _totalRewardCells[currencyID] = rewardCells[i];
            }
        }

        private Transform FindChildRecursive(string childName)
        {
            return FindChildRecursive(transform, childName);
        }

        /// <summary>
        /// Depth-first pre-order search that returns the first child whose name matches exactly, or
        /// null.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (!root) return null;

            foreach (Transform child in root)
            {
                if (child.name == childName)
                {
                    return child;
                }

                var found = FindChildRecursive(child, childName);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy pre-order walk. A matching child is yielded and its subtree is still searched, so
        /// nested matches are yielded too.
        /// </summary>
        private static IEnumerable<Transform> FindChildrenRecursive(Transform root, string namePrefix)
        {
            if (!root) yield break;

            foreach (Transform child in root)
            {
                if (child.name.StartsWith(namePrefix, StringComparison.Ordinal))
                {
                    yield return child;
                }

                foreach (var nested in FindChildrenRecursive(child, namePrefix))
                {
                    yield return nested;
                }
            }
        }

        private void SetModCell(int index, string valueText, float multiplier)
        {
            SetModCell(index, valueText, multiplier, Patron.Undefined, 0);
        }

        /// <summary>
        /// Indices outside _modCells are ignored.
        /// </summary>
        private void SetModCell(int index, string valueText, float multiplier, Patron patron, int currencyID)
        {
            if (index < 0 || index >= _modCells.Count) return;

            _modCells[index]?.Set(valueText, multiplier, patron, currencyID);
        }

        /// <summary>
        /// An exact name match wins. Otherwise the row at fallbackIndex in the prefix-matched list
        /// is used, and null is returned when that index is out of range.
        /// </summary>
        private static Transform FindModRoot(Transform[] modRoots, string exactName, int fallbackIndex)
        {
            if (modRoots == null || modRoots.Length == 0) return null;

            foreach (var modRoot in modRoots)
            {
                if (modRoot && modRoot.name == exactName)
                {
                    return modRoot;
                }
            }

            return fallbackIndex >= 0 && fallbackIndex < modRoots.Length
                ? modRoots[fallbackIndex]
                : null;
        }

        private static ResultModCell CreateModCell(ResultModCellReferences references, Transform fallbackRoot)
        {
            // Without serialized references, the row is built from the fallback root alone.
            return references?.Create(fallbackRoot) ?? new ResultModCell(fallbackRoot);
        }

        [Serializable]
        private sealed class ResultModCellReferences
        {
            [SerializeField] private Transform _root;
            [SerializeField] private TextMeshProUGUI _valueText;
            [SerializeField] private TextMeshProUGUI _multiplierText;
            [SerializeField] private UnityEngine.UI.Image _patronImage;
            [SerializeField] private UnityEngine.UI.Image _currencyImage;

            public ResultModCell Create(Transform fallbackRoot)
            {
                // A serialized root overrides the fallback. Null text and image fields let
                // ResultModCell search by child name.
                return new ResultModCell(
                    _root ? _root : fallbackRoot,
                    _valueText,
                    _multiplierText,
                    _patronImage,
                    _currencyImage);
            }
        }

        /// <summary>
        /// Leaves the text unchanged when the text or the GameStateManager is missing.
        /// </summary>
        private static void UpdateRemainingTimeFeedback(TextMeshProUGUI text)
        {
            if (!text) return;

            var stateManager = GameStateManager.Instance;
            if (!stateManager) return;

            var remainingTime = stateManager.GetRemainingTime();
            text.text = StringFormatter.NumberFormatter.FormatTime(remainingTime);
        }

        /// <summary>
        /// Example: 45 of 60 gives "45/60 (75%)", and 2 of 3 rounds to 67%. A target of 0 or less
        /// shows 0%.
        /// </summary>
        private static string FormatProgressText()
        {
            var stateManager = GameStateManager.Instance;
            if (!stateManager)
            {
                return "0/0 (0%)";
            }

            var currentProgress = stateManager.GetCurrentProgress();
            var targetProgress = stateManager.GetTargetProgress();
            var percent = targetProgress <= 0 ? 0 : Mathf.RoundToInt(currentProgress / (float)targetProgress * 100f);
            return $"{currentProgress}/{targetProgress} ({percent}%)";
        }

        /// <summary>
        /// Returns Undefined when there is no tracker or the top patron has no uses.
        /// </summary>
        private static Patron GetMostPactPatron()
        {
            var tracker = GameStateManager.Instance?.GetPactPatronUsageTracker();
            if (tracker == null || tracker.MostUsedCount <= 0)
            {
                return Patron.Undefined;
            }
            return tracker.MostUsedPatron;
        }

        /// <summary>
        /// Used only for the third mod row's text.
        /// </summary>
        private static float GetMostPactPatronMultiplier(Patron patron)
        {
            return patron == Patron.Undefined ? 1f : 1.5f;
        }

        private static string FormatMostPactPatronText(Patron patron)
        {
            return patron == Patron.Undefined
                ? string.Empty
                : LocalizedTextGetter.GetPatronName(patron);
        }

        /// <summary>
        /// Clears ownership before cancelling, so the task's catch block sees it no longer owns the
        /// source and returns without completing. The callback is dropped.
        /// </summary>
        private void CancelCurrencyRewardAnimation()
        {
            if (_currencyRewardAnimationCts == null) return;

            var cts = _currencyRewardAnimationCts;
            _currencyRewardAnimationCts = null;
            _isCurrencyRewardAnimationPlaying = false;
            _isCurrencyRewardSkipRequested = false;
            _onCurrencyRewardAnimationCompleted = null;
            SetSkipAnimationInteractable(false);

            CancelCurrencyRewardAnimationToken(cts);
        }

        /// <summary>
        /// Resets state only for the run that still owns the field. It does not cancel the token.
        /// </summary>
        private void AbortCurrencyRewardAnimation(CancellationTokenSource animationCts)
        {
            if (!ReferenceEquals(_currencyRewardAnimationCts, animationCts))
            {
                return;
            }

            _currencyRewardAnimationCts = null;
            _isCurrencyRewardAnimationPlaying = false;
            _isCurrencyRewardSkipRequested = false;
            _onCurrencyRewardAnimationCompleted = null;
            SetSkipAnimationInteractable(false);
        }

        /// <summary>
        /// Exceptions thrown by registered cancellation callbacks are logged instead of reaching
        /// the caller.
        /// </summary>
        private void CancelCurrencyRewardAnimationToken(CancellationTokenSource cts)
        {
            if (cts == null || cts.IsCancellationRequested) return;

            try
            {
                cts.Cancel();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Runs once. It caches the button's CanvasGroup and all graphics, including inactive ones,
        /// registers the skip listener, and starts the button disabled.
        /// </summary>
        private void InitializeSkipAnimationButton()
        {
            if (!_buttonSkipAnimation) return;
            if (_hasInitializedSkipAnimationButton) return;

            _hasInitializedSkipAnimationButton = true;
            _skipAnimationCanvasGroup = _buttonSkipAnimation.GetComponent<CanvasGroup>();
            _skipAnimationGraphics = _buttonSkipAnimation.GetComponentsInChildren<Graphic>(true);
            _buttonSkipAnimation.onClick.AddListener(SkipCurrencyRewardAnimation);
            SetSkipAnimationInteractable(false);
        }

        /// <summary>
        /// Disables the button, its CanvasGroup and every graphic's raycast target, so a disabled
        /// button receives no clicks.
        /// </summary>
        private void SetSkipAnimationInteractable(bool isInteractable)
        {
            if (!_buttonSkipAnimation) return;

            _buttonSkipAnimation.interactable = isInteractable;
            if (_skipAnimationCanvasGroup)
            {
                _skipAnimationCanvasGroup.interactable = isInteractable;
                _skipAnimationCanvasGroup.blocksRaycasts = isInteractable;
            }

            if (_skipAnimationGraphics == null) return;

            foreach (var graphic in _skipAnimationGraphics)
            {
                if (graphic)
                {
                    graphic.raycastTarget = isInteractable;
                }
            }
        }

        /// <summary>
        /// Skipping works only while a count-up is playing, and only once per run. The flag is set
        /// before cancelling, so the task's catch block finishes the display and invokes the
        /// callback.
        /// </summary>
        private void SkipCurrencyRewardAnimation()
        {
            if (!_isCurrencyRewardAnimationPlaying)
            {
                return;
            }

            if (_isCurrencyRewardSkipRequested)
            {
                return;
            }

            _isCurrencyRewardSkipRequested = true;
            SetSkipAnimationInteractable(false);
            CancelCurrencyRewardAnimationToken(_currencyRewardAnimationCts);
        }

        private void OnDestroy()
        {
            // The pending callback is dropped, not invoked.
            CancelCurrencyRewardAnimation();
        }

        /// <summary>
        /// Wraps one cell root and collects all its texts, including inactive ones, and a
        /// CanvasGroup from the root or its first descendant that has one.
        /// </summary>
        private abstract class ResultCellView
        {
            protected readonly Transform Root;
            protected readonly TextMeshProUGUI[] Texts;
            protected readonly CanvasGroup CanvasGroup;

            protected ResultCellView(Transform root)
            {
                Root = root;
                Texts = root ? root.GetComponentsInChildren<TextMeshProUGUI>(true) : Array.Empty<TextMeshProUGUI>();
                CanvasGroup = root
                    ? root.GetComponent<CanvasGroup>() ?? root.GetComponentInChildren<CanvasGroup>(true)
                    : null;
            }

            /// <summary>
            /// Uses Unity's boolean check, so it is false for an unassigned or destroyed root.
            /// </summary>
            public bool IsValid => Root;

            /// <summary>
            /// Cellの表示・非表示
            /// </summary>
            public void SetActive(bool isActive)
            {
                if (Root)
                {
                    Root.gameObject.SetActive(isActive);
                }
            }

            /// <summary>
            /// Returns at once without a CanvasGroup. SetUpdate(true) makes the fade ignore Unity's
            /// time scale.
            /// </summary>
            public async UniTask FadeToAsync(float alpha, float duration, CancellationToken token)
            {
                if (!CanvasGroup) return;
                await ZalraliaTweenRunner.RunAsync(
                    CanvasGroup,
                    token,
                    () => CanvasGroup.DOFade(alpha, duration).SetUpdate(true));
            }

            protected static Transform Find(Transform root, string childName)
            {
                return FindChildRecursive(root, childName);
            }
        }

        /// <summary>
        /// Income row with patron face, currency icon and amount. IsActive is tracked here because
        /// the animation picks cells by it.
        /// </summary>
        private sealed class ResultIncomeBaseCell : ResultCellView
        {
            private readonly UnityEngine.UI.Image _patronImage;
            private readonly UnityEngine.UI.Image _currencyImage;
            private readonly TextMeshProUGUI _amountText;

            public int CurrencyID { get; private set; }
            public int BaseAmount { get; private set; }
            public bool IsActive { get; private set; }

            public ResultIncomeBaseCell(Transform root) : base(root)
            {
                _patronImage = Find(root, "PatronImage")?.GetComponent<UnityEngine.UI.Image>();
                _currencyImage = Find(root, "Icon")?.GetComponent<UnityEngine.UI.Image>();
                // When no CountText child exists, the amount goes to the first text under the
                // root.
                _amountText = Find(root, "CountText")?.GetComponent<TextMeshProUGUI>() ?? Texts.FirstOrDefault();
            }

            public void Set(Patron patron, int currencyID, int amount)
            {
                IsActive = true;
                CurrencyID = currencyID;
                BaseAmount = amount;
                if (_patronImage)
                {
                    _patronImage.sprite = Patrons.GetFaceIcon(patron);
                }

                if (_currencyImage)
                {
                    _currencyImage.sprite = GetCurrencySprite(currencyID);
                }

                if (_amountText)
                {
                    _amountText.text = StringFormatter.NumberFormatter.Format(amount);
                }
            }

            /// <summary>
            /// Hides the base method with new. A call through a ResultCellView reference would skip
            /// the IsActive update.
            /// </summary>
            public new void SetActive(bool isActive)
            {
                IsActive = isActive;
                base.SetActive(isActive);
            }
        }

        private sealed class ResultCurrencyCell : ResultCellView
        {
            private readonly UnityEngine.UI.Image _currencyImage;
            private readonly TextMeshProUGUI _amountText;
            private readonly PlayerInventoryCellComponents _playerInventoryCellComponents;
            private int _amount;
            private bool _hasPlayedCountUpSe;

            public int SortIndex { get; }

            private const float ItemAddAnimationInterval = 0.2f;
            /// <summary>
            /// The negative start lets the first count-up pass the interval check.
            /// </summary>
            private float _lastItemAddAnimationTime = -999f;

            public ResultCurrencyCell(Transform root) : base(root)
            {
                // A missing root or an unparsable name gives SortIndex 0.
                SortIndex = ParseTrailingIndex(root ? root.name : string.Empty);
                _currencyImage = Find(root, "Icon")?.GetComponent<UnityEngine.UI.Image>();
                _amountText = root ? root.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault() : null;
                _playerInventoryCellComponents = root
                    ? root.GetComponent<PlayerInventoryCellComponents>() ?? root.GetComponentInChildren<PlayerInventoryCellComponents>(true)
                    : null;
            }

            /// <summary>
            /// Resetting the flag lets the money sound play once again for this cell in the next
            /// count-up.
            /// </summary>
            public void SetCurrency(int currencyID)
            {
                _hasPlayedCountUpSe = false;
                if (_currencyImage)
                {
                    _currencyImage.sprite = GetCurrencySprite(currencyID);
                }
            }

            public void SetAmount(int amount)
            {
                _amount = amount;
                if (_amountText)
                {
                    _amountText.text = StringFormatter.NumberFormatter.Format(amount);
                }
            }

            /// <summary>
            /// Without a text, only the stored amount changes. Otherwise the tween starts from the
            /// current _amount and writes through SetAmount, so each step continues from where the
            /// previous one stopped.
            /// </summary>
            public async UniTask CountToAsync(int amount, float duration, CancellationToken token)
            {
                if (!_amountText)
                {
                    _amount = amount;
                    return;
                }

                PlayItemAddAnimationIfReady();
                await ZalraliaTweenRunner.RunAsync(
                    _amountText,
                    token,
                    () => DOTween.To(() => _amount, SetAmount, amount, duration)
                        .SetEase(Ease.OutCubic)
                        .SetUpdate(true));
            }

            public void SetAlpha(float alpha)
            {
                if (CanvasGroup)
                {
                    CanvasGroup.alpha = alpha;
                }
            }

            /// <summary>
            /// Limited to one play every 0.2 s of unscaled time. The sound inside plays at most
            /// once per SetCurrency.
            /// </summary>
            private void PlayItemAddAnimationIfReady()
            {
                if (!_playerInventoryCellComponents) return;
                if (Time.unscaledTime - _lastItemAddAnimationTime < ItemAddAnimationInterval) return;

                _lastItemAddAnimationTime = Time.unscaledTime;
                PlayCountUpSeOnce();
                _playerInventoryCellComponents.PlayItemAddAnimation();
            }

            private void PlayCountUpSeOnce()
            {
                if (_hasPlayedCountUpSe) return;

                _hasPlayedCountUpSe = true;
                UISoundPlayer.Instance?.PlayMoneySE();
            }
        }

        /// <summary>
        /// Each part is found in order: the explicit reference, then a named child, then a
        /// fallback. The multiplier fallback is another text whose authored content contains "x".
        /// </summary>
        private sealed class ResultModCell : ResultCellView
        {
            private readonly TextMeshProUGUI _valueText;
            private readonly TextMeshProUGUI _multiplierText;
            private readonly UnityEngine.UI.Image _patronImage;
            private readonly UnityEngine.UI.Image _currencyImage;

            public ResultModCell(
                Transform root,
                TextMeshProUGUI valueText = null,
                TextMeshProUGUI multiplierText = null,
                UnityEngine.UI.Image patronImage = null,
                UnityEngine.UI.Image currencyImage = null) : base(root)
            {
                _valueText = valueText ?? Find(root, "TMPPlayedDifficultyHeader_1")?.GetComponent<TextMeshProUGUI>() ??
                             Texts.FirstOrDefault();
                _multiplierText = multiplierText ?? Find(root, "TMPPlayedDifficulty")?.GetComponent<TextMeshProUGUI>();
                if (_multiplierText is null)
                {
                    _multiplierText = Texts.FirstOrDefault(text => text &&
                                                                   text != _valueText &&
                                                                   text.text.Contains("x"));
                }

                _patronImage = patronImage ?? Find(root, "ImagePatron")?.GetComponent<UnityEngine.UI.Image>();
                _currencyImage = currencyImage ?? Find(root, "ImageCurrency")?.GetComponent<UnityEngine.UI.Image>();
            }

            /// <summary>
            /// Patron and currency sprites change only for a defined patron and a valid ID.
            /// Otherwise the previous sprites stay.
            /// </summary>
            public void Set(string valueText, float multiplier, Patron patron, int currencyID)
            {
                if (_valueText)
                {
                    _valueText.text = valueText ?? string.Empty;
                }

                if (_multiplierText)
                {
                    _multiplierText.text = FormatMultiplier(multiplier);
                }

                if (patron != Patron.Undefined && _patronImage)
                {
                    _patronImage.sprite = Patrons.GetFaceIcon(patron);
                }

                if (CurrencyRecord.IsValidCurrencyID(currencyID) && _currencyImage)
                {
                    _currencyImage.sprite = GetCurrencySprite(currencyID);
                }
            }

            /// <summary>
            /// Yields the transforms of the patron and currency images that exist.
            /// </summary>
            public IEnumerable<Transform> GetToneExcludedRoots()
            {
                if (_patronImage)
                {
                    yield return _patronImage.transform;
                }

                if (_currencyImage)
                {
                    yield return _currencyImage.transform;
                }
            }
        }

        /// <summary>
        /// Examples: "CellReward_12" gives 12, while "CellReward" and "Cell_a" give 0.
        /// </summary>
        private static int ParseTrailingIndex(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;

            var lastUnderscore = name.LastIndexOf('_');
            if (lastUnderscore < 0) return 0;

            return int.TryParse(name[(lastUnderscore + 1)..], out var index) ? index : 0;
        }

        private static string FormatMultiplier(float multiplier)
        {
            // Example: 1.5 becomes "x 1.50", using the current culture's decimal separator.
            return $"x {multiplier:0.00}";
        }

        private static Sprite GetCurrencySprite(int currencyID)
        {
            return CurrencyRecord.GetSprite(currencyID);
        }

        public void SetWinLoseText(bool isWin)
        {
            var message = isWin
                ? LocalizedTextGetter.GetMessageData("ResultHeaderWin")
                : LocalizedTextGetter.GetMessageData("ResultHeaderLose");
            _winLoseText.text = message;
        }

        /// <summary>
        /// Registers this component as the pause source, whatever source is passed in. It does
        /// nothing without a GameStateManager.
        /// </summary>
        public void Pause(IPauseSource source)
        {
            GameStateManager.Instance?.Pause(this);
        }

        public void ExitPause(IPauseSource source)
        {
            // Lifts the pause registered under this component.
            GameStateManager.Instance?.ExitPause(this);
        }
    }
}
