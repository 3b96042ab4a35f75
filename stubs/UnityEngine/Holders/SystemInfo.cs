// Stand-in for Unity (UnityEngine core): SystemInfo, GL and GraphicsDeviceType; no graphics device (nothing renders).
using System;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21,
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsDeviceID => 0;
        /// <summary>
        /// Reports the Null device, as Unity does when run without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class GL
    {
        public static void IssuePluginEvent(IntPtr callback, int eventID)
        {
            if (callback == IntPtr.Zero) throw new ArgumentException("Null callback specified.", nameof(callback));
        }
    }
}
