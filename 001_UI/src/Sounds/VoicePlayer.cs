/*
 * Plays voice clips loaded through Addressables on the required AudioSource. Each loaded clip is
 * cached by address, and its handle is kept until the component is destroyed. Each accepted play,
 * stop, disable or destroy bumps a request counter, and an async load starts playback only if the
 * counter is unchanged, so the latest call wins. Start and stop go out through the
 * VoiceStarted/VoiceStopped events and as snapshots on an R3 observable, and Update notices a clip
 * ending on its own. Loads and plays are wrapped in diagnostic operations that record clip format
 * details and failures.
 */
using Cysharp.Threading.Tasks;
using R3;
using Sounds.Scene;
using System;
using System.Collections.Generic;
using System.Threading;
using Telemetry;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class VoicePlayer : MonoBehaviour
    {
        /// <summary>
        /// Awake and RefreshMixerGroup both prefer this group. When it is empty, only
        /// RefreshMixerGroup falls back to the registered mixer.
        /// </summary>
        [SerializeField]
        private AudioMixerGroup _voiceMixerGroup;

        /// <summary>
        /// Maps an address to its loaded clip. Only successful loads are stored, so a failed
        /// address is retried on its next request.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _cache = new();
        /// <summary>
        /// Handles for the cached clips, released together in OnDestroy. Handles from failed loads
        /// are released at once and never added here.
        /// </summary>
        private readonly List<AsyncOperationHandle<AudioClip>> _handles = new();
        private readonly Subject<VoicePlaybackSnapshot> _playbackChanged = new();
        private AudioSource _audioSource;
        public event Action<string> VoiceStarted;
        public event Action VoiceStopped;
        /// <summary>
        /// Pending loads compare their captured value against this counter and drop their clip if
        /// it has moved on.
        /// </summary>
        private int _playRequestVersion;
        private bool _isDestroyed;
        /// <summary>
        /// Counts clips actually started, so subscribers can tell a replay of the same voice id
        /// from the earlier one.
        /// </summary>
        private long _playbackSession;
        private string _playingVoiceId;
        private bool _playing;
        public Observable<VoicePlaybackSnapshot> PlaybackChanged => _playbackChanged;
        /// <summary>
        /// Playback time is reported only while playing and while the AudioSource still exists,
        /// otherwise 0.
        /// </summary>
        public VoicePlaybackSnapshot CurrentPlayback => new VoicePlaybackSnapshot(
            _playbackSession,
            _playingVoiceId,
            _playing,
            _playing && _audioSource
                ? _audioSource.time
                : 0f
        );

        private void Update()
        {
            // Catches a clip that finished by itself. The AudioListener.pause check keeps a global
            // listener pause from being reported as a stop.
            if (_playing && _audioSource && !_audioSource.isPlaying && !AudioListener.pause)
                PublishStopped();
        }

        private void PublishStopped()
        {
            // Always publishes a snapshot and raises VoiceStopped, even when nothing was playing,
            // so Play and Stop emit a stopped snapshot unconditionally.
            _playing = false;
            _playbackChanged.OnNext(CurrentPlayback);
            VoiceStopped?.Invoke();
        }

        private void OnDisable()
        {
            // Invalidates any load still in flight, so its clip is dropped instead of playing
            // after re-enable.
            _playRequestVersion++;
            if (!_playing) return;
            _audioSource.Stop();
            PublishStopped();
        }

        void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
            // Only the serialized group is applied here. The registry fallback happens only
            // through RefreshMixerGroup.
            if (_voiceMixerGroup != null)
                _audioSource.outputAudioMixerGroup = _voiceMixerGroup;
        }

        public void RefreshMixerGroup()
        {
            if (_audioSource == null)
                _audioSource = GetComponent<AudioSource>();
            // The serialized group wins. Otherwise the first registry group matching "Voice" is
            // used, and null is assigned if no mixer is registered or none matches.
            _audioSource.outputAudioMixerGroup = _voiceMixerGroup != null
                ? _voiceMixerGroup
                : FindVoiceMixerGroup();
        }

        // audioIdで音声ファイルを再生する
        public void Play(string voiceId)
        {
            if (string.IsNullOrWhiteSpace(voiceId)) return;
            // A later Play or Stop changes the counter after this capture, so this request's clip
            // is discarded when it arrives.
            var requestVersion = ++_playRequestVersion;
            // The previous voice stops right away, not once the new clip has loaded, so a slow or
            // failed load leaves silence.
            _audioSource.Stop();
            PublishStopped();
            PlayAsync(voiceId, requestVersion).Forget();
        }

        public void Play(int voiceId)
        {
            // Example: 12 plays the address from VoicePlayerConfig.GetAddress, the prefix followed
            // by "012".
            Play(VoicePlayerConfig.GetAddress(voiceId));
        }

        public void PlayRandom(params string[] voiceIds)
        {
            if (voiceIds == null || voiceIds.Length == 0) return;
            // Random.Range with int bounds excludes the max, so any index from 0 to Length-1 can
            // be picked.
            Play(voiceIds[UnityEngine.Random.Range(0, voiceIds.Length)]);
        }

        // 長めのアセットを先読みしてキャッシュに乗せておく（都度ロードでの瞬断を防ぐ）
        public async UniTask PreloadAsync(CancellationToken ct, params string[] voiceIds)
        {
            if (voiceIds == null || voiceIds.Length == 0) return;
            foreach (var id in voiceIds)
            {
                // Cancellation is checked between clips, not during a load. A cancelled preload
                // keeps whatever was already cached.
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Loads run one after another. A failed id is skipped quietly because
                // LoadClipAsync returns null instead of throwing.
                await LoadClipAsync(id);
            }
            ct.ThrowIfCancellationRequested();
        }

        public async UniTask PlayAndWaitAsync(string voiceId, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(voiceId)) return;
            var requestVersion = ++_playRequestVersion;
            _audioSource.Stop();
            PublishStopped();

            var clip = await LoadClipAsync(voiceId);
            // Returns without waiting if the clip failed to load, the component was destroyed, or
            // a newer request replaced this one.
            if (_isDestroyed || clip == null || requestVersion != _playRequestVersion)
                return;

            PlayClip(voiceId, clip);

            // The wait is the clip length in unscaled time, so Time.timeScale has no effect. It
            // does not end early if Stop or another Play cuts the voice off, and cancelling ct
            // throws OperationCanceledException.
            await UniTask.Delay(
                TimeSpan.FromSeconds(clip.length),
                DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update,
                ct
            );
        }

        public UniTask PlayRandomAndWaitAsync(
            CancellationToken ct,
            params string[] voiceIds)
        {
            if (voiceIds == null || voiceIds.Length == 0) return UniTask.CompletedTask;
            return PlayAndWaitAsync(voiceIds[UnityEngine.Random.Range(
                0,
                voiceIds.Length
            )], ct);
        }

        public void PlayRandom(params int[] voiceIds)
        {
            if (voiceIds == null || voiceIds.Length == 0) return;
            Play(voiceIds[UnityEngine.Random.Range(0, voiceIds.Length)]);
        }

        /// <summary>
        /// 再生停止
        /// </summary>
        public void Stop()
        {
            // Bumping the version makes any pending load discard its clip instead of starting
            // after the stop.
            _playRequestVersion++;
            _audioSource.Stop();
            PublishStopped();
        }

        private async UniTaskVoid PlayAsync(string voiceId, int requestVersion)
        {
            var clip = await LoadClipAsync(voiceId);
            if (_isDestroyed || clip == null || requestVersion != _playRequestVersion)
                return;
            PlayClip(voiceId, clip);
        }

        private void PlayClip(string voiceId, AudioClip clip)
        {
            // The generation is the current request version. Math.Max keeps it non-negative once
            // the counter wraps past int.MaxValue.
            var op = ObserveClip(ErrorDiagnostics.Begin(
                DiagnosticDomain.Media,
                DiagnosticOperationKind.VoicePlay,
                generation: Math.Max(0, _playRequestVersion)
            ), clip, DiagnosticStage.Play);
            using var scope = ErrorDiagnostics.Enter(op);
            try
            {
                _audioSource.Stop();
                _audioSource.clip = clip;
                _audioSource.Play();
                // Session, id and flag are set before publishing, so both the snapshot and
                // VoiceStarted handlers see the new playback.
                _playbackSession++;
                _playingVoiceId = voiceId;
                _playing = true;
                _playbackChanged.OnNext(CurrentPlayback);
                VoiceStarted?.Invoke(voiceId);
                ErrorDiagnostics.Complete(op, DiagnosticStage.Complete);
            }
            catch (Exception exception)
            {
                // Failures while starting playback or inside VoiceStarted handlers are recorded on
                // the operation and then rethrown.
                ErrorDiagnostics.RememberException(op, exception);
                throw;
            }
        }

        private static DiagnosticOperationToken ObserveClip(
            DiagnosticOperationToken operation,
            AudioClip clip,
            DiagnosticStage stage)
        {
            try
            {
                // Packs the clip format into one int: bit 0 marks a clip as present, loadType
                // starts at bit 4, and the channel count, capped at 32, starts at bit 8. Example:
                // a Streaming (2) stereo clip gives 2<<4 | 2<<8 | 1 = 32 + 512 + 1 = 545.
                var flags = clip
                    ? (int)clip.loadType << 4 | Math.Min(32, clip.channels) << 8 | 1
                    : 0;
                var frequency = clip ? clip.frequency : -1;
                var loadState = clip ? (int)clip.loadState : -1;
                var observed = operation.At(stage, flags, frequency, loadState);
                ErrorDiagnostics.Mark(observed);
                return observed;
            }
            catch
            {
                // If reading the clip or marking fails, this still returns a token at the
                // requested stage, with the same values used for a missing clip.
                return operation.At(stage, 0, -1, -1);
            }
        }

        private static AudioMixerGroup FindVoiceMixerGroup()
        {
            var mixer = AudioMixerRegistry.GetAudioMixer();
            if (mixer == null) return null;

            // Several groups can match the path, and only the first is used.
            var groups = mixer.FindMatchingGroups("Voice");
            if (groups == null || groups.Length == 0) return null;
            return groups[0];
        }

        private async UniTask<AudioClip> LoadClipAsync(string address)
        {
            var loadOperation = ErrorDiagnostics.Begin(
                DiagnosticDomain.Media,
                DiagnosticOperationKind.VoiceLoad,
                generation: Math.Max(0, _playRequestVersion)
            );
            // A cache hit skips Addressables entirely but still records a completed load
            // diagnostic.
            if (_cache.TryGetValue(address, out var cached))
            {
                loadOperation = ObserveClip(
                    loadOperation,
                    cached,
                    DiagnosticStage.Load
                );
                ErrorDiagnostics.Complete(loadOperation, DiagnosticStage.Complete);
                return cached;
            }

            var handle = default(AsyncOperationHandle<AudioClip>);
            try
            {
                loadOperation = loadOperation.At(DiagnosticStage.HandleIssued);
                using (ErrorDiagnostics.Enter(loadOperation))
                    handle = Addressables.LoadAssetAsync<AudioClip>(address);
                var clip = await handle;
                loadOperation = ObserveClip(
                    loadOperation,
                    clip,
                    DiagnosticStage.AwaitResumed
                );

                // A component destroyed during the load has already released its cached handles,
                // so this handle is released here instead of being cached.
                if (_isDestroyed)
                {
                    Addressables.Release(handle);
                    ErrorDiagnostics.Complete(loadOperation, DiagnosticStage.Released);
                    return null;
                }

                // A failed load is released and not cached, so the next request for this address
                // tries again.
                if (handle.Status != AsyncOperationStatus.Succeeded || clip == null)
                {
                    ErrorTelemetryRuntime.CaptureObservedFailure(
                        "Voice asset load failed.",
                        handle.OperationException,
                        loadOperation
                    );
                    Addressables.Release(handle);
                    ErrorDiagnostics.Mark(loadOperation.At(DiagnosticStage.Released));
                    return null;
                }

                // Two overlapping loads of the same address both reach this line. The later one
                // overwrites the cache entry, and both handles are kept for release.
                _cache[address] = clip;
                _handles.Add(handle);
                ErrorDiagnostics.Complete(loadOperation, DiagnosticStage.Complete);
                return clip;
            }
            catch (Exception exception)
            {
                // Exceptions are not rethrown. Callers only see a null clip, which the play paths
                // treat as nothing to play.
                ErrorDiagnostics.RememberException(loadOperation, exception);
                ErrorTelemetryRuntime.CaptureObservedFailure(
                    "Voice asset load failed.",
                    exception,
                    loadOperation
                );
                // The handle is still default if LoadAssetAsync itself threw, so it is released
                // only when valid.
                if (handle.IsValid()) Addressables.Release(handle);
                ErrorDiagnostics.Mark(loadOperation.At(DiagnosticStage.Released));
                return null;
            }
        }

        void OnDestroy()
        {
            // The handle count is recorded before the handles are released below.
            var unloadOperation = ErrorDiagnostics.Begin(
                DiagnosticDomain.Media,
                DiagnosticOperationKind.VoiceLoad,
                generation: Math.Max(0, _playRequestVersion)
            ).At(DiagnosticStage.Unload, 0, _handles.Count, -1);
            var unloadScope = ErrorDiagnostics.Enter(unloadOperation);
            try
            {
                // Setting the flag first makes loads still awaiting release their own handle
                // instead of adding it to the list cleared below.
                _isDestroyed = true;
                _playRequestVersion++;
                // The final stopped snapshot is published before the subject is disposed, so
                // subscribers receive it.
                PublishStopped();
                _playbackChanged.Dispose();
                // Each cached clip's handle is released, and the cache is cleared with them so no
                // released clip is handed out again.
                foreach (var handle in _handles)
                    Addressables.Release(handle);
                _handles.Clear();
                _cache.Clear();
            }
            finally
            {
                unloadScope.Dispose();
            }
        }
    }
}
