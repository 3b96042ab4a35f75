/*
 * Runs the office screen where the player picks a special mission. The patron hotbar selects a
 * patron. The controller then fills pooled buttons with that patron's unlocked missions and
 * selects the one remembered for that patron, or the first one. Selecting a mission goes through
 * SelectMission and SetMission. SetMission pushes the mission into the initial point data, the
 * game state and the static holders, then redraws the name, rule, initial resources, initial pacts
 * and patron icons. The screen is shown and hidden through its CanvasGroup, so Initialize must run
 * first. The start button opens difficulty selection, whose callback locks input for the rest of
 * the screen's life.
 */
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using GameRule.SpecialMission;
using Scene.Initializer;
using Map.Initializer;
using Items;
using Items.ValueCountSettings;
using Pact;
using Pact.MasterData;
using Pact.PactPoolHelpers;
using UnityEngine;
using Utility.Localization;
using TMPro;
using UI.Interaction;
using UI.Perks;
using UI.SelectableWindow.Cell;
using UnityEngine.UI;
using Utility.StringFormatter;
using Tax;
using Utility.SaveData;

namespace UI.OfficeUI
{
    /// <summary>
    /// 依頼取得中UIの制御クラス
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class SpecialMissionUIController : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        /// <summary>
        /// Supplies the GenerationOwner passed to UIInputFactory.Create for every pooled mission
        /// button, resource cell and patron icon, so it must be assigned before any of those pools
        /// grow.
        /// </summary>
        [SerializeField] private UIInputView _generationView;
        /// <summary>
        /// Only the starting value; InitializePatronHotbar replaces it with the first patron that
        /// has unlocked missions whenever such a patron exists.
        /// </summary>
        private Patron _selectedPatron = Patron.Lucifer;
        /// <summary>
        /// Shown instead of real content when a mission has no initial resources or no resolvable
        /// initial pact.
        /// </summary>
        private const string EmptyDisplayText = "-";
        private const string EntrySeparator = " / ";
        /// <summary>
        /// Message keys chosen in GetInitialPactText by the pool's execute type: TakeAll uses the
        /// first key, TakeN the second.
        /// </summary>
        private const string InitialPactTakeAllKey = "InitialPactTakeAll";
        private const string InitialPactTakeNKey = "InitialPactTakeN";
        /// <summary>
        /// FormatInitialPactMessage substitutes the same joined pact list for both list
        /// placeholders, so a localized template may use either one.
        /// </summary>
        private const string PactListPlaceholder = "<pacts_list_thrash_separated>";
        private const string PactListSlashPlaceholder = "<pacts_list_slash_separated>";
        private const string CountTakePlaceholder = "<count_take>";

        /// <summary>
        /// One display row of an initial resource after RefreshInitialResources merges entries that
        /// share both type and key.
        /// </summary>
        private readonly struct InitialResourceDisplayEntry
        {
            public InitialResourceDisplayEntry(
                SpecialMissionInitialResourceType resourceType,
                string key,
                int count)
            {
                ResourceType = resourceType;
                Key = key;
                Count = count;
            }

            public SpecialMissionInitialResourceType ResourceType { get; }
            public string Key { get; }
            public int Count { get; }
        }

        /// <summary>
        /// Cached in Initialize; Enable and LockInputForGameStart use it without a null check, so
        /// calling them before Initialize throws.
        /// </summary>
        private CanvasGroup _canvasGroup;

        [Header("基本情報")]
        [SerializeField] private Button _buttonCheckLandUI; //所有状況ボタン
        [SerializeField] private Button _buttonClose; //×ボタン
        [SerializeField] private Button _buttonStartMission; //活動開始ボタン
        [SerializeField] private Button _buttonTax; //重税ボタン
        [SerializeField] private TextMeshProUGUI _tmpTaxTitle;
        [SerializeField] private TextMeshProUGUI _tmpTaxDifficultyThreshold;
        [SerializeField] private SpecialMissionCheckLandUIController _checkLandUIController; //所有状況UIのコントローラ-
        [SerializeField] private DifficultySelectionUIManager _difficultySelectionUIManager;

        [Header("ミッション情報")]
        [SerializeField] private TextMeshProUGUI _tmpMissionName; //依頼の名称
        [SerializeField] private TextMeshProUGUI _tmpMissionRule; //依頼のルール表示
        [SerializeField] private TextMeshProUGUI _tmpMissionInit; //依頼の初期アイテム表示
        [SerializeField] private TextMeshProUGUI _tmpMissionInitialPact; //初期契約
        [SerializeField] private TextMeshProUGUI _tmpMissionFlavour; //依頼の選択時説明文（フレーバーテキスト）表示
        [SerializeField] private Image _missionPatronIcon;
        [SerializeField] private FaceIconCatalog _faceIconCatalog;
        [Header("追加UI")]
        [SerializeField] private PerkPatronHotbarController _patronHotbarController;
        [SerializeField] private LayoutGroup _missionButtonLayout;
        [SerializeField] private CellComponents _missionButtonTemplate;
        [SerializeField] private Transform _missionButtonTemplateRoot;
        [SerializeField] private GameObject _bodyUIs;
        [SerializeField] private GameObject _bodyUINothingToDisplay;
        [SerializeField] private UI.OfficeUI.Cell.BiomeIcon _checkLandBiomeIcon;
        [SerializeField] private LayoutGroup _missionPatronLayout;
        [SerializeField] private Transform _missionPatronTemplate;
        [SerializeField] private LayoutGroup _initialResourceLayout;
        [SerializeField] private ItemViewCellComponents _initialResourceCellTemplate;
        [SerializeField] private SpecialMissionRewardHoverPresenter _rewardHoverPresenter;

        /// <summary>
        /// The three lists are pools that only grow; surplus entries are hidden rather than
        /// destroyed, and the same indices are reused on the next refresh.
        /// </summary>
        private readonly List<Transform> _missionButtons = new();
        private readonly List<Transform> _missionPatronItems = new();
        private readonly List<ItemViewCellComponents> _initialResourceCells = new();
        /// <summary>
        /// Holds the mission each button was last given. Entries of hidden buttons keep their old
        /// mission, which is why RefreshMissionButtonSelection also checks activeSelf.
        /// </summary>
        private readonly Dictionary<Transform, MissionType> _missionByButton = new();
        /// <summary>
        /// Remembers the last mission chosen for each patron, so switching patrons and back
        /// restores that patron's selection while it stays unlocked.
        /// </summary>
        private readonly Dictionary<Patron, MissionType> _selectedMissionByPatron = new();

