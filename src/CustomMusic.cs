using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// A player's own song, picked from an .mp3/.wav/.ogg file, with its map,
    /// level, clip and title.
    /// </summary>
    public static class CustomSong
    {
        public static SongMap Map;
        public static Level Level;
        public static AudioClip Clip;
        public static string Title;
        public static string FilePath;

        public static bool Active
        {
            get { return Map != null && Level != null && Clip != null; }
        }

        /// <summary>Playfield id - stable for a given file, distinct per song.</summary>
        public static string SaveId
        {
            get
            {
                string key = Path.GetFileName(FilePath ?? Title ?? "custom").ToLowerInvariant();
                // FNV-1a, 32 bits: cheap, stable across runs (string.GetHashCode isn't
                // guaranteed to be on every runtime).
                uint h = 2166136261u;
                for (int i = 0; i < key.Length; i++) { h ^= key[i]; h *= 16777619u; }
                return "custom." + h.ToString("x8");
            }
        }

        public static void Clear()
        {
            Map = null;
            Level = null;
            Clip = null;
            Title = null;
            FilePath = null;
        }

        public static AudioType TypeFor(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mp3": return AudioType.MPEG;
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>
        /// The native file picker exists only on Windows (player and editor).
        /// </summary>
        public static bool PickerAvailable
        {
            get { return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor; }
        }
    }

    /// <summary>
    /// Native Windows open-file dialog via comdlg32.  Returns null on cancel or
    /// failure.
    /// </summary>
    public static class NativeFilePicker
    {
#if UNITY_STANDALONE_WIN
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class OpenFileName
        {
            public int lStructSize = Marshal.SizeOf(typeof(OpenFileName));
            public IntPtr hwndOwner = IntPtr.Zero;
            public IntPtr hInstance = IntPtr.Zero;
            public string lpstrFilter;
            public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public string lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData = IntPtr.Zero;
            public IntPtr lpfnHook = IntPtr.Zero;
            public string lpTemplateName;
            public IntPtr pvReserved = IntPtr.Zero;
            public int dwReserved;
            public int FlagsEx;
        }
#endif

        /// <summary>The picked file's full path, or null.</summary>
        public static string PickAudio()
        {
#if !UNITY_STANDALONE_WIN
            return null;
#else
            if (!CustomSong.PickerAvailable) return null;
            try
            {
                OpenFileName ofn = new OpenFileName
                {
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = "Audio (*.mp3, *.wav, *.ogg)\0*.mp3;*.wav;*.ogg\0All files\0*.*\0\0",
                    nFilterIndex = 1,
                    lpstrFile = new string('\0', 2048),
                    nMaxFile = 2048,
                    lpstrFileTitle = new string('\0', 512),
                    nMaxFileTitle = 512,
                    lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    lpstrTitle = "Renrovia - pick a song (mp3, wav, ogg)",
                    // OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_EXPLORER | OFN_NOCHANGEDIR
                    Flags = 0x00000800 | 0x00001000 | 0x00080000 | 0x00000008
                };
                if (!GetOpenFileName(ofn)) return null; // cancelled
                // lpstrFile is NUL-terminated, so the path is everything before
                // the first NUL.
                string path = ofn.lpstrFile;
                int nul = path.IndexOf('\0');
                if (nul >= 0) path = path.Substring(0, nul);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Renrovia: file picker failed: " + e.Message);
                return null;
            }
#endif
        }
    }

    /// <summary>
    /// The day's remix: a level charted with a seed taken from the calendar day,
    /// so every machine gets the same map.  The remix playfield gets its own save
    /// id so its progress never mixes with the custom song's.
    /// </summary>
    public static class DailyRemix
    {
        /// <summary>This session is the day's remix rather than hand-picked music.</summary>
        public static bool Active;

        /// <summary>The day's roll as yyyyMMdd - local calendar day, so a new one at midnight.</summary>
        public static string Day
        {
            get { return DateTime.Now.ToString("yyyyMMdd"); }
        }

        /// <summary>Playfield id for a level on a given day - distinct from CustomSong.SaveId.</summary>
        public static string SaveId(string levelId)
        {
            return levelId + ".remix." + Day;
        }

        /// <summary>Deterministic charting seed: the same level charted on the same day is the
        /// same map on every machine. 30 bits, never 0.</summary>
        public static int Seed(string levelId)
        {
            // FNV-1a over level|day.
            uint h = 2166136261u;
            string s = levelId + "|" + Day;
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
            return (int)(h & 0x3FFFFFFFu) + 1;
        }
    }
}
