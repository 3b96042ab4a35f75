/*
 * Drives the player's sleep toggle: map input flips a reactive sleeping flag, and each change of
 * that flag updates the player visual, speeds up or restores game time through GameStateManager,
 * and plays a random start or end voice line. Initialize must run first; it creates the flag,
 * hooks the input router and subscribes Sleep. Input is ignored while world input is blocked or no
 * game is playing. Dispose, also run from OnDestroy, unhooks input, forces the flag to false and
 * releases the subjects.
 */
using System;
using Animator.Spine.Momoko;
using Input.PlayerAction;
using UI.Interaction;
using UI.Tips;
using R3;
using UnityEngine;

namespace GameState
{
    public class SleepController : MonoBehaviour, System.IDisposable
    {
        [SerializeField]
        private PlayerVisualStateController _playerVisualStateController;
        [SerializeField]
        private Player.PlayerPauseController _pauseController;

        /// <summary>
        /// Set only when debug commands are enabled, and cleared in Dispose only if it still points
        /// to this instance.
        /// </summary>
        public static SleepController DebugInstance { get; private set; }

        private ReactiveProperty<bool> _isSleeping;
        private readonly Subject<Unit> _sleepStarting = new();
        private IDisposable _sleepSubscription;
        private IDisposable _onGameEndSubscription;
        private IDisposable _wakeInputSubscription;
        /// <summary>
        /// Frame in which wake input last ended sleep; -1 means never. It keeps
        /// IsSleepingOrWokeThisFrame true for the rest of that frame.
        /// </summary>
        private int _lastWakeInputFrame = -1;
        private static readonly string[] SleepStartVoiceIds =
        {
            "lazy065",
            "lazy066",
            "lazy067",
        };
        private static readonly string[] SleepEndVoiceIds =
        {
            "lazy068",
            "lazy069",
            "lazy070",
            "lazy071",
            "lazy072",
        };
        /// <summary>
        /// Game speed while asleep unless a debug override is set; DefaultTimeScale is restored on
        /// waking.
        /// </summary>
        private const float DefaultSleepingTimeScale = 3f;
        private const float DefaultTimeScale = 1f;
        private float? _debugSleepingTimeScaleOverride;
        /// <summary>
        /// False until Sleep first runs. That first call comes from subscribing to the flag's
        /// initial value, so it must not play a voice.
        /// </summary>
        private bool _hasAppliedSleepState;
        /// <summary>
        /// Set at the start of Dispose so the forced wake during teardown plays no wake voice.
        /// </summary>
        private bool _isDisposing;

        public Observable<bool> SleepStateChanged => _isSleeping;
        public Observable<Unit> SleepStarting => _sleepStarting;
        /// <summary>
        /// False before Initialize, while the flag is still null.
        /// </summary>
        public bool IsSleeping => _isSleeping?.Value == true;
        public bool IsSleepingOrWokeThisFrame => IsSleeping || _lastWakeInputFrame == Time.frameCount;

        public void Initialize()
        {
            if (BaseSystem.BuildDefinition.IsDebugCommandEnabled())
            {
                DebugInstance = this;
            }

            _isSleeping = new ReactiveProperty<bool>(false);
            SubscribeActions();
            // Subscribing immediately pushes the current false to Sleep, which applies the awake
            // visual without a voice because _hasAppliedSleepState is still false.
            _sleepSubscription = _isSleeping.Subscribe(Sleep).AddTo(this);
        }

        private void SubscribeActions()
        {
            PlayerMapInteractionInputRouter.Instance.SleepPerformed += OnSleepPerformed;
            _wakeInputSubscription = PlayerMapInteractionInputRouter.Instance.WakeInputPerformed.Subscribe(OnWakeInputPerformed);
        }

        private void UnsubscribeActions()
        {
            PlayerMapInteractionInputRouter.Instance.SleepPerformed -= OnSleepPerformed;
            _wakeInputSubscription?.Dispose();
            _wakeInputSubscription = null;

            // While the Sleep subscription is still alive, forcing false runs Sleep(false), which
            // restores normal speed if a game is still playing.
            if (_isSleeping != null)
            {
                _isSleeping.Value = false;
            }
        }

        private void OnDestroy()
        {
            Dispose();
        }

