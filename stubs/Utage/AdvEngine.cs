// Stand-in for Utage (visual-novel engine): AdvEngine and the managers it hands out; a scenario jump records its label, begins and ends on the next frame.
using UnityEngine;
using UnityEngine.Events;

namespace Utage
{
    /// <summary>
    /// A manager property returns the serialized reference, else the first one found among the
    /// children, else one added to this object, so a missing manager is created on demand.
    /// </summary>
    public class AdvEngine : MonoBehaviour
    {
        [SerializeField] private AdvDataManager dataManager;
        [SerializeField] private AdvScenarioPlayer scenarioPlayer;
        [SerializeField] private AdvUiManager uiManager;
        [SerializeField] private AdvConfig config;
        [SerializeField] private CameraManager cameraManager;
        [SerializeField] private AdvGraphicManager graphicManager;
        [SerializeField] private SoundManager soundManager;
        [SerializeField] private AdvSelectionManager selectionManager;
        [SerializeField] private AdvPage page;

        private bool bootFinished;

        public AdvDataManager DataManager => Find(ref dataManager);
        public AdvScenarioPlayer ScenarioPlayer => Find(ref scenarioPlayer);
        public AdvConfig Config => Find(ref config);
        public CameraManager CameraManager => Find(ref cameraManager);
        public AdvGraphicManager GraphicManager => Find(ref graphicManager);
        public SoundManager SoundManager => Find(ref soundManager);
        public AdvSelectionManager SelectionManager => Find(ref selectionManager);
        public AdvPage Page => Find(ref page);

        public AdvUiManager UiManager
        {
            get
            {
                if (!uiManager) uiManager = GetComponentInChildren<AdvUiManager>(true);
                if (!uiManager) uiManager = gameObject.AddComponent<AdvUguiManager>();
                return uiManager;
            }
        }

        // Boot loading (scenario books, settings) ends once the engine has started.
        public bool IsWaitBootLoading => !bootFinished;

        public bool IsEndScenario { get; private set; } = true;

        public void JumpScenario(string label)
        {
            if (!string.IsNullOrEmpty(label) && label[0] == '*') label = label.Substring(1);
            var player = ScenarioPlayer;
            player.Begin(this, label);
            // IsEndScenario turns false only after Begin returns, so handlers of OnBeginScenario
            // and OnBeginCommand still see the value it had before the jump.
            IsEndScenario = false;
        }

        private void Start()
        {
            bootFinished = true;
        }

        private void Update()
        {
            if (IsEndScenario) return;
            var player = ScenarioPlayer;
            if (player.MainThread.IsPlaying)
            {
                player.End();
                IsEndScenario = true;
            }
        }

        private T Find<T>(ref T field) where T : Component
        {
            if (!field) field = GetComponentInChildren<T>(true);
            if (!field) field = gameObject.AddComponent<T>();
            return field;
        }
    }

    public class AdvConfig : MonoBehaviour
    {
        public bool UseConfiguredInput { get; set; }
        public bool ConfiguredForceSkip { get; set; }
        public float MessageSpeed { get; set; } = 0.5f;
    }

    public class AdvGraphicManager : MonoBehaviour { }

    public class AdvSelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Never set, so it stays false and the stub never waits on a selection.
        /// </summary>
        public bool IsWaitInput { get; private set; }
    }

    public class AdvPage : MonoBehaviour
    {
        // Counts the player's requests to advance the message.
        public int SendMessageCount { get; private set; }

        public void InputSendMessage()
        {
            SendMessageCount++;
        }
    }

    public class LetterBoxCamera : MonoBehaviour
    {
        public Camera CachedCamera
        {
            get
            {
                var camera = GetComponent<Camera>();
                return camera ? camera : gameObject.AddComponent<Camera>();
            }
        }
    }

    public class CameraRoot : MonoBehaviour
    {
        public LetterBoxCamera LetterBoxCamera
        {
            get
            {
                var letterBox = GetComponentInChildren<LetterBoxCamera>(true);
                return letterBox ? letterBox : gameObject.AddComponent<LetterBoxCamera>();
            }
        }
    }

    public class CameraManager : MonoBehaviour
    {
        public CameraRoot FindCameraRoot(string name)
        {
            foreach (var root in GetComponentsInChildren<CameraRoot>(true))
                if (root.name == name) return root;
            return null;
        }
    }

    public class AdvScenarioThread
    {
        public bool IsPlaying { get; internal set; }
    }

    [System.Serializable] public class AdvScenarioPlayerEvent : UnityEvent<AdvScenarioPlayer> { }
    [System.Serializable] public class AdvCommandEvent : UnityEvent<AdvCommand> { }

    public class AdvScenarioPlayer : MonoBehaviour
    {
        public AdvScenarioPlayerEvent OnBeginScenario = new AdvScenarioPlayerEvent();
        public AdvScenarioPlayerEvent OnPauseScenario = new AdvScenarioPlayerEvent();
        public AdvCommandEvent OnBeginCommand = new AdvCommandEvent();

        public AdvScenarioThread MainThread { get; } = new AdvScenarioThread();
        public string CurrentScenarioLabel { get; private set; }

        // Runs the label's commands through OnBeginCommand at once; the scenario then ends on the engine's next Update.
        internal void Begin(AdvEngine engine, string label)
        {
            CurrentScenarioLabel = label;
            MainThread.IsPlaying = true;
            OnBeginScenario.Invoke(this);
            var labelData = engine.DataManager.FindScenarioLabelData(label);
            if (labelData == null) return;
            foreach (var pageData in labelData.PageDataList)
                foreach (var command in pageData.CommandList)
                    OnBeginCommand.Invoke(command);
        }

        internal void End()
        {
            MainThread.IsPlaying = false;
        }
    }
}
