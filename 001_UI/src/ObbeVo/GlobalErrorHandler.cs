/*
 * Installs process-wide handlers before the first scene loads, catching unhandled exceptions,
 * unobserved task exceptions and engine log errors. Each error writes the latest message to
 * error_log.txt under the persistent data root and then tries to recover. Recovery ends the
 * current run as interrupted and returns to the Title scene. It quits the application instead when
 * already on Title or when the scene switch fails. A static flag lets only one recovery run at a
 * time, and LoadErrorLog and ClearErrorLog let other code read and remove the saved log.
 */
using Cysharp.Threading.Tasks;
using Scene.Initializer;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utility.SaveData;

namespace ObbeVo
{
    public class GlobalErrorHandler : MonoBehaviour
    {
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically. It stays 1 after a path that quits, so later
        /// errors skip recovery.
        /// </summary>
        static int _isHandlingError;
        const string ErrorLogFileName = "error_log.txt";
        /// <summary>
        /// Set in Initialize, or lazily by GetErrorLogPath if that is called first.
        /// </summary>
        static string _errorLogPath;


        /// <summary>
        /// Runs once before the first scene loads, so errors raised during scene startup are
        /// already routed here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            _errorLogPath = System.IO.Path.Combine(
                ApplicationStorageContext.PersistentDataRoot,
                ErrorLogFileName);

            // コードのバグ
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // エンジンが出したエラーもここで捕獲する
            Application.logMessageReceived += OnLogMessageReceived;

            // 非同期処理(Task)のエラーも
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                // A terminating exception gets only a synchronous file write, since the process is
                // ending.
                if (e.IsTerminating)
                {
                    // ゲームが、今 死にます
                    SaveErrorLog(ex.ToString());
                }
                else
                {
                    HandleError(ex.ToString()).Forget();
                }
            }
        }

        static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            HandleError(e.Exception.ToString()).Forget();
            // Marks the exception as handled after recovery has been queued.
            e.SetObserved();
        }

        static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            // 例外(Exception) と エラー(Error) だけ拾う
            if (type == LogType.Exception || type == LogType.Error)
            {
                HandleError($"[Exception] {condition}\n{stackTrace}").Forget();
            }
        }

        static async UniTaskVoid HandleError(string message)
        {
            // While a boot session is active, the failure is recorded on it and logged, without
            // touching the re-entry flag or changing scenes.
            var bootSession = BootLoadSession.Current;
            if (bootSession != null)
            {
                bootSession.RecordFailure(
                    "Engine exception during startup",
                    new Exception("See Player.log for the original engine exception."));
                SaveErrorLog(message);
                return;
            }

            // Atomic swap: the first caller sees 0 and continues, and any caller while the flag is
            // 1 returns.
            if (Interlocked.Exchange(ref _isHandlingError, 1) != 0)
            {
                return;
            }

            // Captured before the log write and the thread switch, so the run's end time is the
            // moment of detection.
            var errorDetectedAtUtc = DateTimeOffset.UtcNow;

            SaveErrorLog(message);

            // The events can arrive off the main thread, and the scene and game-state calls below
            // run on it.
            await UniTask.SwitchToMainThread();

            // An error on the title screen quits instead of reloading the title.
            if (SceneManager.GetActiveScene().name == "Title")
            {
                QuitGame();
                return;
            }

            try
            {
                try
                {
                    // Unity's bool test on the manager also treats a destroyed instance as absent.
                    var gameStateRuntime = GameState.GameStateManager.Instance;
                    var elapsedGameplaySeconds = gameStateRuntime
                        ? gameStateRuntime.GetElapsedGameplaySeconds()
                        : (double?)null;
                    if (gameStateRuntime)
                    {
                        await gameStateRuntime
                            .RequestEnd(
                                RunHistory.GameEndReason.Interrupted,
                                errorDetectedAtUtc)
                            .Completion;
                    }
                    else
                    {
                        // Without a manager, the recorder finalizes the active run directly. The
                        // elapsed time is null here, since it is read only from the manager.
                        await RunHistory.RunRecordingRuntime
                            .RequestFinalizeActiveRun(
                                RunHistory.GameEndReason.Interrupted,
                                elapsedGameplaySeconds,
                                finalStatsSnapshot: null,
                                endedAtUtc: errorDetectedAtUtc)
                            .Completion;
                    }
                }
                catch (Exception finalizationError)
                {
                    Debug.LogWarning(
                        "[GlobalErrorHandler] Run recovery did not complete: " +
                        finalizationError.Message);
                }

                await SceneManager.LoadSceneAsync("Title").ToUniTask();

                // Quits if the load finished but Title is still not the active scene.
                if (SceneManager.GetActiveScene().name != "Title")
                {
                    QuitGame();
                    return;
                }

                // Cleared only after a successful return to Title, so the next error can recover
                // again.
                Interlocked.Exchange(ref _isHandlingError, 0);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[GlobalErrorHandler] シーン遷移失敗: {ex.Message}");
                QuitGame();
            }
        }

        static void QuitGame()
        {
            // ゲームを強制終了
            Application.Quit();
        }

        static void SaveErrorLog(string message)
        {
            var logPath = _errorLogPath;
            if (string.IsNullOrWhiteSpace(logPath))
            {
                return;
            }

            try
            {
                // WriteAllText replaces the file, so it keeps only the latest message, stamped in
                // local time; a failed write only logs a warning.
                System.IO.File.WriteAllText(logPath, $"[{System.DateTime.Now}] {message}");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"ログ書き出し失敗: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when no log file exists.
        /// </summary>
        public static string LoadErrorLog()
        {
            string path = GetErrorLogPath();
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            return System.IO.File.ReadAllText(path);
        }

        public static void ClearErrorLog()
        {
            string path = GetErrorLogPath();
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }

        static string GetErrorLogPath()
        {
            if (!string.IsNullOrWhiteSpace(_errorLogPath))
            {
                return _errorLogPath;
            }

            _errorLogPath = System.IO.Path.Combine(
                ApplicationStorageContext.PersistentDataRoot,
                ErrorLogFileName);
            return _errorLogPath;
        }


    }
}
