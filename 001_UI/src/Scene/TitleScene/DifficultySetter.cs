/*
 * Drives the title-screen difficulty picker for one game mode. Left and right buttons step through
 * the Difficulty enum in numeric order, within a window whose bounds come from the mode and from
 * the unlock managers. Each change clamps the choice, publishes it to the shared
 * current-difficulty state, and refreshes the name, description, first norma, progress count,
 * reward multiplier, colour tone, cleared icon and button states. CommitSelection writes the
 * choice to save data for the mode. A hover trigger on the right button shows the perk that would
 * unlock the next difficulty, and a save-data change event reruns the availability refresh.
 */
using GameRule.SpecialMission;
using GameState;
using R3;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Unlocks;
using Unlocks.Perks;
using UI;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.SaveData;

namespace Scene.TitleScene
{
    public class DifficultySetter : MonoBehaviour
    {
        [SerializeField] private Button _rightButton;
        [SerializeField] private Button _leftButton;
        [SerializeField] private UnlockPerkHoverTrigger _rightUnlockPerkHoverTrigger;
        [SerializeField] private TMPro.TextMeshProUGUI _difficultyText;
        [SerializeField] private TMPro.TextMeshProUGUI _descriptionText;
        [SerializeField] private TMPro.TextMeshProUGUI _tmpSeparatedNTimes;
        [SerializeField] private TMPro.TextMeshProUGUI _tmpFirstNorma;
        [SerializeField] private TMPro.TextMeshProUGUI _tmpRewardMultiplier;
        [SerializeField] private Image _imageCleared;

        /// <summary>
        /// Every Image and text under this object except those inside the unlock hover content,
        /// collected once in Initialize so the tone applicator can recolour them per difficulty.
        /// </summary>
        private Image[] _imageToSetRedInHell;
        private TMPro.TextMeshProUGUI[] _tmpToSetRedInHell;
        private DifficultyToneApplicator _difficultyToneApplicator;
        private string _difficultyName;
        /// <summary>
        /// All Difficulty values sorted by numeric value; the selectable bounds and button stepping
        /// are indexes into this array. It is null until Initialize runs, and several methods treat
        /// that as not ready.
        /// </summary>
        private GameState.Difficulty[] _difficultyValues;
        private int _minValue;
        private int _maxValue;
        private GameMode _gameMode;
        private GameRule.SpecialMission.MissionType _specialMissionType = GameRule.SpecialMission.MissionType.Undefined;
        private bool _isInitialized;
        private bool _isHoverAvailable;

        public Difficulty ToSetDifficulty { get; private set; }

        public void Initialize(GameMode gameMode, GameRule.SpecialMission.MissionType specialMissionType = GameRule.SpecialMission.MissionType.Undefined)
        {
            // Runs once; later calls are ignored, so the first mode and mission stay in effect,
            // although the mission can still change through SetSpecialMission.
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            _gameMode = gameMode;
            _specialMissionType = specialMissionType;
            if (_rightUnlockPerkHoverTrigger)
            {
                _rightUnlockPerkHoverTrigger.ConfigurePointerReceiver(_rightButton.targetGraphic);
                _rightUnlockPerkHoverTrigger.Configure(GetUnlockPerkHoverContent);
            }

            // Rechecks the buttons, cleared icon and hover whenever the save data's condition
            // source changes; AddTo(this) ends the subscription when this component is destroyed.
            Observable.FromEvent(
                    listener => ZalraliaSaveDataAccessor.AdvConditionSourceChanged += listener,
                    listener => ZalraliaSaveDataAccessor.AdvConditionSourceChanged -= listener)
                .Subscribe(_ =>
                {
                    RefreshSelectionAvailability();
                })
                .AddTo(this);
            ResolveClearedImage();
            _imageToSetRedInHell = GetComponentsInChildren<Image>()
                .Where(image => !IsUnlockHoverContent(image.transform))
                .ToArray();
            _tmpToSetRedInHell = GetComponentsInChildren<TMPro.TextMeshProUGUI>()
                .Where(text => !IsUnlockHoverContent(text.transform))
                .ToArray();
            _difficultyToneApplicator = new DifficultyToneApplicator(
                _imageToSetRedInHell,
                _tmpToSetRedInHell,
                1f);

            // Sorting by numeric value makes index order match difficulty order whatever order the
            // enum declares its members in.
            _difficultyValues = Enum.GetValues(typeof(Difficulty))
                .Cast<Difficulty>()
                .OrderBy(d => (int)d)
                .ToArray();

            _rightButton.onClick.AddListener(() => HandleDifficulty(true));
            _leftButton.onClick.AddListener(() => HandleDifficulty(false));

            // The saved value may lie outside the current unlock window, so it is clamped before
            // it is shown.
            ToSetDifficulty = GetSavedDifficulty();
            ToSetDifficulty = ClampSelectableDifficulty(ToSetDifficulty);
            SetDifficulty(ToSetDifficulty);
        }

