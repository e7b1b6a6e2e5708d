using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        void SelectLevel(int dir)
        {
            var songs = Songs;
            // Custom song overrides selection.
            DailyRemix.Active = false;
            if (CustomSong.Active && songs.Count > 0)
            {
                // Cleared before the reload so Boot takes the catalog branch. The custom song is
                // not in the list, so forward lands on the first song and back on the last.
                CustomSong.Clear();
                PlayerPrefs.SetString(PrefLevel, songs[dir > 0 ? 0 : songs.Count - 1].id);
                PlayerPrefs.Save();
                SceneManager.sceneLoaded += RebootAfterLoad;
                SceneManager.LoadScene(SceneName);
                return;
            }
            // With one song or none there is nothing to switch to, and the modulo below never sees
            // a zero count.
            if (songs.Count < 2) return;
            int i = songs.FindIndex(e => e.id == levelEntry.id);
            // An id that is not found counts as index 0. Adding Count keeps the sum non-negative
            // for dir -1: with 5 songs, (0 - 1 + 5) % 5 = 4.
            i = ((i < 0 ? 0 : i) + dir + songs.Count) % songs.Count;
            PlayerPrefs.SetString(PrefLevel, songs[i].id);
            PlayerPrefs.Save();
            SceneManager.sceneLoaded += RebootAfterLoad;
            SceneManager.LoadScene(SceneName);
        }

        static void RebootAfterLoad(Scene s, LoadSceneMode m)
        {
            // Unsubscribe first so the handler runs once per requested load.
            // RuntimeInitializeOnLoadMethod fires only at startup, so a reload has to call
            // AutoBoot itself.
            SceneManager.sceneLoaded -= RebootAfterLoad;
            AutoBoot();
        }

        string PrefCompleted => LevelKey("Renrovia.Completed");

        string[] PauseMenu()
        {
            // Practice adds a speed item, so the list has 6 entries instead of 5 and every index
            // after NORMAL MODE shifts by one.
            if (!practice) return new[] { "RESUME", "RESTART", "PRACTICE MODE", "OPTIONS", "MENU" };
            return new[]
            {
                "RESUME", "RESTART", "NORMAL MODE",
                snd.Rate < 0.99 ? "SPEED 75%" : "SPEED 100%",
                "OPTIONS", "MENU"
            };
        }

        void ApplyLatencyMode(bool low)
        {
            lowLatency = low;
            if (low)
            {
                // Unity ignores targetFrameRate while vSyncCount is above 0, so vsync goes off
                // first. The target is twice the refresh rate, held to 120–360: 60 Hz gives 120,
                // 144 Hz gives 288, 240 Hz gives 360.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = Mathf.Clamp(
                    Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value * 2f),
                    120, 360);
            }
            else
            {
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = -1;
            }
        }

        void OnGUI()
        {
            if (!showFps) return;
            GUI.Label(new Rect(10, Screen.height - 28, 600, 24), fpsText);
        }

        // ------------------------------------------------------------------ options

        string[] OptionsMenu()
        {
            // UserOffset is in seconds and is shown as whole milliseconds, so 0.03 shows as +30
            // MS.
            int ms = Mathf.RoundToInt((float)(snd.UserOffset * 1000));
            var list = new string[OptionKeys.Length];
            for (int i = 0; i < list.Length; i++)
            {
                switch (OptionKeys[i])
                {
                    case "music": list[i] = "MUSIC  " + Mathf.RoundToInt(snd.MusicVolume * 100) + "%"; break;
                    case "effects": list[i] = "EFFECTS  " + Mathf.RoundToInt(snd.SfxVolume * 100) + "%"; break;
                    case "pickups": list[i] = GameSettings.GameSoundsLabel; break;
                    case "sync": list[i] = "AUDIO SYNC  " + (ms > 0 ? "+" : "") + ms + " MS"; break;
                    case "rumble": list[i] = "RUMBLE  " + (Controls.RumbleEnabled ? "ON" : "OFF"); break;
                    case "display": list[i] = DisplayModes.Label; break;
                    case "glow": list[i] = GameSettings.GlowLabel; break;
                    case "latency": list[i] = "VSYNC  " + (lowLatency ? "OFF" : "ON"); break;
                    case "fps": list[i] = "SHOW FPS  " + (showFps ? "ON" : "OFF"); break;
                    case "flashes": list[i] = GameSettings.FlashesLabel; break;
                    case "shake": list[i] = GameSettings.MotionLabel; break;
                    case "hazards": list[i] = GameSettings.HazardsLabel; break;
                    case "journey": list[i] = Campaign.OpenLabel; break;
                    default: list[i] = "BACK"; break;
                }
            }
            return list;
        }

        /// <summary>
        /// Only these three read a tap's left or right side as a step; any other option treats a
        /// tap as confirm.
        /// </summary>
        static bool IsLevelOption(string key) => key == "music" || key == "effects" || key == "sync";

        void TickOptions()
        {
            string[] items = OptionsMenu();

            int vy = Controls.NavY();
            if (vy != 0)
            {
                // The selection wraps at both ends, and adding Length keeps the sum non-negative
                // for a step of -1.
                optSel = (optSel + vy + items.Length) % items.Length;
                snd.Play("ui_move", 0.5f);
                pointerMode = false;
            }
            if (pointerMode && Controls.PointerPosition(out var ph))
            { int p = hud.ItemAt(ScreenToCamLocal(ph), items.Length); if (p >= 0) optSel = p; }

            int vx = Controls.NavX();
            bool confirm = Controls.Confirm();
            if (Controls.PointerDown(out var tapPos))
            {
                Vector2 local = ScreenToCamLocal(tapPos);
                int hit = hud.ItemAt(local, items.Length);
                if (hit >= 0)
                {
                    optSel = hit;
                    string tapped = OptionKeys[hit];
                    // Returning here stops the same tap from also being handled as a confirm or a
                    // close below.
                    if (IsLevelOption(tapped)) { AdjustOption(tapped, hud.ValueSide(hit, local)); return; }
                    else confirm = true;
                }
            }

            string key = OptionKeys[Mathf.Clamp(optSel, 0, OptionKeys.Length - 1)];

            if (Controls.Back() || Controls.Pause() || (confirm && key == "back"))
            {
                optionsOpen = false; snd.Play("ui_back", 0.6f);
                // Pref changes staged by AdjustOption are written to disk only when the menu
                // closes.
                PlayerPrefs.Save();
            }
            else if (confirm) AdjustOption(key, +1, wrap: true);
            else if (vx != 0) AdjustOption(key, vx);
        }

        void AdjustOption(string key, int dir, bool wrap = false)
        {
            float Step(float v)
            {
                // Rounding to tenths stops float drift across repeated steps, so 0.7 + 0.1 gives
                // exactly 0.8.
                float n = Mathf.Round((v + dir * 0.1f) * 10) / 10f;
                // On confirm, 1.0 steps to 1.1 and wraps to 0, while 0.9 steps to 1.0 and stays
                // there. Arrow steps only clamp to 0..1.
                if (wrap && n > 1.001f) n = 0f;
                return Mathf.Clamp01(n);
            }
            switch (key)
            {
                case "music":
                    snd.MusicVolume = Step(snd.MusicVolume); snd.ApplyVolume();
                    PlayerPrefs.SetFloat(PrefMusic, snd.MusicVolume);
                    break;
                case "effects":
                    snd.SfxVolume = Step(snd.SfxVolume);
                    PlayerPrefs.SetFloat(PrefSfx, snd.SfxVolume);
                    break;
                case "pickups":
                    GameSettings.GameSounds = !GameSettings.GameSounds;
                    break;
                case "rumble":
                    Controls.RumbleEnabled = !Controls.RumbleEnabled;
                    PlayerPrefs.SetInt(PrefRumble, Controls.RumbleEnabled ? 1 : 0);
                    if (Controls.RumbleEnabled) Controls.Rumble(0.20f, 0.40f, 0.12f);
                    break;
                case "sync":
                {
                    // Steps are 10 ms within ±200 ms, and a confirm past +200 wraps to -200. The
                    // pref holds milliseconds, while UserOffset holds seconds.
                    int ms = Mathf.RoundToInt((float)(snd.UserOffset * 1000)) + dir * 10;
                    if (wrap && ms > 200) ms = -200;
                    ms = Mathf.Clamp(ms, -200, 200);
                    snd.UserOffset = ms / 1000.0;
                    PlayerPrefs.SetInt(PrefOffset, ms);
                    break;
                }
                case "display":
                    DisplayModes.Cycle();
                    break;
                case "glow":
                    // Confirm cycles 0, 1, 2, 0, while arrow steps pass Glow ± 1 to the setter
                    // unchanged.
                    GameSettings.Glow = wrap ? (GameSettings.Glow + 1) % 3 : GameSettings.Glow + dir;
                    break;
                case "flashes":
                    GameSettings.ReducedFlashes = !GameSettings.ReducedFlashes;
                    break;
                case "shake":
                    GameSettings.ReducedMotion = !GameSettings.ReducedMotion;
                    break;
                case "hazards":
                    GameSettings.HighContrastHazards = !GameSettings.HighContrastHazards;
                    break;
                case "latency":
                    ApplyLatencyMode(!lowLatency);
                    PlayerPrefs.SetInt(PrefLowLatency, lowLatency ? 1 : 0);
                    break;
                case "fps":
                    showFps = !showFps;
                    break;
                case "journey":
                    Campaign.AllOpen = !Campaign.AllOpen;
                    break;
            }
            snd.Play("ui_move", 0.6f);
        }

        // ------------------------------------------------------------------ self-wiring boot

        /// <summary>
        /// Builds the whole game at scene load when nothing builds it.
        ///
        /// A host scene that calls Boot() itself stays in charge: we find that instance
        /// and back off rather than building a second one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoBoot()
        {
            if (SceneManager.GetActiveScene().name != SceneName) return;
            // Any instance that already exists keeps control, whether a host scene or Awake booted
            // it.
            if (UnityEngine.Object.FindAnyObjectByType<RenroviaGame>() != null) return;

            var host = new GameObject(SceneName);   // nothing else: one subtree, one teardown
            var game = host.AddComponent<RenroviaGame>();
            // AddComponent has already run Awake, which calls Boot while playing, so this call
            // returns at the booted check.
            game.Boot();
        }

        // ================================================================== state

        // ---------------- scene & objects ----------------
        public Camera Cam { get; private set; }
        public Level Level { get; private set; }
        public RunSim Sim { get; private set; }
        public SongMap Map => map;

        bool MenuPageOpen => page.IsOpen || howTo.IsOpen;

        /// <summary>
        /// Records are kept apart for each Cards.Suffix.
        /// </summary>
        string SaveId => BaseSaveId + Cards.Suffix;
        string BaseSaveId
        {
            get
            {
                if (levelEntry != null && !string.IsNullOrEmpty(levelEntry.id))
                {
                    // Daily remix records are kept separate unless a custom song is playing. Zen
                    // adds .zen, except on levels where the story forces zen, which share the
                    // normal record.
                    if (DailyRemix.Active && !CustomSong.Active) return DailyRemix.SaveId(levelEntry.id);
                    return ZenMode && !StoryForcesZen(levelEntry.id) ? levelEntry.id + ".zen" : levelEntry.id;
                }
                return "bitrush";
            }
        }
        /// <summary>
        /// The title demo window runs in bars: FinishBar 100 gives bars 16 to 48, and FinishBar 30
        /// gives 6 to 28. The end always stays at least 8 bars past the start.
        /// </summary>
        int DemoStartBar => Math.Min(16, Math.Max(0, LevelGen.FinishBar / 5));
        int DemoEndBar => Math.Max(DemoStartBar + 8, Math.Min(48, LevelGen.FinishBar - 2));

        void BeginCustomSong()
        {
            // The music is paused while the native picker is open and resumed whether or not a
            // file was picked.
            snd.Pause();
            string path = NativeFilePicker.PickAudio();
            snd.Resume();
            if (string.IsNullOrEmpty(path)) return;

            if (CustomSong.TypeFor(path) == AudioType.UNKNOWN)
            {
                FailCustom("ONLY MP3, WAV AND OGG FILES");
                return;
            }
            customPath = path;
            customTitle = System.IO.Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
            if (customTitle.Length > 28) customTitle = customTitle.Substring(0, 28);
            customState = CustomState.Loading;
            customStatus = "LOADING";
            StartCoroutine(LoadCustomSong(path));
        }

        void FailCustom(string msg)
        {
            customState = CustomState.Failed;
            customStatus = msg;
            snd.Play("ui_back", 0.6f);
        }

        IEnumerator LoadCustomSong(string path)
        {
            // UnityWebRequest needs a URL, so the local path is turned into a file URI.
            string url = new Uri(path).AbsoluteUri;
            using var req = UnityWebRequestMultimedia.GetAudioClip(url, CustomSong.TypeFor(path));
            var dl = (DownloadHandlerAudioClip)req.downloadHandler;
            // The clip is decoded fully and uncompressed, because GetData cannot read samples from
            // a streamed or compressed clip.
            dl.streamAudio = false;
            dl.compressed = false;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            { FailCustom("COULDN'T READ THAT FILE"); yield break; }

            AudioClip clip = null;
            // A decode error that throws is treated the same as a null clip.
            try { clip = DownloadHandlerAudioClip.GetContent(req); } catch (Exception) { }
            if (clip == null) { FailCustom("COULDN'T DECODE THAT FILE"); yield break; }
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
            while (clip.loadState == AudioDataLoadState.Loading) yield return null;
            if (clip.loadState != AudioDataLoadState.Loaded || clip.samples <= 0)
            { FailCustom("COULDN'T DECODE THAT FILE"); yield break; }
            if (clip.length < 30f) { FailCustom("SONG TOO SHORT (30 S MINIMUM)"); yield break; }

            // Keep raw samples for the lead-in rebuild.
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            int channels = Math.Max(1, clip.channels);
            // Interleaved frames are averaged to mono for analysis, so a stereo frame of 0.4 and
            // 0.2 gives 0.3. The interleaved samples are kept for padding later.
            var mono = new float[clip.samples];
            for (int i = 0; i < mono.Length; i++)
            {
                float v = 0;
                for (int c = 0; c < channels; c++) v += samples[i * channels + c];
                mono[i] = v / channels;
            }

            customData = samples; customChannels = channels; customClip = clip;
            // Unity objects must not be touched from the worker thread, so the task below gets
            // only plain copies read here.
            int rate = clip.frequency;
            string title = customTitle;
            int seed = Seed;
            customState = CustomState.Analyzing;
            customProgress = 0f;
            customTask = System.Threading.Tasks.Task.Run(() =>
            {
                // Progress runs 0 to 0.55 during analysis and 0.55 to 1 during seed rating.
                // customProgress is written from the worker thread and read each frame by
                // TickCustom.
                var m = SongAnalyzer.Analyze(mono, rate, title, p => customProgress = p * 0.55f);
                int best = LevelRater.BestSeed(m, 20, p => customProgress = 0.55f + p * 0.45f);
                if (best != 0 && m.plan != null) m.plan.seed = best;
                // A best of 0 means no seed was rated, and the level is then built from Seed with
                // the default arguments.
                var lvl = best != 0 ? LevelGen.Build(m, best, true) : LevelGen.Build(m, seed);
                return (m, lvl);
            });
            yield break;
        }

        /// <summary>true while a custom-song screen owns the title devices.</summary>
        bool TickCustom()
        {
            // Idle returns false so the title screen handles input itself.
            if (customState == CustomState.Idle) return false;

            if (customState == CustomState.Failed)
            {
                if (Controls.Confirm() || Controls.Back() || Controls.Flap() ||
                    Controls.PointerDown(out var _)) customState = CustomState.Idle;
                return true;
            }

            if (customState == CustomState.Analyzing)
            {
                customStatus = "ANALYZING  " + Mathf.RoundToInt(Mathf.Clamp01(customProgress) * 100) + "%";
                if (customTask != null && customTask.IsCompleted)
                {
                    if (customTask.IsFaulted || customTask.IsCanceled)
                    {
                        // A cancelled task may carry no exception, so ex can be null and the
                        // generic message is shown.
                        var ex = customTask.Exception?.GetBaseException();
                        Debug.LogWarning("Renrovia custom song failed: " + ex);
                        // Only InvalidOperationException messages under 40 characters reach the
                        // player, uppercased.
                        FailCustom(ex is InvalidOperationException && ex.Message.Length < 40
                            ? ex.Message.ToUpperInvariant() : "COULDN'T BUILD A LEVEL FROM THAT SONG");
                        customTask = null; return true;
                    }
                    var (m, level) = customTask.Result;
                    customTask = null;
                    // Pad the clip with the analyzed lead-in of silence.
                    int lead = SongAnalyzer.LeadInSamples(m);
                    if (lead > 0 && customData != null)
                    {
                        var padded = SongAnalyzer.PrependSilence(customData, customChannels, lead);
                        // The clip length in frames is the interleaved sample count divided by the
                        // channel count.
                        var padClip = AudioClip.Create(customTitle, padded.Length / customChannels,
                            customChannels, customClip.frequency, false);
                        padClip.SetData(padded, 0);
                        customClip = padClip;
                    }
                    customData = null;
                    // CustomSong is static, so the result survives the scene reload and Boot picks
                    // it up there.
                    CustomSong.Map = m; CustomSong.Level = level; CustomSong.Clip = customClip;
                    CustomSong.Title = customTitle; CustomSong.FilePath = customPath;
                    customState = CustomState.Idle;
                    snd.Play("ui_select", 0.8f);
                    SongSelect.SetPendingStart(false);
                    SceneManager.sceneLoaded += RebootAfterLoad;
                    SceneManager.LoadScene(SceneName);
                }
            }
            return true;
        }

        // ================================================================== boot

        public void Boot()
        {
            // Both Awake and AutoBoot call Boot, and only the first call builds.
            if (booted) return;
            booted = true;

            Controls.InitInput();
            // Keeping at most one frame queued ahead cuts the delay from input to display.
            QualitySettings.maxQueuedFrames = 1;
            ApplyLatencyMode(PlayerPrefs.GetInt(PrefLowLatency,
                GameSettings.DefaultLowLatency ? 1 : 0) != 0);

            Gfx.Init();
            Cards.Load();
            int mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // LevelGen also runs on the worker task started in LoadCustomSong. Resources.Load must
            // run on Unity's main thread, so off that thread the cue source gives null and
            // CalmWorld gives false.
            LevelGen.CueSource = id => System.Threading.Thread.CurrentThread.ManagedThreadId == mainThread
                ? Resources.Load<TextAsset>("Levels/cues/" + id)?.text : null;
            LevelGen.CalmWorld = id => System.Threading.Thread.CurrentThread.ManagedThreadId == mainThread
                && SongSelect.IsCalmSong(id);

            // Only the first boot ignores the saved level, taking -level from the command line
            // (the last one wins) or else the home song. Later reboots use the pref, and a manual
            // clock always uses CaptureLevelId.
            string pickId = PlayerPrefs.GetString(PrefLevel, LevelId);
            if (!cmdLevelUsed)
            {
                pickId = "bitrush";
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-level") pickId = args[i + 1];
            }
            cmdLevelUsed = true;
            if (ManualClock) pickId = CaptureLevelId ?? "bitrush";

            // The custom song gets a hidden entry with no map or music path. Its map, level and
            // clip come from the finished analysis.
            if (CustomSong.Active && !ManualClock)
            {
                DailyRemix.Active = false;
                levelEntry = new LevelEntry
                {
                    id = CustomSong.SaveId, title = CustomSong.Title, map = null, music = null,
                    hidden = true
                };
                map = CustomSong.Map;
                Level = CustomSong.Level;
            }
            else
            {
                // A leftover custom song is dropped so the rest of Boot treats this as a catalog
                // level.
                CustomSong.Clear();
                levelEntry = LevelCatalog.Load().Get(pickId);
                map = LevelCatalog.LoadMap(levelEntry);
                if (ManualClock) DailyRemix.Active = false;
                if (DailyRemix.Active)
                {
                    int ds = DailyRemix.Seed(levelEntry.id);
                    // Up to 6 seeds are rated around the daily seed. A result of 0 falls back to
                    // the daily seed itself.
                    int fitted = LevelRater.BestSeed(map, 6, null, remix: true, remixBase: ds);
                    Level = LevelGen.Build(map, fitted != 0 ? fitted : ds, true, true);
                }
                else if (LevelCatalog.IsVersion(levelEntry.id))
                {
                    // Versions take a stable seed hashed from their id.
                    uint h = 2166136261u;
                    foreach (char c in levelEntry.id) { h = (h ^ c) * 16777619u; }
                    int vs = (int)(h & 0x3FFFFFFF) | 1;
                    int fit = LevelRater.BestSeed(map, 6, null, remix: true, remixBase: vs);
                    Level = LevelGen.Build(map, fit != 0 ? fit : vs, true, true);
                }
                else
                {
                    Level = LevelGen.Build(map, Seed);
                }
            }
            Sim = new RunSim(Level);

            // ---------------- the game camera (a child; destroyed with the scene) ----------------
            var camGo = new GameObject("Camera");
            camGo.transform.SetParent(transform, false);
            camGo.tag = "MainCamera";
            Cam = camGo.AddComponent<Camera>();
            Cam.orthographic = true;
            Cam.orthographicSize = 5.4f;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = Color.black;
            Cam.nearClipPlane = 0.1f;
            Cam.farClipPlane = 200f;
            Cam.allowHDR = true;
            Cam.allowMSAA = false;
            // At z -10, with near 0.1 and far 200, the camera sees z from -9.9 to 190.
            camGo.transform.position = new Vector3(0, 0, -10);
            camGo.AddComponent<AudioListener>();

            post = camGo.AddComponent<PostFX>();

            snd = CustomSong.Active ? Sound.Create(transform, CustomSong.Clip) : Sound.Create(transform, levelEntry != null ? levelEntry.music : "music/BitRush");
            if (!CustomSong.Active && levelEntry != null) { snd.SongGain = levelEntry.Gain; snd.ApplyVolume(); }
            world = WorldView.Create(transform, Level, Cam);
            fx = Fx.Create(transform);
            dove = DoveAvatar.Create(transform);
            flock = new Flock(transform);
            hud = Hud.Create(Cam);
            songSelect = SongSelect.Create(Cam);
            songSelect.Sfx = (n, v) => snd.Play(n, v);
            results = ResultsScreen.Create(Cam);
            results.Sfx = (n, v) => snd.Play(n, v);
            page = TextPage.Create(Cam);
            page.Sfx = (n, v) => snd.Play(n, v);
            howTo = HowToPlay.Create(Cam);
            howTo.Sfx = (n, v) => snd.Play(n, v);
            toast = Toast.Create(Cam);
            toast.Sfx = (n, v) => snd.Play(n, v);

            var record = Progress.Level(SaveId);
            best = record.best;
            bestPractice = record.bestPractice;
            coinMask = record.coins;
            totalAttempts = Progress.Data.totalAttempts;
            completed = record.clears;
            // Prefs are read after Sound.Create so the sound's own values act as defaults. The
            // offset is stored in milliseconds, and rumble defaults to on.
            snd.UserOffset = PlayerPrefs.GetInt(PrefOffset, 0) / 1000.0;
            Controls.RumbleEnabled = PlayerPrefs.GetInt(PrefRumble, 1) != 0;
            snd.MusicVolume = PlayerPrefs.GetFloat(PrefMusic, snd.MusicVolume);
            isHomeSong = !CustomSong.Active && levelEntry != null && levelEntry.id == "bitrush";
            // The home song always gets tonal effects, unshifted. Any other song gets them only
            // when its key is known.
            snd.TonalOn = isHomeSong || map.keyKnown;
            snd.TonalShift = isHomeSong ? 0 : map.keyShift;
            snd.SfxVolume = PlayerPrefs.GetFloat(PrefSfx, snd.SfxVolume);

            pal = palTarget = SongLook.For(map).PaletteFor("drop");
            EnterTitle();

            // A start queued before the reload skips the title.
            if (!ManualClock && SongSelect.ConsumePendingStart(out bool practiceCarry)) StartRun(practiceCarry, true);

            Debug.Log($"RENROVIA boot ok: {Level.Ents.Count} entities, {Level.GateCount} gates, {Level.NoteCount} notes, {Level.Ents.FindAll(e => e.Kind == EntKind.Saw).Count} saws, finish {Flight.ToTime(Level.FinishStep):F1}s, music ends {map.MusicEnd():F1}s, clip {(snd.Clip != null ? snd.Clip.length.ToString("F1") : "MISSING")}s");

            string[] argv = Environment.GetCommandLineArgs();
            string customArg = null;
            for (int i = 0; i < argv.Length; i++)
            {
                if (argv[i] == "-autotest") { autotest = true;
                    // The number after -autotest is optional and defaults to 30. It is compared
                    // with realtimeSinceStartup, so it counts from app start, not from this boot.
                    autotestUntil = i + 1 < argv.Length && float.TryParse(argv[i + 1], out var v) ? v : 30f; }
                if (argv[i] == "-customsong" && i + 1 < argv.Length) customArg = argv[i + 1];
                if (argv[i] == "-zen") ZenMode = true;
                if (argv[i] == "-zensession" && !ZenSession.Active)
                {
                    ZenSession.Minutes = 1f;
                    var pl = ZenPlaylist();
                    if (pl.Count > 0) { ZenSession.Begin(pl); ZenMode = true; }
                }
                if (argv[i] == "-cards" && i + 1 < argv.Length && int.TryParse(argv[i + 1], out int cm)) Cards.Apply(cm);
                if (argv[i] == "-selecttest")
                {
                    try
                    {
                        songSelect.Open(Songs, levelEntry, map, snd.Clip);
                        Debug.Log("RENROVIA select test: " + songSelect.SelfTest()
                            + " | title menu: " + string.Join(", ", TitleItems()));
                        var creditLines = TextPage.Credits().FindAll(x => x.Style != TextPage.Style.Gap)
                            .ConvertAll(x => x.Text + (x.Url != null ? " -> " + x.Url : ""));
                        Debug.Log("RENROVIA credits test: " + string.Join(" / ", creditLines));
                        songSelect.Close();
                    }
                    catch (Exception e) { Debug.LogError("RENROVIA select test FAILED: " + e); }
                    // The app quits whether the test passed or not; in the Editor,
                    // Application.Quit does nothing.
                    Application.Quit();
                }
                // -party N adds N bots, held to 2..4, only while the party is empty. An optional
                // mode and "zen" must follow at fixed positions.
                if (argv[i] == "-party" && i + 1 < argv.Length && int.TryParse(argv[i + 1], out int pn) && Party.Count == 0)
                {
                    for (int b = 0; b < Mathf.Clamp(pn, 2, 4); b++) Party.AddBot();
                    if (i + 2 < argv.Length && Enum.TryParse(argv[i + 2], true, out PartyMode pm)) Party.Mode = pm;
                    Party.Active = true;
                    if (i + 3 < argv.Length && argv[i + 3] == "zen") ZenMode = true;
                }
            }

            if (CustomSong.Active)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var rs in map.sections) { sb.Append($"{rs.name}[{rs.style}]{rs.startBar}-{rs.endBar} "); }
                Debug.Log($"RENROVIA custom song '{CustomSong.Title}' {map.bpm:F3} BPM " +
                    $"offset {map.offset:F3} lead-in {SongAnalyzer.LeadInSamples(map)} clip {CustomSong.Clip.length:F1}s " +
                    $"finish bar {LevelGen.FinishBar} gates {Level.GateCount} orbs/rings/portals ok, verify {(LevelGen.Verify(Level) ? "PASS" : "FAIL")}\n  " + sb);
            }
            // No custom song is active yet, so the reboot after analysis does not load the file
            // again. The return skips the autotest start.
            if (customArg != null && !CustomSong.Active)
            {
                customPath = customArg;
                customTitle = System.IO.Path.GetFileNameWithoutExtension(customArg).ToUpperInvariant();
                customState = CustomState.Loading;
                StartCoroutine(LoadCustomSong(customArg));
                return;
            }

            if (autotest)
            {
                if (state != State.Playing) StartRun(false, true);
                Sim.AutoUntil = int.MaxValue;
            }
        }

        void AutotestTick()
        {
            if (!autotest) return;
            // A line is logged every 2 s of clock. Drift is song time minus simulated time, so
            // 10.005 s against 10.000 s logs 5.0ms.
            if (clock >= autotestLog)
            {
                autotestLog = clock + 2f;
                Debug.Log($"RENROVIA autotest t={clock:F1}s state={state} " +
                          $"song={snd.SongTime:F3} simT={Flight.ToTime(Sim.Step):F3} drift={(snd.SongTime - Flight.ToTime(Sim.Step)) * 1000:F1}ms " +
                          $"rate={snd.Rate:F2} resyncs={snd.Resyncs} gates={Sim.GatesPassed} notes={Sim.Notes} alive={Sim.Alive} " +
                          $"fps={(1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime)):F0}");
                if (partyRun) Debug.Log("RENROVIA party " + PartyStatus());
            }
            if (Time.realtimeSinceStartup >= autotestUntil)
            {
                Debug.Log("RENROVIA autotest done");
                Application.Quit();
            }
        }

        void Awake()
        {
            if (Application.isPlaying) Boot();
        }

        /// <summary>
        /// Losing window focus mid-run opens the pause menu, unless a gamepad is in use.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            // Only a run in progress pauses, and a manual clock never does.
            if (focus || !booted || ManualClock || state != State.Playing) return;
            if (Controls.UsingGamepad)
            {
                Debug.Log("RENROVIA window lost focus mid-run: still flying (controller input reaches the game)");
                return;
            }
            Debug.Log("RENROVIA paused: the window lost focus");
            pausedFrom = State.Playing; state = State.Paused; pauseSel = 0;
            snd.Pause();
            Controls.StopRumble();
        }

        void OnApplicationQuit() { Controls.StopRumble(); }
        void OnDisable()
        {
            // Scene unload at runtime (e.g. restart) — stop any rumble.
            if (Application.isPlaying) Controls.StopRumble();
        }
        // ================================================================== title scene

        /// <summary>Enters the title: the level plays itself under the menu.</summary>
        void EnterTitle()
        {
            rebased = true;
            rebasedMirror = true;
            state = State.Title; stateTime = 0f; menuSel = 0; practice = false;
            partyRun = false; PartyHideAll();
            bossRun = false; BossShow(false);
            echoOn = false; EchoHide();

            snd.Rate = 1.0;
            int startStep = Level.StepAtBar(DemoStartBar);
            // The demo starts at DemoStartBar on an invincible autopilot. Music starts from the
            // same time unless the clock is manual.
            Sim.Reset(startStep, 0);
            Sim.Autopilot = true;
            Sim.Invincible = true;
            if (!ManualClock) snd.PlayFrom(Flight.ToTime(startStep), 0.12);
            snd.SetLowPass(1300f, false);
            world.ShowCheckpoints = false;

            world.ResetAll(startStep);
            dove.ClearTrail();
            dove.SetVisible(true);
            Fx.Clear();
            Fx.TimeScale = 1f;

            hud.GameplayVisible = false;
            hud.HideBig();
            sectionIdx = -1; last16 = int.MinValue; lastT = Flight.ToTime(startStep);
        }
    }
}