        private OfficeInitializer _officeInitializer;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        private TaxWindowController _taxWindowController;
        private SpecialMissionRewardCatalog _rewardCatalog;
        /// <summary>
        /// Set only by LockInputForGameStart and cleared only by Initialize; while set,
        /// Enable(true), cancel, the start button and the tax button all do nothing.
        /// </summary>
        private bool _isGameStarting;//ボタン[活動開始ボタン]を押した後に]フラグ

        /// <summary>
        /// Invoked at the end of every Enable(true) that gets past the start-lock and unlock
        /// checks.
        /// </summary>
        private System.Action _actionOnPageOpen;

        /// <summary>
        /// OfficeUI開いた時点でアイテム登場演出を行わせるため
        /// </summary>
        public void SetActionOnPageOpen(System.Action action)
        {
            // Replaces any earlier action, so only the most recent caller's action runs on open.
            _actionOnPageOpen = action;
        }

        /// <summary>
        /// Must run once before the screen is used. It caches the CanvasGroup, fills missing
        /// references and wires buttons and events. It ends hidden but active, so the pools and
        /// references stay alive between openings.
        /// </summary>
        public void Initialize(OfficeInitializer officeInitializer, OfficeCancelSubActionRouter cancelSubActionRouter)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _officeInitializer = officeInitializer;
            _cancelSubActionRouter = cancelSubActionRouter;
            _taxWindowController = TaxSceneBootstrap.OfficeWindowController;
            _isGameStarting = false;
            // Done before anything below, because the difficulty manager, hotbar and mission-view
            // references it may fill are used right away.
            ResolveReferences();
            _rewardCatalog = new SpecialMissionRewardCatalog();
            _rewardHoverPresenter?.Initialize();
            // The template itself stays hidden; only clones made by EnsureInitialResourceCellCount
            // are shown.
            if (_initialResourceCellTemplate)
            {
                _initialResourceCellTemplate.gameObject.SetActive(false);
            }

            //難易度選択UIにAssociateと、難易度選択UI開いたときの諸々のイベント受け渡し
            _difficultySelectionUIManager?.Initialize(
                GameMode.SpecialMission,
                _cancelSubActionRouter,
                LockInputForGameStart,
                MissionType.Undefined);

            _checkLandUIController?.Initialize(_cancelSubActionRouter); //初期化

            //以下、ボタンのイベント受け渡し
            if (_buttonCheckLandUI)
            {
                _buttonCheckLandUI.onClick.RemoveAllListeners();
                // The lambda reads _checkLandUIController when clicked, not now, so a reference
                // resolved later is still used.
                _buttonCheckLandUI.onClick.AddListener(() => { _checkLandUIController.Enable(true); });
            }

            if (_buttonClose)
            {
                // RemoveAllListeners before AddListener means a repeated Initialize leaves exactly
                // one handler on each button.
                _buttonClose.onClick.RemoveAllListeners();
                _buttonClose.onClick.AddListener(() => { Enable(false); });
            }

            if (_buttonStartMission)
            {
                _buttonStartMission.onClick.RemoveAllListeners();
                _buttonStartMission.onClick.AddListener(OpenDifficultySelection);
            }

            ConfigureTaxButton();
            // Removing first keeps one subscription even if Initialize runs again; OnDestroy
            // removes it for good.
            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged -= RefreshPatronAvailability;
            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged += RefreshPatronAvailability;
            InitializePatronHotbar();

