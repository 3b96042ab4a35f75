// Stand-in for Unity (UnityEngine core): core enums and small interfaces.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only None and two combined values are declared; Unity also defines the single flags they
        /// combine.
        /// </summary>
        None = 0, DontSave = 52, HideAndDontSave = 61
    }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum Space { World = 0, Self = 1 }
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16
    }
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.Windows
{
    public static class CrashReporting
    {
        public static string crashReportFolder => System.IO.Path.Combine(Application.persistentDataPath, "CrashReports");
    }
}
