// Stand-in for Steamworks.NET: an app-store stand-in (Init succeeds, the app is not owned unless a test says so, language/beta from settings).
using System;

namespace Steamworks
{
    [Serializable]
    public struct AppId_t : IEquatable<AppId_t>, IComparable<AppId_t>
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
        public override bool Equals(object other) => other is AppId_t id && this == id;
        public override int GetHashCode() => m_AppId.GetHashCode();
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public int CompareTo(AppId_t other) => m_AppId.CompareTo(other.m_AppId);
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => !(x == y);
        public static explicit operator AppId_t(uint value) => new AppId_t(value);
        public static explicit operator uint(AppId_t that) => that.m_AppId;
    }

    public static class SteamAPI
    {
        internal static bool Initialized { get; private set; }

        static SteamAPI()
        {
            UnityEngine.EngineLoop.Resetting += () => Initialized = false;
        }

        // The stand-in never relaunches the game through a Steam client.
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

        public static bool Init()
        {
            Initialized = true;
            return true;
        }

        // Delivers the results queued by SteamUserStats and SteamUser (SteamUserStats.cs).
        public static void RunCallbacks()
        {
            SteamCallbackQueue.Dispatch();
        }

        public static void Shutdown()
        {
            Initialized = false;
        }
    }

    public static class SteamApps
    {
        public static bool BIsSubscribedApp(AppId_t appID)
        {
            RequireInit();
            return SteamStandIn.Owned;
        }

        public static int GetAppBuildId()
        {
            RequireInit();
            return 0;
        }

        // Beta name from the STEAM_BETA environment variable; unset or empty means the default branch.
        public static bool GetCurrentBetaName(out string pchName, int cchNameBufferSize)
        {
            RequireInit();
            string beta = Environment.GetEnvironmentVariable("STEAM_BETA");
            if (string.IsNullOrEmpty(beta) || cchNameBufferSize <= 0)
            {
                pchName = string.Empty;
                return false;
            }
            // The name goes through a UTF-8 buffer of cchNameBufferSize bytes including the terminator.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(beta);
            int length = Math.Min(bytes.Length, cchNameBufferSize - 1);
            while (length > 0 && length < bytes.Length && (bytes[length] & 0xC0) == 0x80) length--;
            pchName = System.Text.Encoding.UTF8.GetString(bytes, 0, length);
            return true;
        }

        // Language from the STEAM_LANGUAGE environment variable, default "english".
        public static string GetCurrentGameLanguage()
        {
            RequireInit();
            string language = Environment.GetEnvironmentVariable("STEAM_LANGUAGE");
            return string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
        }

        private static void RequireInit()
        {
            if (!SteamAPI.Initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    // The stand-in's one switch: ownership of the app. Only a test's own call may set it.
    public static class SteamStandIn
    {
        internal static bool Owned { get; private set; }

        // A test's ownership ends with the engine reset that ends the test.
        static SteamStandIn()
        {
            UnityEngine.EngineLoop.Resetting += () => Owned = false;
        }

        public static void SetOwnedForTests(bool owned)
        {
            Owned = owned;
        }
    }
}