        public void SetSpecialMission(GameRule.SpecialMission.MissionType missionType)
        {
            _specialMissionType = missionType;

            // Only SpecialMission mode reloads its saved difficulty, and only after Initialize;
            // otherwise just the stored mission type changes.
            if (_gameMode != GameMode.SpecialMission || _difficultyValues == null)
            {
                return;
            }

            ToSetDifficulty = ClampSelectableDifficulty(ZalraliaSaveDataAccessor.GetDifficultySpecialMission(_specialMissionType));
            SetDifficulty(ToSetDifficulty);
        }

        private void HandleDifficulty(bool isPlus)
        {
            // IndexOf returns -1 for a value not in the array, which becomes 0 on a right press
            // before clamping. Example: with bounds 0 to 4 and current index 4, a right press
            // gives 5, which is clamped back to 4.
            var index = Array.IndexOf(_difficultyValues, ToSetDifficulty) + (isPlus ? 1 : -1);
            index = Mathf.Clamp(index, GetMinSelectableIndex(), GetMaxSelectableIndex());

            ToSetDifficulty = _difficultyValues[index];
            SetDifficulty(ToSetDifficulty);
        }

        private void SetDifficulty(Difficulty toSetDifficulty)
        {
            // Clamped again so that every path, SetSpecialMission included, publishes only
            // selectable values.
            toSetDifficulty = ClampSelectableDifficulty(toSetDifficulty);
            ToSetDifficulty = toSetDifficulty;
            GameState.StaticStateHolders.CurrentDifficulty.Set(toSetDifficulty);
            UpdateDifficultyText();
            UpdateDifficultyColor(toSetDifficulty);
            RefreshSelectionAvailability();
        }

