/*
 * Arbitrates Unity's global time scale between pause requests and speed requests. The first pause
 * source mutes the map-object and player mixer groups and stops time. Only removing the last
 * source restores the audio and the most recently requested speed. SetTimeScale during a pause
 * only records the speed for later.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameState
{
    public class ZALRALIATimeScale : System.IDisposable
    {
        public const float DefaultTimeScale = 1f;

        /// <summary>
        /// Because this is a set, pausing twice with the same source counts once and needs only one
        /// ExitPause.
        /// </summary>
        private readonly HashSet<IPauseSource> _pauseSources = new();
        private float _requestedTimeScale = DefaultTimeScale;
        private static readonly string[] PauseMuteVolumeParamNames =
        {
            "MapObjectsVolume",
            "PlayerVolume",
        };

        public static bool IsPausing()
        {
            return UnityEngine.Time.timeScale <= 0f;
        }

        public void InitializeForGameplay()
        {
            _pauseSources.Clear();
            _requestedTimeScale = DefaultTimeScale;
            UnityEngine.Time.timeScale = DefaultTimeScale;
        }

        /// <summary>
        /// Returns the unscaled delta time suitable for pause-aware timers and animations.
        /// </summary>
        public float GetPauseAwareUnscaledDeltaTime()
        {
            // Returns zero only when a pause source is held and time is actually stopped; a zero
            // scale set elsewhere with no source still returns unscaled delta.
            return _pauseSources.Count > 0 && IsPausing()
                ? 0f
                : UnityEngine.Time.unscaledDeltaTime;
        }

        public void Pause(IPauseSource source)
        {
            // Checked before adding, so nested pauses mute only once.
            if (_pauseSources.Count <= 0)
            {
                Sounds.AudioMixerMuteController.Mute(PauseMuteVolumeParamNames);
            }

            _pauseSources.Add(source);
            if (UnityEngine.Time.timeScale > 0f)
            {
                UnityEngine.Time.timeScale = 0f;
            }
        }

        public void ExitPause(IPauseSource source)
        {
            // Unknown or already-removed sources are ignored, so extra calls cannot unpause early.
            if (!_pauseSources.Remove(source))
            {
                return;
            }

            if (_pauseSources.Count > 0)
            {
                return;
            }

            Sounds.AudioMixerMuteController.Restore(PauseMuteVolumeParamNames);
            UnityEngine.Time.timeScale = _requestedTimeScale;
        }

        public void Dispose()
        {
            _pauseSources.Clear();
            // Restores every muted group and resets to normal speed regardless of outstanding
            // pauses.
            Sounds.AudioMixerMuteController.RestoreAll();
            _requestedTimeScale = DefaultTimeScale;
            UnityEngine.Time.timeScale = DefaultTimeScale;
        }

        public void SetTimeScale(float timeScale)
        {
            _requestedTimeScale = timeScale;

            if (_pauseSources.Count > 0)
            {
                return;
            }

            // If time is stopped without a registered source, it stays stopped, though the
            // requested speed is still stored.
            if (UnityEngine.Time.timeScale <= 0f)
            {
                return;
            }

            UnityEngine.Time.timeScale = timeScale;
        }
    }
}