            // Hides the screen and withdraws it from the cancel router. Activating afterwards
            // keeps the object enabled but invisible and non-interactive.
            Enable(false);
            gameObject.SetActive(true);
        }

        /// <summary>
        /// 依頼取得中UIを開く/閉じる
        /// </summary>
        /// <param name="isEnable">開くかどうか</param>
        public void Enable(bool isEnable)
        {
            //ゲーム開始ボタンを押下直後なら処理しない
            if (_isGameStarting && isEnable)
            {
                // While a game start is in progress, opening is refused but closing still goes
                // through.
                return;
            }

            //依頼一覧にヌルが入ってたら開かない（ゲームの進行停止の対策）
            if (isEnable)
            {
                // Checked before any state changes on open. When no mission is unlocked the method
                // returns and the CanvasGroup keeps its previous values.
                BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
                if (!SpecialMissionMaster.HasAnyUnlockedMission())
                {
                    return;
                }
            }

            // Hiding only through the CanvasGroup keeps the object active. SetMission and
            // RefreshInitialResources read alpha > 0 to decide whether the screen counts as
            // visible for discovery.
            _canvasGroup.interactable = isEnable;
            _canvasGroup.blocksRaycasts = isEnable;
            _canvasGroup.alpha = isEnable ? 1f : 0f;

            // The screen is a cancel target only while open, so the router sends
            // HandleCancelSubAction here only in that state.
            _cancelSubActionRouter?.SetActive(this, isEnable);
            if (!isEnable)
            {
                _rewardHoverPresenter?.HideAll();
            }
            // Alpha is already 1 when RefreshPatronMissionView reaches SetMission, so the mission
            // selected while opening records its encyclopedia discoveries.
            if (isEnable)
            {
                RefreshTaxButton();
                RefreshPatronMissionView();
                _actionOnPageOpen?.Invoke();
            }
        }

        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            // Ignored during game start so a cancel input cannot close the screen under the
            // difficulty selection.
            if (_isGameStarting)
            {
                return;
            }

            Enable(false);
        }

        public bool TryOpen(Patron patron)
        {
            // The policy maps the requested patron onto the patrons that have unlocked missions.
            // Because _selectedPatron is the out argument, it is overwritten even when TryResolve
            // returns false.
            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            IReadOnlyList<Patron> patronsWithMissions =
                SpecialMissionMaster.GetPatronsWithUnlockedMissions();
            if (!SpecialMissionPatronSelectionPolicy.TryResolve(
                    patron,
                    patronsWithMissions,
                    out _selectedPatron))
            {
                return false;
            }

            // Done before Enable(true) so RefreshPatronMissionView builds the list for the
            // resolved patron.
            _patronHotbarController?.Select(_selectedPatron);
            Enable(true);
            return true;
        }

        /// <summary>
        /// ミッションの設定
        /// </summary>
        /// <param name="missionType"></param>
        public void SetMission(MissionType missionType)
        {
            // Throws ArgumentOutOfRangeException for a mission type with no definition, so callers
            // must pass types that come from SpecialMissionMaster.
            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            if (!SpecialMissionMaster.TryGetDefinition(missionType, out var definition))
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(missionType),
                    missionType,
                    "SpecialMission is not defined.");
            }
            // This one InitialPointData instance goes to the land UI, the office initializer and
            // the static holder, so all three see the same start point and biome.
            var pointData = new InitialPointData(missionType);
            //所有状況UI側の初期配置名称を指定↓
            _checkLandUIController.SetInitialPointData(pointData);
            _officeInitializer.OverrideInitialPoint(pointData);
            _checkLandBiomeIcon?.SetBiome(pointData.biomeType);
            using ZalraliaSaveDataAccessor.DiscoveryBatch discoveryBatch =
                EncyclopediaDiscoveryService.BeginBatch();
            // The discovery batch is disposed when SetMission returns, so every discovery call
            // from here on happens while it is open. That includes the calls in
            // RefreshInitialResources reached through SetMissionUI.
            SetMissionUI(missionType);
            RefreshMissionPatronIcons(definition.MissionPatrons);
            // Pushes the choice into shared state. OpenDifficultySelection later reads the mission
            // back from GameStateManager, so the difficulty screen starts with the last mission
            // set here.
            StaticStateHolders.CurrentPatrons.SetMission(missionType);
            GameStateManager.SetMissionType(missionType);
            StaticStateHolders.CurrentInitialPointData.SetSpecialMission(pointData);
            TaxTextFormatter.NotifyDynamicTextChanged();

            _difficultySelectionUIManager?.SetSpecialMission(missionType);
            // Discoveries are recorded only while the screen is visible and active; a call made
            // while the screen is closed updates the state and text but records nothing.
            if (_canvasGroup
                && _canvasGroup.alpha > 0f
                && gameObject.activeInHierarchy)
            {
                if (_checkLandBiomeIcon
                    && _checkLandBiomeIcon.gameObject.activeInHierarchy)
                {
                    EncyclopediaDiscoveryService.Biome(pointData.biomeType);
                }

                if (_tmpMissionInitialPact
                    && _tmpMissionInitialPact.gameObject.activeInHierarchy
                    && !string.IsNullOrWhiteSpace(definition.InitPactPool))
                {
                    // Each pact in the mission's initial pool is recorded, matching the names
                    // listed by GetInitialPactText.
                    foreach (string pactId in PactMaster.GetPactIDs(
                                 definition.InitPactPool))
                    {
                        EncyclopediaDiscoveryService.Pact(pactId);
                    }
                }
            }
        }

        public void SetMissionButton(MissionType missionType)
        {
            // Changes only the name label; no state or other text is touched.
            if (_tmpMissionName)
            {
                _tmpMissionName.text = GetMissionName(missionType);
            }
        }

        /// <summary>
        /// ミッションのUI表示を設定
        /// </summary>
        /// <param name="missionType"></param>
        private void SetMissionUI(MissionType missionType)
        {
            // The enum name is the localization key base, so mission X reads its flavour text from
            // key "X_f" and its name from key "X".
            string missionTypeKey = missionType.ToString();
            string missionRuleText = GetMissionRuleText(missionType); //依頼名に対応する依頼ルールの取得
            string initialPactText = GetInitialPactText(missionType);
            string missionFlavourText = LocalizedTextGetter.GetSpecialMissionData(missionTypeKey + "_f"); //依頼名に対応する依頼の説明（フレーバー）の取得

            //受注画面中での依頼ルール表示を更新
            if (_tmpMissionName)
            {
                _tmpMissionName.text = GetMissionName(missionType);
            }

            if (_tmpMissionRule)
            {
                _tmpMissionRule.text = missionRuleText;
            }

            // Rebuilds the resource cells and the "-" fallback label for this mission.
            RefreshInitialResources(missionType);

            if (_tmpMissionInitialPact)
            {
                _tmpMissionInitialPact.text = initialPactText;
            }

            if (_tmpMissionFlavour)
            {
                _tmpMissionFlavour.text = missionFlavourText;
            }

            // The face icon combines the definition's owner patron with its host face expression.
            // An undefined mission skips it, though SetMission has already thrown by then.
            if (_missionPatronIcon
                && SpecialMissionMaster.TryGetDefinition(missionType, out var definition))
            {
                FaceIconImagePresenter.Set(
                    _missionPatronIcon,
                    _faceIconCatalog,
                    FaceIconName.Create(
                        definition.OwnerPatron,
                        definition.HostFaceExpression));
            }
        }

        private void InitializePatronHotbar()
        {
            // The hotbar shows every menu patron and receives HasUnlockedMission as its predicate.
            // Only patrons with unlocked missions become the initial selection.
            IReadOnlyList<Patron> visiblePatrons =
                SpecialMissionMaster.GetMissionMenuPatrons();
            IReadOnlyList<Patron> patronsWithMissions =
                SpecialMissionMaster.GetPatronsWithUnlockedMissions();
            if (patronsWithMissions.Count > 0)
            {
                _selectedPatron = patronsWithMissions[0];
            }

            // The initial patron is chosen even without a hotbar, so TryOpen and
            // RefreshPatronMissionView still have a valid patron.
            if (!_patronHotbarController)
            {
                return;
            }

            _patronHotbarController.Initialize(
                OnSelectPatron,
                visiblePatrons,
                SpecialMissionMaster.HasUnlockedMission);
            if (patronsWithMissions.Count > 0)
            {
                _patronHotbarController.Select(_selectedPatron);
            }
        }

        private void OnSelectPatron(Patron patron)
        {
            // Clicks on patrons without unlocked missions are dropped, so _selectedPatron changes
            // here only to an unlocked patron.
            if (!SpecialMissionMaster.HasUnlockedMission(patron))
            {
                return;
            }

            _selectedPatron = patron;
            RefreshPatronMissionView();
        }

        private void RefreshPatronAvailability()
        {
            // Runs on the save-data unlock event. With no unlocked patron it closes the screen;
            // when the current patron lost its missions it falls back to the first unlocked patron
            // and moves the hotbar there.
            IReadOnlyList<Patron> patronsWithMissions =
                SpecialMissionMaster.GetPatronsWithUnlockedMissions();
            if (patronsWithMissions.Count == 0)
            {
                _patronHotbarController?.RefreshUI();
                Enable(false);
                return;
            }

            if (!patronsWithMissions.Contains(_selectedPatron))
            {
                _selectedPatron = patronsWithMissions[0];
                _patronHotbarController?.Select(_selectedPatron);
            }

            _patronHotbarController?.RefreshUI();
            RefreshPatronMissionView();
        }

        private void RefreshPatronMissionView()
        {
            // References are resolved again on every refresh, so children that were missing at
            // Initialize are picked up later.
            ResolveSpecialMissionViewReferences();
            MissionType[] missions = SpecialMissionMaster.GetUnlockedMissions(_selectedPatron);
            // The start and land buttons also stay disabled during game start, even when missions
            // exist.
            bool hasMission = missions.Length > 0;

            SetBodyVisibility(hasMission);
            if (_buttonStartMission)
            {
                _buttonStartMission.interactable = hasMission && !_isGameStarting;
            }
            if (_buttonCheckLandUI)
            {
                _buttonCheckLandUI.interactable = hasMission && !_isGameStarting;
            }
            RefreshMissionButtons(missions);

            // With no missions the old mission's text and icons are cleared so nothing stale shows
            // on the "nothing to display" body.
            if (!hasMission)
            {
                ClearSelectedMissionUI();
                return;
            }

            MissionType selectedMission = GetSelectedMissionOrDefault(
                _selectedPatron,
                missions);
            SelectMission(selectedMission);
        }

        private MissionType GetSelectedMissionOrDefault(
            Patron patron,
            MissionType[] missions)
        {
            // Example: the saved mission is B but the unlocked list is now [A, C]; the saved one
            // is dropped and A is returned and stored. First() would throw on an empty array, but
            // the only caller passes a non-empty one.
            if (_selectedMissionByPatron.TryGetValue(patron, out MissionType savedMission)
                && missions.Contains(savedMission))
            {
                return savedMission;
            }

            MissionType fallback = missions.First();
            _selectedMissionByPatron[patron] = fallback;
            return fallback;
        }

        private void SelectMission(MissionType missionType)
        {
            // Stored before SetMission so the choice is remembered even if SetMission throws.
            _selectedMissionByPatron[_selectedPatron] = missionType;
            SetMission(missionType);
            RefreshMissionButtonSelection(missionType);
        }

        private void RefreshMissionButtons(MissionType[] missions)
        {
            // Hover popups are closed first because the buttons they point at may be reassigned or
            // hidden.
            _rewardHoverPresenter?.HideAll();
            SetMissionButtonActive(_missionButtonTemplateRoot, false);
            EnsureMissionButtonCount(missions.Length);

            // Button i shows mission i. Example: 5 pooled buttons and 3 missions show buttons 0–2
            // and hide 3–4, which also clears their selected look. If the template or layout is
            // missing, no buttons are made and missions beyond the pool are not shown.
            for (int i = 0; i < _missionButtons.Count; i++)
            {
                bool isActive = i < missions.Length;
                Transform buttonRoot = _missionButtons[i];
                if (!buttonRoot)
                {
                    continue;
                }

                SetMissionButtonActive(buttonRoot, isActive);
                if (!isActive)
                {
                    continue;
                }

                MissionType mission = missions[i];
                _missionByButton[buttonRoot] = mission;
                SetMissionButtonText(buttonRoot, GetMissionName(mission));
                AssignMissionButtonAction(buttonRoot, mission);
                // Input and the reward marker are set again on each refresh because a reused
                // button may have been changed while it showed another mission.
                ConfigureMissionButtonInput(buttonRoot);
                ConfigureMissionRewardMarker(buttonRoot, mission);
            }
        }

        private void EnsureMissionButtonCount(int count)
        {
            if (!_missionButtonTemplateRoot || !_missionButtonLayout)
            {
                return;
            }

            // New buttons come from the template root under the layout and get input set up at
            // once; they are shown or hidden by the caller's loop.
            while (_missionButtons.Count < count)
            {
                Transform button = UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _missionButtonTemplateRoot,
                    _missionButtonLayout.transform);
                SetMissionButtonActive(button, true);
                ConfigureMissionButtonInput(button);
                _missionButtons.Add(button);
            }
        }

        private void RefreshMissionButtonSelection(MissionType selectedMission)
        {
            foreach (Transform button in _missionButtons)
            {
                if (!button)
                {
                    continue;
                }

                // Only one active button whose recorded mission matches gets the selected look.
                // This tests the root's activeSelf and the mapping, not the button's position.
                bool isSelected = button.gameObject.activeSelf
                    && _missionByButton.TryGetValue(button, out MissionType mission)
                    && mission == selectedMission;
                SetMissionButtonSelected(button, isSelected);
            }
        }

        private void SetBodyVisibility(bool hasMission)
        {
            // Direct children found by these names replace the serialized references on every
            // call, and the two bodies are always set to opposite states.
            Transform bodyUIs = FindDirectChild(transform, "BodyUIs");
            Transform noMissionBody = FindDirectChild(transform, "BodyUINothingToDisplay");
            if (bodyUIs)
            {
                _bodyUIs = bodyUIs.gameObject;
            }
            if (noMissionBody)
            {
                _bodyUINothingToDisplay = noMissionBody.gameObject;
            }

            if (_bodyUIs)
            {
                _bodyUIs.SetActive(hasMission);
            }

            if (_bodyUINothingToDisplay)
            {
                _bodyUINothingToDisplay.SetActive(!hasMission);
            }
        }

        private void ClearSelectedMissionUI()
        {
            if (_tmpMissionName)
            {
                _tmpMissionName.text = string.Empty;
            }

            if (_tmpMissionRule)
            {
                _tmpMissionRule.text = string.Empty;
            }

            // The resources label is shown with empty text, so the area keeps its layout without
            // showing "-".
            HideInitialResourceCells();
            if (_tmpMissionInit)
            {
                _tmpMissionInit.gameObject.SetActive(true);
                _tmpMissionInit.text = string.Empty;
            }

            if (_tmpMissionInitialPact)
            {
                _tmpMissionInitialPact.text = string.Empty;
            }

            if (_tmpMissionFlavour)
            {
                _tmpMissionFlavour.text = string.Empty;
            }

            if (_missionPatronIcon)
            {
                _missionPatronIcon.enabled = false;
            }

            // An empty array hides every pooled patron icon.
            RefreshMissionPatronIcons(System.Array.Empty<Patron>());
        }

        /// <summary>
        /// 依頼名に対応するルールを取得する
        /// </summary>
        /// <param name="missionType">取得する依頼名</param>
        /// <returns>依頼のルール（説明）</returns>
        private static string GetMissionRuleText(MissionType missionType)
        {
            // Looks up key missionType + "_rule" and passes IsPactNameKey to the getter as a key
            // predicate. Then mission-specific placeholders in the template are replaced.
            string template = LocalizedTextGetter.GetSpecialMissionData(
                missionType + "_rule",
                IsPactNameKey); //取得した依頼名に「_rule」を付けて表示を検索する
            return MissionRuleInstanceCreator.ReplaceRulePlaceholders(
                missionType,
                template);
        }

        /// <summary>
        /// Returns false until PactMaster is initialized; after that a key matches if it is a pact
        /// ID or a pact name key.
        /// </summary>
        private static bool IsPactNameKey(string pactKey)
        {
            if (!PactMaster.IsInitialized)
            {
                return false;
            }

            PactMasterRepository repository =
                PactMaster.GetRepository();
            return repository.TryGetProperty(
                       pactKey,
                       out _)
                   || repository.TryGetPropertyByNameKey(
                       pactKey,
                       out _);
        }

        private void RefreshInitialResources(MissionType missionType)
        {
            if (_initialResourceCellTemplate)
            {
                _initialResourceCellTemplate.gameObject.SetActive(false);
            }

            // Merges duplicate (type, key) pairs and keeps first-seen order. Example: [Item a×2,
            // Tag t×1, Item a×3] becomes [Item a×5, Tag t×1], because groups are ordered by their
            // smallest original index and counts are summed.
            InitialResourceDisplayEntry[] entries =
                SpecialMissionMaster.GetInitialResources(missionType)
                    .Select((resource, index) => new
                    {
                        Resource = resource,
                        Index = index
                    })
                    .GroupBy(value => new
                    {
                        value.Resource.ResourceType,
                        value.Resource.Key
                    })
                    .OrderBy(group => group.Min(value => value.Index))
                    .Select(group => new InitialResourceDisplayEntry(
                        group.Key.ResourceType,
                        group.Key.Key,
                        group.Sum(value => value.Resource.Count)))
                    .ToArray();

            EnsureInitialResourceCellCount(entries.Length);
            // Same pool rule as the mission buttons: the first entries.Length cells show entries,
            // the rest are hidden.
            for (int i = 0; i < _initialResourceCells.Count; i++)
            {
                bool isActive = i < entries.Length;
                ItemViewCellComponents cell = _initialResourceCells[i];
                if (!cell)
                {
                    continue;
                }

                cell.gameObject.SetActive(isActive);
                if (!isActive)
                {
                    continue;
                }

                InitialResourceDisplayEntry entry = entries[i];
                cell.SetItem(CreateInitialResourceItemKey(
                    entry.ResourceType,
                    entry.Key));
                cell.SetCount(entry.Count);
                // As in SetMission, a resource is recorded as discovered only while the screen is
                // visible and the cell is active.
                if (_canvasGroup
                    && _canvasGroup.alpha > 0f
                    && cell.gameObject.activeInHierarchy)
                {
                    EncyclopediaDiscoveryService.Value(
                        CreateInitialResourceItemKey(
                            entry.ResourceType,
                            entry.Key),
                        entry.Count);
                }
            }

            // The text label appears only when there are no resources, and then shows "-";
            // otherwise the cells alone carry the list.
            if (_tmpMissionInit)
            {
                _tmpMissionInit.gameObject.SetActive(entries.Length == 0);
                _tmpMissionInit.text = entries.Length == 0
                    ? EmptyDisplayText
                    : string.Empty;
            }
        }

        private void EnsureInitialResourceCellCount(int count)
        {
            if (!_initialResourceCellTemplate || !_initialResourceLayout)
            {
                return;
            }

            // New cells stay hidden until RefreshInitialResources fills and shows them.
            while (_initialResourceCells.Count < count)
            {
                ItemViewCellComponents cell = UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _initialResourceCellTemplate,
                    _initialResourceLayout.transform);
                cell.gameObject.SetActive(false);
                _initialResourceCells.Add(cell);
            }
        }

        private void HideInitialResourceCells()
        {
            if (_initialResourceCellTemplate)
            {
                _initialResourceCellTemplate.gameObject.SetActive(false);
            }

            foreach (ItemViewCellComponents cell in _initialResourceCells)
            {
                if (cell)
                {
                    cell.gameObject.SetActive(false);
                }
            }
        }

        private static IItemKey CreateInitialResourceItemKey(
            SpecialMissionInitialResourceType resourceType,
            string key)
        {
            // Only Item and Tag map to keys; any other resource type throws.
            return resourceType switch
            {
                SpecialMissionInitialResourceType.Item => new ItemID(key),
                SpecialMissionInitialResourceType.Tag => new TagID(key),
                _ => throw new System.ArgumentOutOfRangeException(
                    nameof(resourceType),
                    resourceType,
                    null)
            };
        }

        private static string GetInitialPactText(MissionType missionType)
        {
            // A missing definition, a blank pool ID or an unknown pool setting all yield "-".
            if (!SpecialMissionMaster.TryGetDefinition(
                    missionType,
                    out var definition)
                || string.IsNullOrWhiteSpace(definition.InitPactPool))
            {
                return EmptyDisplayText;
            }

            string poolId = definition.InitPactPool; //契約プールを一旦変数にしてから実施
            if (!PactMaster.TryGetPoolSetting(poolId, out var poolSetting))
            {
                return EmptyDisplayText;
            }

            string pactListText = GetInitialPactListText(poolId); //契約プール内の契約のフレーバー表示
            if (string.IsNullOrWhiteSpace(pactListText))
            {
                pactListText = EmptyDisplayText;
            }

            // TakeN passes the pool's ExecuteArg as the take count. TakeAll passes 0, so a count
            // placeholder in its template becomes "0". Other execute types show "-".
            return poolSetting.ExecuteType switch
            {
                PactPoolExecuteType.TakeN => FormatInitialPactMessage(InitialPactTakeNKey, pactListText, poolSetting.ExecuteArg),
                PactPoolExecuteType.TakeAll => FormatInitialPactMessage(InitialPactTakeAllKey, pactListText, 0),
                _ => GetUnsupportedInitialPactText(missionType, poolId, poolSetting.ExecuteType), //以下、未定義の時の参考
            };
        }

        private static string GetInitialPactListText(string poolID) //契約プール内の契約つなげて返す
        {
            // Names that come out blank are dropped before joining. Example: pool [p1, p2] with
            // both known gives "name1 / name2"; if every name is dropped the result is "-".
            string[] pactTexts = PactMaster.GetPactIDs(poolID).Select(GetPactName)
                .Where(text => !string.IsNullOrWhiteSpace(text)).ToArray();

            if (pactTexts.Length == 0)
            {
                return EmptyDisplayText;
            }

            return string.Join(EntrySeparator, pactTexts);
        }

        private static string GetPactName(string pactID)
        {
            // A known pact becomes an underlined orange display name wrapped in a link whose
            // target is the pact ID. An unknown ID is returned as plain text.
            if (PactMaster.TryGetProperty(
                    pactID,
                    out PactPropertyDefinition pactProperty))
            {
                return RichTextTagAdder.AddLink(
                    RichTextTagAdder.AddColor(
                        RichTextTagAdder.AddUnderLine(
                            PactNameFormatter.GetDisplayName(pactProperty.PactID, pactProperty.NameKey)),
                        Utility.ZALRALIAApp.ZALRALIAColors.ORANGE_COLOR),
                    pactID);
            }

            return pactID;
        }

        private static string FormatInitialPactMessage(string messageKey, string pactListText, int takeCount)
        {
            // Replacements run in order on the localized text. Example: TakeN with ExecuteArg 2
            // turns "<count_take>" into "2" and either list placeholder into the joined names.
            return LocalizedTextGetter.GetMessageData(messageKey)
                .Replace(PactListPlaceholder, pactListText)
                .Replace(PactListSlashPlaceholder, pactListText)
                .Replace(CountTakePlaceholder, takeCount.ToString());
        }

        private static string GetUnsupportedInitialPactText(MissionType missionType, string poolID, PactPoolExecuteType executeType)
        {
            // Every execute type that reaches this method gets the same dash.
            return EmptyDisplayText;
        }

        private static void SetMissionButtonActive(Transform buttonRoot, bool isActive)
        {
            if (!buttonRoot)
            {
                return;
            }

            // The CellComponents may sit on the root or any descendant, inactive ones included;
            // its GetGameObject is toggled when present, otherwise the root itself.
            CellComponents cell = buttonRoot.GetComponent<CellComponents>()
                ?? buttonRoot.GetComponentInChildren<CellComponents>(true);
            GameObject target = cell && cell.GetGameObject()
                ? cell.GetGameObject()
                : buttonRoot.gameObject;
            target.SetActive(isActive);
            // Hiding also clears the selected look, so a reused button does not come back already
            // highlighted.
            if (!isActive)
            {
                SetMissionButtonSelected(buttonRoot, false);
            }
        }

        private static void SetMissionButtonSelected(Transform buttonRoot, bool isSelected)
        {
            if (!buttonRoot)
            {
                return;
            }

            CellComponents cell = buttonRoot.GetComponent<CellComponents>()
                ?? buttonRoot.GetComponentInChildren<CellComponents>(true);
            // Besides the cell's own effect, every descendant whose name marks it as a selection
            // overlay is toggled. Its raycast is turned off so the overlay cannot swallow clicks
            // meant for the button.
            cell?.HandleSelectedEffect(isSelected);

            Transform[] children = buttonRoot.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in children)
            {
                if (child == buttonRoot || !IsSelectedEffectObject(child.name))
                {
                    continue;
                }

                if (child.TryGetComponent(out Graphic effectGraphic))
                {
                    effectGraphic.raycastTarget = false;
                }
                child.gameObject.SetActive(isSelected);
            }
        }

        private static bool IsSelectedEffectObject(string objectName)
        {
            // Case-insensitive substring match, so names such as "imageSelected_1" or
            // "SELECTEDEFFECT" also count as overlays.
            return objectName.IndexOf("SelectedEffect", System.StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("SelectedImage", System.StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("imageSelected", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ConfigureMissionButtonInput(Transform buttonRoot)
        {
            if (!buttonRoot)
            {
                return;
            }

            // The button is forced interactable. If it has no target graphic, its own Graphic or
            // the first descendant Graphic that is not an overlay is used. The target then
            // receives raycasts.
            Button button = buttonRoot.GetComponent<Button>()
                ?? buttonRoot.GetComponentInChildren<Button>(true);
            if (button)
            {
                button.interactable = true;
                if (!button.targetGraphic)
                {
                    button.targetGraphic = button.GetComponent<Graphic>()
                        ?? button.GetComponentsInChildren<Graphic>(true)
                            .FirstOrDefault(graphic =>
                                !IsSelectedEffectObject(graphic.name));
                }
                if (button.targetGraphic)
                {
                    button.targetGraphic.raycastTarget = true;
                }
            }

            // Any overlay graphic, including one picked as the target, is then excluded from
            // raycasts again.
            foreach (Graphic graphic in buttonRoot.GetComponentsInChildren<Graphic>(true))
            {
                if (IsSelectedEffectObject(graphic.name))
                {
                    graphic.raycastTarget = false;
                }
            }
        }

        private void ConfigureMissionRewardMarker(
            Transform buttonRoot,
            MissionType missionType)
        {
            if (!buttonRoot)
            {
                return;
            }

            // A button without a marker has no reward display.
            SpecialMissionRewardMarkerView marker =
                buttonRoot.GetComponentInChildren<SpecialMissionRewardMarkerView>(true);
            if (!marker)
            {
                return;
            }

            // Created on demand in case the marker is configured before Initialize made the
            // catalog. The RectTransform is null when the root is a plain Transform.
            _rewardCatalog ??= new SpecialMissionRewardCatalog();
            marker.Configure(
                _rewardCatalog.CreateSnapshot(missionType),
                _rewardHoverPresenter,
                buttonRoot as RectTransform);
        }

        private static void SetMissionButtonText(Transform buttonRoot, string text)
        {
            // Text goes through the cell when one exists; otherwise the first TextMeshProUGUI
            // found, inactive ones included, is set.
            CellComponents cell = buttonRoot.GetComponent<CellComponents>()
                ?? buttonRoot.GetComponentInChildren<CellComponents>(true);
            if (cell)
            {
                cell.SetText(text);
                return;
            }

            TextMeshProUGUI tmpText = buttonRoot.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmpText)
            {
                tmpText.text = text;
            }
        }

        private void AssignMissionButtonAction(Transform buttonRoot, MissionType missionType)
        {
            CellComponents cell = buttonRoot.GetComponent<CellComponents>()
                ?? buttonRoot.GetComponentInChildren<CellComponents>(true);
            // If the cell takes the action, the Button is not touched. Otherwise its listeners are
            // replaced so a reused button selects only its current mission.
            if (cell && cell.AssignAction(() => SelectMission(missionType)))
            {
                return;
            }

            Button button = buttonRoot.GetComponent<Button>()
                ?? buttonRoot.GetComponentInChildren<Button>(true);
            if (!button)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => SelectMission(missionType));
        }

        private void RefreshMissionPatronIcons(Patron[] patrons)
        {
            if (_missionPatronTemplate)
            {
                _missionPatronTemplate.gameObject.SetActive(false);
            }

            // Same pool rule as the other lists; each shown item's patron image gets that patron's
            // face icon.
            EnsureMissionPatronItemCount(patrons.Length);
            for (int i = 0; i < _missionPatronItems.Count; i++)
            {
                bool isActive = i < patrons.Length;
                Transform item = _missionPatronItems[i];
                if (!item)
                {
                    continue;
                }

                item.gameObject.SetActive(isActive);
                if (!isActive)
                {
                    continue;
                }

                Image patronImage = GetPatronImage(item);
                if (patronImage)
                {
                    patronImage.sprite = Patrons.GetFaceIcon(patrons[i]);
                }
            }
        }

        private static Image GetPatronImage(Transform item)
        {
            if (!item)
            {
                return null;
            }

            // Prefers an Image named with "PatronImage". Otherwise it takes the last Image in
            // hierarchy order, and returns null when there is none.
            Image[] images = item.GetComponentsInChildren<Image>(true);
            foreach (Image image in images)
            {
                if (image.name.Contains("PatronImage"))
                {
                    return image;
                }
            }

            return images.Length == 0 ? null : images[images.Length - 1];
        }

        private void EnsureMissionPatronItemCount(int count)
        {
            if (!_missionPatronTemplate || !_missionPatronLayout)
            {
                return;
            }

            while (_missionPatronItems.Count < count)
            {
                // Unlike resource cells, new patron items start active; the refresh loop then
                // hides the surplus.
                Transform item = UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _missionPatronTemplate,
                    _missionPatronLayout.transform);
                item.gameObject.SetActive(true);
                _missionPatronItems.Add(item);
            }
        }

        /// <summary>
        /// 依頼名を取得する
        /// </summary>
        /// <param name="missionType">取得する依頼名</param>
        /// <returns>対応する依頼名</returns>
        private static string GetMissionName(MissionType missionType)
        {
            // The enum name is used directly as the localization key.
            string missionTypeStr = missionType.ToString();
            string missionName = LocalizedTextGetter.GetSpecialMissionData(missionTypeStr);

            return missionName;
        }

        /// <summary>
        /// 難易度選択を開く
        /// </summary>
        private void OpenDifficultySelection()
        {
            // Does nothing during game start or without a difficulty manager. The mission comes
            // from GameStateManager, set by the last SetMission.
            if (_isGameStarting)
            {
                return;
            }

            if (!_difficultySelectionUIManager)
            {
                return;
            }

            BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            MissionType currentMission = GameStateManager.GetMissionType();
            _difficultySelectionUIManager.SetSpecialMission(currentMission);
            // The opening task is cancelled if this object is destroyed, and its result is dropped
            // with Forget.
            _difficultySelectionUIManager.EnableUI(true, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void ConfigureTaxButton()
        {
            if (!_buttonTax)
            {
                return;
            }

            // Listeners are replaced and the visibility and text are applied right away.
            TaxUIUtility.DisableLocalizeStringEvents(_buttonTax.transform);
            _buttonTax.onClick.RemoveAllListeners();
            _buttonTax.onClick.AddListener(OpenTaxWindow);
            RefreshTaxButton();
        }

        private void RefreshTaxButton()
        {
            if (!_buttonTax)
            {
                return;
            }

            // Visible when the unlock policy allows. Clickable only when also not starting a game
            // and a tax window controller was found at Initialize.
            bool canShow = TaxUnlockPolicy.CanShowOfficeButton();
            _buttonTax.gameObject.SetActive(canShow);
            _buttonTax.interactable = canShow
                && !_isGameStarting
                && _taxWindowController;

            if (_tmpTaxTitle)
            {
                _tmpTaxTitle.text = LocalizedTextGetter.GetMessageData("TaxHeader");
            }

            if (_tmpTaxDifficultyThreshold)
            {
                // The threshold label names the Inferno1 difficulty in the localized message.
                _tmpTaxDifficultyThreshold.text = LocalizedTextGetter
                    .GetMessageData("ApplyFromDifficultyOf")
                    .Replace(
                        "<difficulty_name_threshold>",
                        LocalizedTextGetter.GetDifficultyName(Difficulty.Inferno1));
            }
        }

        private void OpenTaxWindow()
        {
            // Checked again at click time because the state may have changed since the last
            // RefreshTaxButton.
            if (_isGameStarting
                || !_taxWindowController
                || !TaxUnlockPolicy.CanShowOfficeButton())
            {
                return;
            }

            _taxWindowController.OpenOfficeAsync(GameMode.SpecialMission).Forget();
        }

        /// <summary>
        /// ゲーム開始ボタン押下後に、入力をロックする
        /// </summary>
        private void LockInputForGameStart()
        {
            // Passed to the difficulty manager in Initialize as its lock callback. The flag is set
            // first so every guarded path bails from now on; alpha is left alone, so the screen
            // stays visible but inert.
            _isGameStarting = true;

            _rewardHoverPresenter?.HideAll();
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            if (_buttonStartMission)
            {
                _buttonStartMission.interactable = false;
            }

            if (_buttonClose)
            {
                _buttonClose.interactable = false;
            }

            if (_buttonCheckLandUI)
            {
                _buttonCheckLandUI.interactable = false;
            }
            if (_buttonTax)
            {
                _buttonTax.interactable = false;
            }
        }

        private void ResolveReferences()
        {
            if (!_difficultySelectionUIManager)
            {
                // Searching from the parent also finds a manager on a sibling; the screen's own
                // children are searched only when that fails.
                _difficultySelectionUIManager = transform.parent != null
                    ? transform.parent.GetComponentInChildren<DifficultySelectionUIManager>(true)
                    : null;
            }

            if (!_difficultySelectionUIManager)
            {
                _difficultySelectionUIManager = GetComponentInChildren<DifficultySelectionUIManager>(true);
            }
            ResolveSpecialMissionViewReferences();
        }

        private void ResolveSpecialMissionViewReferences()
        {
            // Unity's overloaded "!" also treats the editor's placeholder for an unassigned field as
            // missing, so the lookup runs for every empty reference.
            if (!_patronHotbarController)
            {
                _patronHotbarController = GetComponentInChildren<PerkPatronHotbarController>(true);
            }

            if (!_tmpMissionInitialPact)
            {
                _tmpMissionInitialPact = FindInitialPactText();
            }

            if (!_bodyUIs)
            {
                _bodyUIs = FindDirectChild(transform, "BodyUIs")?.gameObject;
            }

            if (!_bodyUINothingToDisplay)
            {
                _bodyUINothingToDisplay = FindDirectChild(transform, "BodyUINothingToDisplay")?.gameObject;
            }

            if (!_checkLandBiomeIcon)
            {
                _checkLandBiomeIcon = _buttonCheckLandUI
                    ? _buttonCheckLandUI.GetComponentInChildren<UI.OfficeUI.Cell.BiomeIcon>(true)
                    : GetComponentsInChildren<UI.OfficeUI.Cell.BiomeIcon>(true)
                        .FirstOrDefault(icon => icon.name.Contains("Biome"));
            }

            if (!_missionButtonLayout || !_missionButtonTemplateRoot || !_missionButtonTemplate)
            {
                // Without serialized references the list is found by name: a
                // "ScrollViewMissionButtons" descendant, then its "Content" or "Contents" child.
                Transform scrollView = FindDeepChild(transform, "ScrollViewMissionButtons");
                Transform content = scrollView
                    ? FindDeepChild(scrollView, "Content") ?? FindDeepChild(scrollView, "Contents")
                    : null;

                if (!_missionButtonLayout && content)
                {
                    _missionButtonLayout = content.GetComponent<LayoutGroup>();
                }

                if (!_missionButtonTemplateRoot && content)
                {
                    // The child named "ButtonSquareText" is picked if present; otherwise the loop
                    // ends on the last child. Example: children [Header, Item] with no match give
                    // Item.
                    foreach (Transform child in content)
                    {
                        _missionButtonTemplateRoot = child;
                        if (child.name == "ButtonSquareText")
                        {
                            break;
                        }
                    }
                }

                if (!_missionButtonTemplateRoot && scrollView)
                {
                    _missionButtonTemplateRoot = FindDeepChild(scrollView, "ButtonSquareText");
                }

                if (!_missionButtonTemplate)
                {
                    _missionButtonTemplate = _missionButtonTemplateRoot
                        ? _missionButtonTemplateRoot.GetComponent<CellComponents>()
                            ?? _missionButtonTemplateRoot.GetComponentInChildren<CellComponents>(true)
                        : null;
                }
            }

            // With only the template cell assigned, its GetGameObject transform, or else its own
            // transform, becomes the root that gets cloned.
            if (!_missionButtonTemplateRoot && _missionButtonTemplate)
            {
                _missionButtonTemplateRoot = _missionButtonTemplate.GetGameObject()
                    ? _missionButtonTemplate.GetGameObject().transform
                    : _missionButtonTemplate.transform;
            }

            if (!_missionButtonLayout)
            {
                if (_missionButtonTemplateRoot)
                {
                    // The layout falls back to the nearest LayoutGroup above the template,
                    // inactive ones included.
                    _missionButtonLayout = _missionButtonTemplateRoot.GetComponentInParent<LayoutGroup>(true);
                }
                else if (_missionButtonTemplate)
                {
                    _missionButtonLayout = _missionButtonTemplate.GetComponentInParent<LayoutGroup>(true);
                }
            }

            if (!_missionPatronLayout)
            {
                Transform patronLayout = FindDeepChild(transform, "LayoutPatrons");
                if (patronLayout)
                {
                    _missionPatronLayout = patronLayout.GetComponent<LayoutGroup>();
                }
            }

            if (!_missionPatronTemplate && _missionPatronLayout)
            {
                // The first child of the patron layout is used as the clone template.
                foreach (Transform child in _missionPatronLayout.transform)
                {
                    _missionPatronTemplate = child;
                    break;
                }
            }
        }

        private TextMeshProUGUI FindInitialPactText()
        {
            // Under "InitPacts" a label whose name contains "Desc" wins, otherwise the last label
            // there. Without that root, any label named with "Pact" and "Init" is taken; null if
            // none.
            Transform initialPactRoot = FindDeepChild(transform, "InitPacts");
            if (initialPactRoot)
            {
                TextMeshProUGUI[] labels = initialPactRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
                foreach (TextMeshProUGUI label in labels)
                {
                    if (label && label.name.IndexOf("Desc", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return label;
                    }
                }

                if (labels.Length > 0)
                {
                    return labels[labels.Length - 1];
                }
            }

            TextMeshProUGUI[] allLabels = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI label in allLabels)
            {
                if (!label)
                {
                    continue;
                }

                string objectName = label.name;
                if (objectName.IndexOf("Pact", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                if (objectName.IndexOf("Initial", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || objectName.IndexOf("Init", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return label;
                }
            }

            return null;
        }

        private static Transform FindDeepChild(Transform parent, string childName)
        {
            if (!parent)
            {
                return null;
            }

            // Depth-first in child order, testing each child before its descendants, so the first
            // match in that order wins.
            foreach (Transform child in parent)
            {
                if (child.name == childName)
                {
                    return child;
                }

                Transform found = FindDeepChild(child, childName);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }

        private static Transform FindDirectChild(Transform parent, string childName)
        {
            if (!parent)
            {
                return null;
            }

            // Only immediate children are checked, so an object with the same name deeper down is
            // ignored.
            foreach (Transform child in parent)
            {
                if (child.name == childName)
                {
                    return child;
                }
            }

            return null;
        }

        private void OnDisable()
        {
            // Keeps the router from sending cancels to a disabled screen.
            _cancelSubActionRouter?.SetActive(this, false);
        }

        private void OnDestroy()
        {
            _cancelSubActionRouter?.SetActive(this, false);
            _rewardHoverPresenter?.HideAll();
            // The event is static, so without this its delegate would keep calling into the
            // destroyed instance.
            ZalraliaSaveDataAccessor.SpecialMissionUnlockChanged -= RefreshPatronAvailability;
        }
    }
}