        /// <summary>
        /// Gates both input handlers and the time-scale and voice part of Sleep; the visual state
        /// is applied even when this is false.
        /// </summary>
        private static bool CanChangeSleepState()
        {
            return !GameplayWorldInputPolicy.IsBlocked
                && GameStateManager.Instance
                && GameStateManager.Instance.IsPlayingGame();
        }

        private void OnWakeInputPerformed(UIOperationRequest request)
        {
            if (!CanChangeSleepState())
            {
                return;
            }

            // The frame is recorded only when this input actually ends sleep; wake input while
            // awake still sets false, which leaves the flag unchanged.
            if (IsSleeping)
            {
                _lastWakeInputFrame = Time.frameCount;
            }

            SetSleepingValue(false);
        }

        private void OnSleepPerformed(UIOperationRequest context)
        {
            if (!CanChangeSleepState())
            {
                return;
            }

            // The sleep input toggles, so it both starts and ends sleep, while the wake input only
            // ends it.
            SetSleepingValue(!_isSleeping.Value);
        }

        private void SetSleepingValue(bool value)
        {
            const string TipsId = "SleepFastTravel";
            // Computed before the flag changes, so SleepStarting fires before SleepStateChanged
            // subscribers see true, and the tip is shown only afterwards.
            bool isStartingSleep = value && !IsSleeping;

            if (isStartingSleep)
            {
                _sleepStarting.OnNext(Unit.Default);
            }

            _isSleeping.Value = value;

            if (isStartingSleep)
            {
                InGameTipNotifier.TryShowOnce(
                    InGameTipRequest.FromTipsId(TipsId),
                    TipsPresentation.Corner);
            }
        }

        private void Sleep(bool isSleep)
        {
            // Any call after the first one, outside disposal, counts as a transition, and only
            // transitions play voices.
            bool isStateTransition = _hasAppliedSleepState && !_isDisposing;
            _hasAppliedSleepState = true;

            // Without a visual controller nothing else is applied, not even the time scale.
            if (!_playerVisualStateController)
            {
                return;
            }

            _playerVisualStateController.SetSleeping(isSleep);

            if (!CanChangeSleepState())
            {
                return;
            }

            if (isSleep)
            {
                GameStateManager.Instance.SetTimeScale(GetSleepingTimeScale());

                if (isStateTransition)
                {
                    Scene.ZalraliaSceneManager.PlayVoiceRandom(SleepStartVoiceIds);
                }
            }
            else
            {
                GameStateManager.Instance.SetTimeScale(DefaultTimeScale);

                if (isStateTransition)
                {
                    Scene.ZalraliaSceneManager.PlayVoiceRandom(SleepEndVoiceIds);
                }
            }
        }

        /// <summary>
        /// Toggles a debug override of the sleeping speed. With no override, calling with 5 sets
        /// it, making currentTimeScale 5, and returns true. Calling with 5 again clears it, returns
        /// false and makes currentTimeScale 3. It also returns false with no change when debug
        /// commands are off or timeScale is not above 1.
        /// </summary>
        public bool DebugToggleSleepingTimeScale(float timeScale, out float currentTimeScale)
        {
            currentTimeScale = GetSleepingTimeScale();

            if (!BaseSystem.BuildDefinition.IsDebugCommandEnabled() || timeScale <= DefaultTimeScale)
            {
                return false;
            }

            bool enabled = !_debugSleepingTimeScaleOverride.HasValue
                           || !Mathf.Approximately(_debugSleepingTimeScaleOverride.Value, timeScale);
            _debugSleepingTimeScaleOverride = enabled ? timeScale : null;
            currentTimeScale = GetSleepingTimeScale();

            // The new speed applies at once only while asleep; otherwise it is used the next time
            // sleep starts.
            if (_isSleeping?.Value == true && GameStateManager.Instance)
            {
                GameStateManager.Instance.SetTimeScale(currentTimeScale);
            }

            return enabled;
        }

        private float GetSleepingTimeScale()
        {
            return _debugSleepingTimeScaleOverride ?? DefaultSleepingTimeScale;
        }

        public void Dispose()
        {
            // Set first so the forced wake inside UnsubscribeActions does not count as a
            // transition.
            _isDisposing = true;
            UnsubscribeActions();
            _sleepStarting.Dispose();
            _isSleeping?.Dispose();
            _sleepSubscription?.Dispose();
            _onGameEndSubscription?.Dispose();

            if (ReferenceEquals(DebugInstance, this))
            {
                DebugInstance = null;
            }
        }
    }
}
