using UnityEngine;

namespace Renrovia
{
    // Display-mode cycle: windowed -> borderless -> exclusive.
    public static class DisplayModes
    {
        // Windowed size: 80% of the monitor's height at 16:9, capped so it
        // fits inside ~90% of the monitor's WIDTH too (a tall/portrait monitor
        // can't host a full-height 16:9 window without exceeding its width).
        // On multi-monitor setups the monitor the main window is on is
        // preferred (mainWindowDisplayInfo); fall back to currentResolution.
        public static Vector2Int FitWindowed()
        {
            int mw = Screen.currentResolution.width;
            int mh = Screen.currentResolution.height;
            try
            {
                DisplayInfo di = Screen.mainWindowDisplayInfo;
                // A display reporting zero size is ignored, and the currentResolution values are
                // kept.
                if (di.width > 0 && di.height > 0) { mw = di.width; mh = di.height; }
            }
            catch (System.Exception) { }
            // Example: on a 1920x1080 monitor, h is 864 and w is 1536, under the 1728 cap. On a
            // 1080x1920 portrait monitor, h 1536 would need w 2731, so w becomes 972 and h 547.
            // The 360 floor applies before the width cap, so the cap can push h below it.
            int h = Mathf.Max(360, Mathf.RoundToInt(mh * 0.80f));
            int w = Mathf.RoundToInt(h * 16f / 9f);
            if (w > mw * 0.90f)
            {
                w = Mathf.RoundToInt(mw * 0.90f);
                h = Mathf.RoundToInt(w * 9f / 16f);
            }
            return new Vector2Int(w, h);
        }

        // Borderless / exclusive take the monitor's real native pixels.
        // mainWindowDisplayInfo carries the pixel dimensions of the monitor
        // the game is on; currentResolution is the fallback.
        private static Vector2Int Native()
        {
            try
            {
                DisplayInfo info = Screen.mainWindowDisplayInfo;
                if (info.width > 0 && info.height > 0)
                    return new Vector2Int(info.width, info.height);
            }
            catch (System.Exception) { }
            return new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height);
        }

        public static void SetWindowed()
        {
            Vector2Int w = FitWindowed();
            Screen.SetResolution(w.x, w.y, FullScreenMode.Windowed);
        }

        public static void SetBorderless()
        {
            Vector2Int n = Native();
            Screen.SetResolution(n.x, n.y, FullScreenMode.FullScreenWindow);
        }

        // Exclusive takes the monitor's native mode at the current refresh rate.
        public static void SetExclusive()
        {
            Vector2Int n = Native();
            // Passing the current refresh rate keeps exclusive mode from switching to another rate
            // at the same resolution.
            Screen.SetResolution(n.x, n.y, FullScreenMode.ExclusiveFullScreen,
                Screen.currentResolution.refreshRateRatio);
        }

        public static void Cycle()
        {
            // Windowed is detected from either the fullScreen flag or the mode, so a stale mode
            // value with fullScreen false still counts as windowed.
            if (!Screen.fullScreen || Screen.fullScreenMode == FullScreenMode.Windowed) SetBorderless();
            else if (Screen.fullScreenMode == FullScreenMode.FullScreenWindow) SetExclusive();
            else SetWindowed();
        }

        public static void ToggleFullscreen()
        {
            if (Screen.fullScreen && Screen.fullScreenMode != FullScreenMode.Windowed) SetWindowed();
            else SetBorderless();
        }

        public static string Label
        {
            get
            {
                if (!Screen.fullScreen || Screen.fullScreenMode == FullScreenMode.Windowed) return "DISPLAY  WINDOWED";
                return Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen
                    ? "DISPLAY  EXCLUSIVE" : "DISPLAY  BORDERLESS";
            }
        }

        // Nominal refresh rate of the current mode (Hz), as a float.
        // Floor at 60 when the panel reports 0/NaN.
        public static float RefreshHz
        {
            get
            {
                double hz = Screen.currentResolution.refreshRateRatio.value;
                // The NaN check is written out explicitly; any rate of 1 Hz or less falls back to
                // 60.
                return (hz > 1.0 && !double.IsNaN(hz)) ? (float)hz : 60f;
            }
        }
    }
}
