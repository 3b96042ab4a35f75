/*
 * Keeps a hidden component that survives scene changes and writes pending save data off the main
 * thread after a progress save or retry is requested. Any thread may set the request flags. Update
 * checks them each frame, clears them and starts a background write, with at most one write
 * running at a time. A failed write requests a retry with a growing wait. On quit, anything still
 * pending is flushed synchronously.
 */
#nullable enable
using System;
using System.Threading;
using Telemetry;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility.SaveData
{
    internal sealed class SaveDataRetryRuntime : MonoBehaviour
    {
        /// <summary>
        /// Waits after consecutive failures: 0.25 s, 1 s, 2 s, then 5 s for every later failure,
        /// because the index is capped at the last entry.
        /// </summary>
        private static readonly float[] RetryDelaySeconds = { 0.25f, 1f, 2f, 5f };
        private static SaveDataRetryRuntime? _instance;
        /// <summary>
        /// Used as 0-or-1 flags through Interlocked and Volatile, so other threads can set them
        /// without a lock.
        /// </summary>
        private static int _retryRequested;
        private static int _progressRequested;
        private bool _isWriting;
        private int _retryAttempt;
        private float _nextRetryAtRealtime;

        /// <summary>
        /// Clears the statics at subsystem registration, so a new run starts without a stale
        /// instance reference or leftover requests.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            _instance = null;
            Interlocked.Exchange(ref _retryRequested, 0);
            Interlocked.Exchange(ref _progressRequested, 0);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // Unity's bool conversion treats a destroyed component as false, so only a live
            // instance stops a new one from being created.
            if (_instance) return;

            var runtimeObject = new GameObject("SaveDataRetryRuntime")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _instance = runtimeObject.AddComponent<SaveDataRetryRuntime>();
            DontDestroyOnLoad(runtimeObject);
        }

        internal static void RequestRetry()
        {
            Interlocked.Exchange(ref _retryRequested, 1);
        }

        internal static void RequestProgressSave()
        {
            Interlocked.Exchange(ref _progressRequested, 1);
        }

        internal static void AcknowledgeProgressSave()
        {
            Interlocked.Exchange(ref _progressRequested, 0);
        }

        private void Update()
        {
            if (_isWriting) return;
            if (Volatile.Read(ref _retryRequested) == 0 && Volatile.Read(ref _progressRequested) == 0) return;
            // While a retry is pending, nothing is written until its wait time passes, even if a
            // progress save was also requested.
            if (Volatile.Read(ref _retryRequested) != 0 &&
                Time.realtimeSinceStartup < _nextRetryAtRealtime)
            {
                return;
            }

            _isWriting = true;
            // Both flags are cleared before the write starts. A request made during the write
            // therefore stays set and is picked up once _isWriting is false again.
            Interlocked.Exchange(ref _progressRequested, 0);
            Interlocked.Exchange(ref _retryRequested, 0);
            _ = WritePendingAsync();
        }

        private async UniTask WritePendingAsync()
        {
            try
            {
                bool wrotePersistent = await UniTask.RunOnThreadPool(
                    ZalraliaSaveDataAccessor.PersistProgressInBackground);
                // The component may have been destroyed while the background work ran. In that
                // case no retry state is updated.
                if (!this) return;

                if (wrotePersistent && ZalraliaSaveDataAccessor.TryFlushPendingSettings())
                {
                    _retryAttempt = 0;
                }
                else
                {
                    RequestRetry();
                    // Example: a third failure in a row has _retryAttempt 2, so the next try waits
                    // 2 s. The fifth and later failures all wait 5 s.
                    int delayIndex = Mathf.Min(_retryAttempt, RetryDelaySeconds.Length - 1);
                    _nextRetryAtRealtime = Time.realtimeSinceStartup + RetryDelaySeconds[delayIndex];
                    _retryAttempt++;
                }
            }
            catch (Exception exception)
            {
                // An exception drops the retry request. No further write happens until a new
                // request arrives, and _retryAttempt keeps its value.
                Interlocked.Exchange(ref _retryRequested, 0);
                Debug.LogException(exception);
            }
            finally
            {
                if (this) _isWriting = false;
            }
        }

        private void OnApplicationQuit()
        {
            // If no write is running and no request is pending, there is nothing to flush on quit.
            if (!_isWriting &&
                Volatile.Read(ref _retryRequested) == 0 &&
                Volatile.Read(ref _progressRequested) == 0)
            {
                return;
            }

            try
            {
                ZalraliaSaveDataAccessor.TryFlushPendingSaveData();
            }
            catch (Exception exception)
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure(
                    "pending save flush during application quit", exception);
                Debug.LogWarning($"A pending save could not be flushed during application quit.\n{exception}");
            }
        }
    }
}
