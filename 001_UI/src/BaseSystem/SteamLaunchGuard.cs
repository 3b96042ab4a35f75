/*
 * Gates startup on Steam for builds that have an app id. TryInitializeForLaunch lets Steam
 * relaunch the game if needed, starts the Steam API, registers a per-frame callback pump, checks
 * that the user owns the app, then starts telemetry and stats. A failure after the API has started
 * shuts it down; any failure calls Application.Quit and returns false. Shutdown runs once, guarded
 * by the initialized flag, whether it comes from quitting, a callback exception or a failed check,
 * and it notifies SteamApiShuttingDown subscribers first.
 */
using Cysharp.Threading.Tasks;
using Steamworks;
using System;
using Telemetry;
using UnityEngine;

namespace BaseSystem
{
    public static class SteamLaunchGuard
    {
        private static bool _isSteamInitialized = false;
        private static string _currentGameLanguage = null;
        private static SteamCallbackPump _callbackPump = null;
        internal static event Action SteamApiShuttingDown;

        public static bool IsSteamInitialized => _isSteamInitialized;

        /// <summary>
        /// After a successful launch, further calls return true at once; builds without an app id
        /// also return true without touching Steam.
        /// </summary>
        internal static bool TryInitializeForLaunch()
        {
            if (_isSteamInitialized)
            {
                return true;
            }

            var buildType = BuildDefinition.CurrentBuild;
            if (!BuildDefinition.RequiresSteamLaunch(buildType))
            {
                return true;
            }

            var currentSteamAppId = BuildDefinition.GetSteamAppId(buildType);
            var appId = new AppId_t(currentSteamAppId);
            // True means Steam will start the game itself, so this process quits.
            if (SteamAPI.RestartAppIfNecessary(appId))
            {
                QuitApplication();
                return false;
            }

            if (!SteamAPI.Init())
            {
                QuitApplication();
                return false;
            }

            // Set before the pump is created so that ShutdownSteamApi, which does nothing while
            // the flag is false, still shuts the API down if the pump fails.
            _isSteamInitialized = true;
            if (!TryCreateCallbackPump())
            {
                ShutdownSteamApi();
                QuitApplication();
                return false;
            }

            Application.quitting += ShutdownSteamApi;

            // Language, telemetry and stats are set up only for a subscribed user; anyone else
            // gets shutdown and quit.
            if (SteamApps.BIsSubscribedApp(appId))
            {
                _currentGameLanguage = SteamApps.GetCurrentGameLanguage();
                SteamTelemetryRuntimeBootstrap.InitializeAfterSteamLaunch();
                SteamStatsRecorder.InitializeSteamRuntime();
                return true;
            }

            ShutdownSteamApi();
            QuitApplication();
            return false;
        }

        /// <summary>
        /// False before launch, after shutdown, or when Steam reported a blank language; the out
        /// value is set either way.
        /// </summary>
        internal static bool TryGetCurrentGameLanguage(out string language)
        {
            language = _currentGameLanguage;
            return _isSteamInitialized && !string.IsNullOrWhiteSpace(language);
        }

        private static bool TryCreateCallbackPump()
        {
            if (_callbackPump != null)
            {
                return true;
            }

            try
            {
                _callbackPump = new SteamCallbackPump();
                // UniTask's player loop calls the pump's MoveNext on every Update.
                PlayerLoopHelper.AddAction(PlayerLoopTiming.Update, _callbackPump);
                return true;
            }
            catch
            {
                _callbackPump?.Stop();
                _callbackPump = null;
                return false;
            }
        }

        /// <summary>
        /// Any exception from RunCallbacks shuts Steam down and quits.
        /// </summary>
        internal static void PumpCallbacks()
        {
            if (!_isSteamInitialized)
            {
                return;
            }

            try
            {
                SteamAPI.RunCallbacks();
            }
            catch
            {
                ShutdownSteamApi();
                QuitApplication();
            }
        }

        private static void ShutdownSteamApi()
        {
            if (!_isSteamInitialized)
            {
                _currentGameLanguage = null;
                return;
            }

            // Subscribers run before the flag is cleared and before SteamAPI.Shutdown, so they can
            // still make Steam calls.
            NotifySteamApiShuttingDown();
            _isSteamInitialized = false;
            _currentGameLanguage = null;
            Application.quitting -= ShutdownSteamApi;
            if (_callbackPump != null)
            {
                _callbackPump.Stop();
                _callbackPump = null;
            }

            SteamAPI.Shutdown();
        }

        private static void NotifySteamApiShuttingDown()
        {
            Action handlers = SteamApiShuttingDown;
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch
                {
                    // One failing handler must not interrupt the shutdown.
                }
            }
        }

        private static void QuitApplication()
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Stays in the player loop while MoveNext returns true; it drops out once Stop has been called
    /// or Steam is no longer initialized.
    /// </summary>
    internal sealed class SteamCallbackPump : IPlayerLoopItem
    {
        private bool _isRunning = true;

        public bool MoveNext()
        {
            if (!_isRunning)
            {
                return false;
            }

            SteamLaunchGuard.PumpCallbacks();
            // Checked again after pumping because PumpCallbacks may have shut Steam down during
            // this frame.
            return _isRunning && SteamLaunchGuard.IsSteamInitialized;
        }

        internal void Stop()
        {
            _isRunning = false;
        }
    }
}