        /// <summary>
        /// The tutorial keeps no saved difficulty; any GameMode value not listed throws.
        /// </summary>
        public void CommitSelection()
        {
            switch (_gameMode)
            {
                case GameMode.NormalGame:
                    ZalraliaSaveDataAccessor.SetDifficultyNormalGame(ToSetDifficulty);
                    break;
                case GameMode.Reckoning:
                    ZalraliaSaveDataAccessor.SetDifficultyReckoning(ToSetDifficulty);
                    break;
                case GameMode.SpecialMission:
                    ZalraliaSaveDataAccessor.SetDifficultySpecialMission(_specialMissionType, ToSetDifficulty);
                    break;
                case GameMode.TutorialGame:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void UpdateDifficultyColor(GameState.Difficulty difficulty)
        {
            _difficultyToneApplicator?.Apply(difficulty);
        }

        public void SetUnlockHoverAvailable(bool available)
        {
            _isHoverAvailable = available;
            RefreshSelectionAvailability();
        }

        private void RefreshSelectionAvailability()
        {
            if (_difficultyValues == null)
            {
                return;
            }

            HandleButtonInteractable();
            UpdateClearedIcon();
            if (_rightUnlockPerkHoverTrigger)
            {
                _rightUnlockPerkHoverTrigger.Refresh();
            }
        }

        private bool IsUnlockHoverContent(Transform target)
        {
            return _rightUnlockPerkHoverTrigger && _rightUnlockPerkHoverTrigger.ContainsContent(target);
        }

        private UnlockPerkHoverContent GetUnlockPerkHoverContent()
        {
            if (!_isHoverAvailable || !isActiveAndEnabled)
            {
                return UnlockPerkHoverContent.None;
            }

            return UnlockPerkHoverContent.ForPerk(GetNextDifficultyUnlockPerk());
        }

        /// <summary>
        /// Returns a perk only when the current difficulty is the highest selectable one and the
        /// next difficulty exists, is included in this build, and has a perk that is neither
        /// update-only nor already unlocked. Passing that difficulty as an extra unlock must also
        /// raise the upper bound to cover it. Example: current index 5 and max 5 give next index 6;
        /// if GetMaxSelectableIndex(next) returns 6 the perk is returned, and if it still returns 5
        /// the result is null.
        /// </summary>
        public PerkProperty GetNextDifficultyUnlockPerk()
        {
            if (_difficultyValues == null || _gameMode == GameMode.TutorialGame
                                          || !BaseSystem.BuildContentPolicy.IsGameModeIncluded(_gameMode))
            {
                return null;
            }

            var currentIndex = Array.IndexOf(_difficultyValues, ToSetDifficulty);
            var nextIndex = currentIndex + 1;
            var maxSelectableIndex = GetMaxSelectableIndex();
            // nextIndex <= max means the next difficulty can already be selected, so there is
            // nothing to unlock.
            if (currentIndex < 0 || nextIndex >= _difficultyValues.Length || nextIndex <= maxSelectableIndex)
            {
                return null;
            }

            var nextDifficulty = _difficultyValues[nextIndex];
            if (!BaseSystem.BuildContentPolicy.IsDifficultyIncluded(nextDifficulty)
                || !DifficultyUnlockPerkResolver.TryGet(nextDifficulty, out var perk) || perk.IsUpdateOnly
                || perk.IsUnlocked)
            {
                return null;
            }

            return nextIndex <= GetMaxSelectableIndex(nextDifficulty) ? perk : null;
        }

        /// <summary>
        /// Disabling clears hover availability so the trigger shows nothing;
        /// SetUnlockHoverAvailable has to be called again after the component is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            _isHoverAvailable = false;
            if (_rightUnlockPerkHoverTrigger)
            {
                _rightUnlockPerkHoverTrigger.Refresh();
            }
        }

        /// <summary>
        /// Left is enabled only above the lower bound and right only below the upper bound, so
        /// neither button can step outside the window.
        /// </summary>
        private void HandleButtonInteractable()
        {
            var index = Array.IndexOf(_difficultyValues, ToSetDifficulty);
            _leftButton.interactable = index > GetMinSelectableIndex();
            _rightButton.interactable = index < GetMaxSelectableIndex();
        }

        /// <summary>
        /// Modes without a saved difficulty, such as the tutorial, start at NewCustomer.
        /// </summary>
        private Difficulty GetSavedDifficulty()
        {
            return _gameMode switch
            {
                GameMode.NormalGame => ZalraliaSaveDataAccessor.GetDifficultyNormalGame(),
                GameMode.Reckoning => ZalraliaSaveDataAccessor.GetDifficultyReckoning(),
                GameMode.SpecialMission => ZalraliaSaveDataAccessor.GetDifficultySpecialMission(_specialMissionType),
                _ => Difficulty.NewCustomer
            };
        }

        /// <summary>
        /// Reckoning starts at Inferno1, so lower difficulties cannot be selected in that mode.
        /// </summary>
        private int GetMinSelectableIndex()
        {
            return _gameMode switch
            {
                GameMode.Reckoning => GetDifficultyIndex(Difficulty.Inferno1),
                GameMode.SpecialMission => Unlocks.SpecialMissionDifficultyUnlockManager.GetMinSelectableIndex(),
                _ => 0
            };
        }

        private int GetMaxSelectableIndex(Difficulty? additionalInfernoUnlock = null)
        {
            var maxUnlockIndex = _gameMode == GameMode.SpecialMission
                ? Unlocks.SpecialMissionDifficultyUnlockManager.GetMaxSelectableIndex(
                    _specialMissionType,
                    additionalInfernoUnlock)
                : Unlocks.DifficultyUnlockManager.GetMaxSelectableIndex(additionalInfernoUnlock);
            var maxIndex = GetDifficultyIndex(Difficulty.Inferno3);

            // The unlock index is raised to at least the minimum and capped at Inferno3's index.
            // Example: with minimum 10, unlock index 4 and cap 12 the result is 10; with unlock
            // index 15 it is 12.
            return Mathf.Min(Mathf.Max(GetMinSelectableIndex(), maxUnlockIndex), maxIndex);
        }

        private Difficulty ClampSelectableDifficulty(Difficulty difficulty)
        {
            var currentIndex = Array.IndexOf(_difficultyValues, difficulty);
            // A value missing from the array falls back to the lower bound.
            if (currentIndex < 0)
            {
                currentIndex = GetMinSelectableIndex();
            }

            var selectableIndex = Mathf.Clamp(currentIndex, GetMinSelectableIndex(), GetMaxSelectableIndex());
            return _difficultyValues[selectableIndex];
        }

        private void UpdateClearedIcon()
        {
            if (!_imageCleared)
            {
                return;
            }

            var isCleared = _gameMode switch
            {
                GameMode.NormalGame => ZalraliaSaveDataAccessor.IsNormalGameDifficultyCleared(ToSetDifficulty),
                GameMode.Reckoning => ZalraliaSaveDataAccessor.IsReckoningDifficultyCleared(ToSetDifficulty),
                GameMode.SpecialMission => ZalraliaSaveDataAccessor.IsSpecialMissionDifficultyCleared(_specialMissionType, ToSetDifficulty),
                _ => false
            };

            _imageCleared.gameObject.SetActive(isCleared);
        }

        private void ResolveClearedImage()
        {
            if (_imageCleared)
            {
                return;
            }

            // Includes inactive children, since the icon may be hidden when this runs, and matches
            // on the exact object name.
            _imageCleared = GetComponentsInChildren<Image>(true)
                .FirstOrDefault(image => image && image.name == "ImageCleared");
        }

        private void UpdateDifficultyText()
        {
            _difficultyName = LocalizedTextGetter.GetDifficultyName(ToSetDifficulty);
            _difficultyText.text = _difficultyName;

            // Arms are tested in order. The N range builds its key from the enum's numeric value
            // padded to two digits, so value 3 gives DifficultyDescN03. All Hell difficulties
            // share one key, and Inferno keys append the trailing digits of the enum name, so
            // Inferno3 gives DifficultyDescInferno3. Values below NewCustomer use the undefined
            // key.
            _descriptionText.text = ToSetDifficulty switch
            {
                >= Difficulty.NewCustomer and < Difficulty.Hell1 => LocalizedTextGetter.GetMessageData(
                    new StringBuilder("DifficultyDescN").AppendFormat("{0:00}", (int)ToSetDifficulty).ToString()),
                >= Difficulty.Hell1 and < Difficulty.Inferno1 => LocalizedTextGetter.GetMessageData("DifficultyDescH01"),
                >= Difficulty.Inferno1 => LocalizedTextGetter.GetMessageData(
                    new StringBuilder("DifficultyDescInferno").Append(GetDifficultyTierNumber(ToSetDifficulty)).ToString()),
                _ => LocalizedTextGetter.GetMessageData("DifficultyDescUndefined")
            };

            var norma = GameState.WinCondition.CalcNormaStart(ToSetDifficulty);
            _tmpFirstNorma.text = norma.ToString();

            var targetNum = GameState.WinCondition.CalcTargetProgress(ToSetDifficulty);
            // Shown with an x prefix, so 3 becomes x3.
            _tmpSeparatedNTimes.text = "x" + targetNum.ToString();

            UpdateRewardMultiplierText(ToSetDifficulty);
        }

        private void UpdateRewardMultiplierText(Difficulty difficulty)
        {
            if (!_tmpRewardMultiplier)
            {
                return;
            }

            _tmpRewardMultiplier.text = FormatRewardMultiplier(GetRewardMultiplier(difficulty));
        }

        public float GetRewardMultiplier(Difficulty difficulty)
        {
            return CurrencyParams.GetDifficultyMultiplier(difficulty);
        }

        private static string FormatRewardMultiplier(float multiplier)
        {
            // Two decimals with an x prefix, so 1.5 becomes x1.50.
            return new StringBuilder("x").Append(multiplier.ToString("0.00")).ToString();
        }

        private int GetDifficultyIndex(Difficulty difficulty)
        {
            return Array.IndexOf(_difficultyValues, difficulty);
        }

        private static string GetDifficultyTierNumber(Difficulty difficulty)
        {
            // Takes the trailing digits of the enum member name, so Inferno3 gives 3; a name with
            // no trailing digits gives an empty string.
            var match = Regex.Match(difficulty.ToString(), @"\d+$");
            return match.Success ? match.Value : string.Empty;
        }
    }
}
