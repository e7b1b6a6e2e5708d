// Stand-in for the Unity engine: Application, QualitySettings, SystemInfo and Cursor (a Linux player).
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        WebGLPlayer = 17
    }

    /// <summary>A playing Linux standalone player.</summary>
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Writable folder for saves; set by EngineLoop.Reset.</summary>
        public static string persistentDataPath { get; internal set; } = AppContext.BaseDirectory;

        public static int targetFrameRate { get; set; } = -1;

        public static event Action quitting;

        /// <summary>No browser here: does nothing.</summary>
        public static void OpenURL(string url) { }

        /// <summary>
        /// OnApplicationQuit on every live behaviour, PlayerPrefs saved, quitting raised; the loop
        /// then stops (EngineLoop.HasQuit). The current frame still runs to its end.
        /// </summary>
        public static void Quit()
        {
            if (EngineLoop.HasQuit) return;
            EngineLoop.HasQuit = true;
            EngineLoop.SendToAll("OnApplicationQuit");
            PlayerPrefs.Save();
            quitting?.Invoke();
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
    }

    public static class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
