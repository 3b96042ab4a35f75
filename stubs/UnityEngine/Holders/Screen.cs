// Stand-in for Unity (UnityEngine core): Screen, Display, Resolution, QualitySettings and Cursor as plain values (one 1920x1080 monitor).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }

    public class Display
    {
        internal Display(int w, int h) { systemWidth = w; systemHeight = h; }
        public int systemWidth { get; }
        public int systemHeight { get; }
        public static Display[] displays { get; } = { new Display(Screen.MonitorWidth, Screen.MonitorHeight) };
        public static Display main => displays[0];
    }

    public static class Screen
    {
        internal const int MonitorWidth = 1920, MonitorHeight = 1080;
        static int _width = MonitorWidth, _height = MonitorHeight;

        public static int width => _width;
        public static int height => _height;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = MonitorWidth, height = MonitorHeight };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = MonitorWidth, height = MonitorHeight },
        };

        /// <summary>
        /// Width and height change at once here, while Unity applies a new resolution only after
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) _width = width;
            if (height > 0) _height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            if (displayLayout == null) throw new System.ArgumentNullException(nameof(displayLayout));
            displayLayout.Clear();
            displayLayout.Add(new DisplayInfo { width = MonitorWidth, height = MonitorHeight, name = "Display 1" });
        }

        /// <summary>
        /// Nothing moves here: the returned operation is already done, while Unity moves the window
        /// asynchronously.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorLockMode { None = 0 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}
