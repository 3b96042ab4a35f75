// Stand-in for Unity (UnityEngine core): Application (paths from settings, quit recording, log events).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;

        public static string persistentDataPath
        {
            get
            {
                // The path comes from an environment variable or a fixed folder in the user
                // profile, unlike Unity, which builds it per platform from the company and product
                // names.
                var p = Environment.GetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "game-standin", "persistent");
                try { Directory.CreateDirectory(p); } catch (Exception) { }
                return p;
            }
        }
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string version { get { var v = Environment.GetEnvironmentVariable("GAME_APP_VERSION"); return string.IsNullOrEmpty(v) ? "1.0.0" : v; } }
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => (Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Game") ?? Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).ManifestModule.ModuleVersionId.ToString("N");
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; private set; } = true;
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static void OpenURL(string url)
        {
            // The URL is only recorded and logged, while Unity's Application.OpenURL hands it to
            // the operating system to open.
            EngineLoop.RecordOpenedUrl(url);
            Debug.Log("Application.OpenURL: " + url);
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (EngineLoop.HasQuit || EngineLoop.Quitting) return;
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    bool ok = true;
                    try { ok = f(); } catch (Exception e) { Debug.LogException(e); }
                    if (!ok) return;
                }
            EngineLoop.Quitting = true;
            EngineLoop.ExitCode = exitCode;
            Lifecycle.Broadcast("OnApplicationQuit", null);
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            EngineLoop.HasQuit = true;
        }

        internal static void RaiseLog(string msg, string stack, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(msg, stack, type); } catch (Exception) { }
            if (EngineLoop.IsMainThread)
            {
                var h = logMessageReceived;
                if (h == null || s_inLogCallback) return;
                s_inLogCallback = true;
                try { h(msg, stack, type); } catch (Exception) { } finally { s_inLogCallback = false; }
            }
        }
        [ThreadStatic] static bool s_inLogCallback;

        internal static void SetFocus(bool focused)
        {
            if (isFocused == focused) return;
            isFocused = focused;
            Lifecycle.Broadcast("OnApplicationFocus", focused);
            focusChanged?.Invoke(focused);
        }
        internal static void RaiseLowMemory() => lowMemory?.Invoke();
    }
}
