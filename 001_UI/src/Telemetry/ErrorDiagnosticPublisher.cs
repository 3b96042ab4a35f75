/*
 * Keeps a DiagnosticContext of phase, focus, pause, locale, screen, audio, memory, video and font
 * state. It hands that context, with the platform provider's environment and graphics incident, to
 * the collector when it changes. Most Unity and localization callbacks update the context and
 * publish at once. Audio and low-memory callbacks only set atomic flags, which Tick drains. Tick
 * must be called regularly: it polls device and screen every 250 ms and republishes while _dirty
 * is set. ErrorDiagnosticVideoObserver reports video playback through ErrorDiagnostics, using
 * counters shared by all its instances.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// Owns the event subscriptions and the font observer for its lifetime. Dispose removes them,
    /// after which the other methods return without doing anything.
    /// </summary>
    internal sealed class ErrorDiagnosticPublisher : IDisposable
    {
        private readonly Stopwatch _clock;
        private readonly DiagnosticContext _state;
        private readonly ErrorDiagnosticPlatformProvider _platform = new ErrorDiagnosticPlatformProvider();
        private readonly ErrorDiagnosticFontObserver _fontObserver;
        /// <summary>
        /// Uptime in ms at which Tick next polls the device and screen.
        /// </summary>
        private long _nextPollMs;
        /// <summary>
        /// Earliest uptime at which ObserveMemory samples again; calls before then return without
        /// any change.
        /// </summary>
        private long _nextMemoryMs;
        /// <summary>
        /// Callbacks set these flags and Tick swaps them back to 0 with Interlocked, so a flag set
        /// during a drain is not lost.
        /// </summary>
        private int _audioChanged;
        private int _lowMemory;
        /// <summary>
        /// Set when the context changed or the collector refused the last Publish; Tick publishes
        /// again while it stays set.
        /// </summary>
        private bool _dirty;
        private bool _disposed;

        internal ErrorDiagnosticCollector Collector { get; }
        internal long UptimeMs { get { return _clock.ElapsedMilliseconds; } }

        /// <summary>
        /// The order matters: the platform provider is initialised first, the subscriptions follow,
        /// and the first observations and a Lifecycle Begin mark are published last. Any exception
        /// disposes what was subscribed and rethrows, so no handler stays attached to a half-built
        /// instance.
        /// </summary>
        internal ErrorDiagnosticPublisher(int steamBuildId, ErrorDiagnosticCollector collector, Stopwatch clock, string launchId)
        {
            _clock = clock;
            Collector = collector;
            _state = ErrorDiagnosticCollector.EmptyContext(launchId);
            _platform.Initialize(steamBuildId);
            _state.phase = 1;
            // Focus and pause both use 1 for false and 2 for true, and pause starts at 1.
            _state.focus = Application.isFocused ? 2 : 1;
            _state.pause = 1;
            try
            {
                _fontObserver = new ErrorDiagnosticFontObserver(OnFontChanged);
                _state.font = _fontObserver.State;
                AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
                Application.lowMemory += OnLowMemory;
                Application.focusChanged += OnFocusChanged;
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
                UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
                ObserveScreen();
                ObserveAudio();
                ObserveMemory();
                Mark(DiagnosticDomain.Lifecycle, DiagnosticStage.Begin);
                Publish();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Republishes only when the id differs from the one stored in the environment.
        /// </summary>
        internal void SetSteamBuildId(int steamBuildId)
        {
            if (_disposed || _platform.Environment.steamBuildId == steamBuildId) return;
            _platform.SetSteamBuildId(steamBuildId);
            Publish();
        }

        /// <summary>
        /// Device and screen are polled at most every 250 ms, while the audio and low-memory flags
        /// are drained on every call. The single Publish at the end covers everything marked during
        /// the call and also retries a refused publish.
        /// </summary>
        internal void Tick()
        {
            if (_disposed) return;
            long now = UptimeMs;
            if (now >= _nextPollMs)
            {
                _nextPollMs = now + 250;
                if (_platform.PollCachedDevice()) Mark(DiagnosticDomain.Graphics, DiagnosticStage.Complete);
                ObserveScreen();
            }
            if (Interlocked.Exchange(ref _audioChanged, 0) != 0) ObserveAudio();
            int pending = Interlocked.Exchange(ref _lowMemory, 0);
            if (pending > 0)
            {
                // Adds the pending count to the low-memory counter without overflow. At
                // int.MaxValue with pending 1, Min gives int.MaxValue - 1, and adding 1 lands back
                // on int.MaxValue.
                _state.memory[3] = Math.Min(int.MaxValue - pending, _state.memory[3]) + pending;
                Mark(DiagnosticDomain.Lifecycle, DiagnosticStage.LowMemory);
                // This sample may be skipped by the 5 s gate, but the mark above already leaves
                // the context dirty.
                ObserveMemory();
            }
            if (_dirty) Publish();
        }

        internal void SetPause(bool paused)
        {
            int value = paused ? 2 : 1;
            if (_disposed || _state.pause == value) return;
            _state.pause = value;
            Mark(DiagnosticDomain.Lifecycle, DiagnosticStage.PauseChanged);
            Publish();
        }

        /// <summary>
        /// Slots 0 to 2 hold the requested mode and size, while slots 3 to 6 hold what
        /// ObserveScreen last saw, so the two can be compared. Slot 8 is a generation that rises on
        /// each request or observed change and stops at int.MaxValue.
        /// </summary>
        internal void ScreenRequested(int mode, int width, int height)
        {
            if (_disposed) return;
            _state.screen[0] = mode;
            _state.screen[1] = width;
            _state.screen[2] = height;
            _state.screen[8] = NextScreenGeneration(_state.screen[8]);
            Mark(DiagnosticDomain.Graphics, DiagnosticStage.ScreenRequested);
            Publish();
        }

        internal void VideoState(int activeCount, int generation, DiagnosticStage stage)
        {
            if (_disposed) return;
            _state.video[0] = 1;
            // Stores the active count as 0 for none and otherwise as 1 plus its band: 1 gives 1, 2
            // gives 2, and 3 or 4 give 3.
            _state.video[1] = activeCount <= 0 ? 0 : 1 + ErrorDiagnosticPlatformProvider.CapacityBand(activeCount);
            _state.video[2] = Math.Max(0, generation);
            _state.video[3] = (int)stage;
            Mark(DiagnosticDomain.Media, stage);
            Publish();
        }

        /// <summary>
        /// Exceptions are swallowed, so a diagnostic request does not throw into the caller.
        /// </summary>
        internal void RequestGraphicsIncident()
        {
            if (_disposed) return;
            try { _platform.RequestGraphicsIncident(); }
            catch { }
        }

        /// <summary>
        /// Forwards the token's domain, stage and id to the collector with the current uptime. It
        /// does not set _dirty, so nothing is republished for it.
        /// </summary>
        internal void ObserveOperation(DiagnosticOperationToken operation)
        {
            if (_disposed) return;
            Collector.Mark(UptimeMs, operation.domain, operation.stage, operation.id);
        }

        /// <summary>
        /// Samples allocated and reserved memory at most every 5 s. Slot 0 gets a status: 1 when
        /// both values are positive, 3 otherwise and 4 on exception. Slots 1 and 2 get MiB bands;
        /// for example, 3072 MiB reserved gives band 12. The timestamp and dirty flag are set even
        /// when sampling fails.
        /// </summary>
        internal void ObserveMemory()
        {
            long now = UptimeMs;
            if (_disposed || now < _nextMemoryMs) return;
            _nextMemoryMs = now + 5000;
            try
            {
                long allocated = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                long reserved = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong();
                _state.memory[0] = allocated > 0 && reserved > 0 ? 1 : 3;
                _state.memory[1] = ErrorDiagnosticPlatformProvider.CapacityBand(allocated / 1048576L);
                _state.memory[2] = ErrorDiagnosticPlatformProvider.CapacityBand(reserved / 1048576L);
            }
            catch
            {
                _state.memory[0] = 4;
                _state.memory[1] = _state.memory[2] = -1;
            }
            _state.memoryObservedMs = now;
            _dirty = true;
        }

        /// <summary>
        /// Compares the live mode, size and display band with slots 3 to 6. Only when they differ
        /// does it store the new values, reset slot 7 to -1, bump the generation and mark. A throw
        /// sets bit 8 in coverage and keeps the previous values.
        /// </summary>
        private void ObserveScreen()
        {
            try
            {
                int mode = (int)Screen.fullScreenMode;
                int width = Screen.width;
                int height = Screen.height;
                // The display count is banded: one display gives 0, two give 1, and three or four
                // give 2.
                int displays = ErrorDiagnosticPlatformProvider.CapacityBand(Display.displays.Length);
                if (_state.screen[3] == mode && _state.screen[4] == width
                    && _state.screen[5] == height && _state.screen[6] == displays) return;
                _state.screen[3] = mode;
                _state.screen[4] = width;
                _state.screen[5] = height;
                _state.screen[6] = displays;
                _state.screen[7] = -1;
                _state.screen[8] = NextScreenGeneration(_state.screen[8]);
                Mark(DiagnosticDomain.Graphics, DiagnosticStage.ScreenObserved);
            }
            catch
            {
                _state.coverage |= 8;
                _dirty = true;
            }
        }

        /// <summary>
        /// Copies the current audio configuration into slots 0 to 3 and counts observations in slot
        /// 4, which stops at int.MaxValue. A throw sets slot 0 to 4 and leaves the other slots as
        /// they were.
        /// </summary>
        private void ObserveAudio()
        {
            try
            {
                AudioConfiguration config = AudioSettings.GetConfiguration();
                // Status is 1 for a positive sample rate and 2 otherwise.
                _state.audio[0] = config.sampleRate > 0 ? 1 : 2;
                _state.audio[1] = config.sampleRate;
                _state.audio[2] = (int)config.speakerMode;
                _state.audio[3] = config.dspBufferSize;
                _state.audio[4] = _state.audio[4] == int.MaxValue ? int.MaxValue : _state.audio[4] + 1;
                Mark(DiagnosticDomain.Media, DiagnosticStage.AudioChanged);
            }
            catch
            {
                _state.audio[0] = 4;
                _dirty = true;
            }
        }

        /// <summary>
        /// The collector gets the change and its device flag straight away, but the context is only
        /// read later by Tick. A collector exception is dropped, so the flag is still set.
        /// </summary>
        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            try { Collector.ObserveAudioConfigurationChanged(UptimeMs, deviceWasChanged); }
            catch { }
            Interlocked.Exchange(ref _audioChanged, 1);
        }
        /// <summary>
        /// The flag is set to 1 rather than incremented, so repeated callbacks before the next Tick
        /// collapse into a single count.
        /// </summary>
        private void OnLowMemory() { Interlocked.Exchange(ref _lowMemory, 1); }

        /// <summary>
        /// The whole body is guarded, so an exception from marking or publishing does not reach the
        /// font observer that invoked it.
        /// </summary>
        private void OnFontChanged()
        {
            try
            {
                if (_disposed) return;
                Mark(DiagnosticDomain.Text, DiagnosticStage.Complete);
                Publish();
            }
            catch { }
        }

        private void OnFocusChanged(bool focused)
        {
            if (_disposed) return;
            _state.focus = focused ? 2 : 1;
            Mark(DiagnosticDomain.Lifecycle, DiagnosticStage.FocusChanged);
            Publish();
        }

        /// <summary>
        /// Maps the new scene's name to a phase, using 0 for any unlisted name. It then samples
        /// memory, subject to the 5 s gate, and publishes.
        /// </summary>
        private void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene next)
        {
            if (_disposed) return;
            DiagnosticContext state = _state;
            switch (next.name)
            {
                case "Title": state.phase = 2; break;
                case "Office": state.phase = 3; break;
                case "InGameTutorialSetup": state.phase = 4; break;
                case "InGame": state.phase = 5; break;
                default: state.phase = 0; break;
            }
            Mark(DiagnosticDomain.Lifecycle, DiagnosticStage.Complete);
            ObserveMemory();
            Publish();
        }

        /// <summary>
        /// Unlisted codes and a null locale store 0. No mark is recorded; the context is only
        /// published.
        /// </summary>
        private void OnLocaleChanged(UnityEngine.Localization.Locale locale)
        {
            if (_disposed) return;
            DiagnosticContext state = _state;
            switch (locale?.Identifier.Code)
            {
                case "ja": state.locale = 1; break;
                case "en": state.locale = 2; break;
                case "zh-Hans": state.locale = 3; break;
                case "zh-Hant": state.locale = 4; break;
                case "ko": state.locale = 5; break;
                case "fr": state.locale = 6; break;
                case "de": state.locale = 7; break;
                case "es": state.locale = 8; break;
                case "pt-BR": state.locale = 9; break;
                case "ru": state.locale = 10; break;
                case "it": state.locale = 11; break;
                case "pl": state.locale = 12; break;
                case "tr": state.locale = 13; break;
                case "uk": state.locale = 14; break;
                default: state.locale = 0; break;
            }
            Publish();
        }

        /// <summary>
        /// Records a mark with id 0 at the current uptime and leaves the context dirty, so the next
        /// Tick publishes if nothing else does sooner.
        /// </summary>
        private void Mark(DiagnosticDomain domain, DiagnosticStage stage)
        {
            Collector.Mark(UptimeMs, domain, stage, 0);
            _dirty = true;
        }

        /// <summary>
        /// Stamps the observation time and keeps _dirty set when the collector returns false, so
        /// Tick retries with the same context.
        /// </summary>
        private void Publish()
        {
            _state.observedMs = UptimeMs;
            _dirty = !Collector.Publish(_platform.Environment, _state, _platform.GraphicsIncident);
        }

        /// <summary>
        /// Saturating increment used for screen generations.
        /// </summary>
        private static int NextScreenGeneration(int current) { return current == int.MaxValue ? current : current + 1; }

        /// <summary>
        /// Repeated calls do nothing. Unsubscribing a handler that was never added, as after a
        /// failed constructor, has no effect.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
            Application.lowMemory -= OnLowMemory;
            Application.focusChanged -= OnFocusChanged;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
            _fontObserver?.Dispose();
        }
    }

    /// <summary>
    /// Reports one VideoPlayer's playback lifecycle as a media operation. Its static counters are
    /// shared by all instances. _observers caps live observers at 8, and _active counts players
    /// between Begin and Stop. _generation rises on each Begin and Stop and saturates at
    /// int.MaxValue.
    /// </summary>
    internal sealed class ErrorDiagnosticVideoObserver : IDisposable
    {
        private const int MaximumObservers = 8;
        private static int _observers;
        private static int _active;
        private static int _generation;
        private readonly UnityEngine.Video.VideoPlayer _player;
        private readonly int _resourceId;
        private DiagnosticOperationToken _operation;
        private bool _isActive;
        private bool _disposed;
        private bool _firstFrame;

        /// <summary>
        /// Runs when Unity registers subsystems at startup and clears the shared counters, so
        /// values from an earlier play session are not carried over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { _observers = _active = _generation = 0; }

        /// <summary>
        /// Returns null when public capture is off, the player is null, eight observers are live or
        /// construction throws, so callers must handle null.
        /// </summary>
        internal static ErrorDiagnosticVideoObserver TryCreate(UnityEngine.Video.VideoPlayer player, int productOwnerId)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled || player == null || _observers >= MaximumObservers) return null;
            try { return new ErrorDiagnosticVideoObserver(player, productOwnerId); }
            catch { return null; }
        }

        private ErrorDiagnosticVideoObserver(UnityEngine.Video.VideoPlayer player, int resourceId)
        {
            _player = player;
            _resourceId = resourceId;
            // Counted before subscribing, so the decrement in Dispose on the failure path keeps
            // the count balanced.
            _observers++;
            try
            {
                _player.prepareCompleted += OnPrepared;
                _player.started += OnStarted;
                _player.errorReceived += OnError;
                _player.frameReady += OnFrame;
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Starts a new playback operation. It counts this observer as active only once, rearms
        /// first-frame reporting, takes a new generation and records the given stage under a fresh
        /// token.
        /// </summary>
        internal void Begin(DiagnosticStage stage)
        {
            if (_disposed) return;
            if (!_isActive) { _isActive = true; _active++; }
            _firstFrame = false;
            if (_generation < int.MaxValue) _generation++;
            _operation = ErrorDiagnostics.Begin(DiagnosticDomain.Media, DiagnosticOperationKind.VideoPlayback, 0, _generation, _resourceId);
            Observe(stage);
        }

        internal void Observe(DiagnosticStage stage)
        {
            if (_disposed || !_isActive) return;
            // Advances the token to this stage, marks it and republishes video state with the
            // shared counts.
            _operation = _operation.At(stage, 0, -1, -1);
            ErrorDiagnostics.Mark(_operation);
            ErrorDiagnostics.VideoState(_active, _generation, stage);
        }

        /// <summary>
        /// Marks Stop while still active, then leaves the active count, takes a new generation and
        /// publishes state again. With one active player, this second VideoState reports 0 active.
        /// </summary>
        internal void Stop()
        {
            if (_disposed || !_isActive) return;
            Observe(DiagnosticStage.Stop);
            _isActive = false;
            _active = Math.Max(0, _active - 1);
            if (_generation < int.MaxValue) _generation++;
            ErrorDiagnostics.VideoState(_active, _generation, DiagnosticStage.Stop);
        }

        private void OnPrepared(UnityEngine.Video.VideoPlayer player) { Observe(DiagnosticStage.Prepared); }
        private void OnStarted(UnityEngine.Video.VideoPlayer player) { Observe(DiagnosticStage.Play); }
        private void OnError(UnityEngine.Video.VideoPlayer player, string ignoredMessage) { Observe(DiagnosticStage.Failed); }
        /// <summary>
        /// Reports only the first frame after each Begin.
        /// </summary>
        private void OnFrame(UnityEngine.Video.VideoPlayer player, long ignoredIndex)
        {
            if (_firstFrame) return;
            _firstFrame = true;
            Observe(DiagnosticStage.FirstFrame);
        }

        /// <summary>
        /// Stops first, so the shared active count drops before the instance counts as disposed.
        /// Failures while removing handlers are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            _disposed = true;
            _observers = Math.Max(0, _observers - 1);
            if (_player == null) return;
            try
            {
                _player.prepareCompleted -= OnPrepared;
                _player.started -= OnStarted;
                _player.errorReceived -= OnError;
                _player.frameReady -= OnFrame;
            }
            catch { }
        }
    }
}
