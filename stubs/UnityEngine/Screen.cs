// Stand-in for the Unity engine: Screen and the display types (a 1920x1080, 60 Hz monitor).
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3
    }

    public struct RefreshRate
    {
        internal uint numerator, denominator;

        public double value => (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public RefreshRate refreshRateRatio { get; internal set; }
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
    }

    /// <summary>
    /// The window on one 1920x1080 monitor at 60 Hz; SetResolution changes the window size and
    /// mode, the monitor stays as it is.
    /// </summary>
    public static class Screen
    {
        const int MonitorWidth = 1920, MonitorHeight = 1080;

        public static int width { get; private set; } = MonitorWidth;
        public static int height { get; private set; } = MonitorHeight;
        public static bool fullScreen { get; private set; } = true;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution
        {
            width = MonitorWidth,
            height = MonitorHeight,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 }
        };

        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = MonitorWidth, height = MonitorHeight };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }

        /// <summary>The refresh rate is the monitor's own; it is not changed.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
            => SetResolution(width, height, fullscreenMode);

        internal static void Reset() => SetResolution(MonitorWidth, MonitorHeight, FullScreenMode.FullScreenWindow);
    }
}
