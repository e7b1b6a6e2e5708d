using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // Full-screen song select over the title, in the look of the text pages: the songs grouped by
    // world as the campaign orders them, one world page at a time, each with its lock, best and
    // coins, and under them a row of what to do with the chosen song. Up / down walk the songs
    // (across pages), the page keys jump between worlds, left / right move along the row and
    // confirm picks. The game ticks it every frame while it is open and acts on the Choice.
    public sealed class SongSelect : MonoBehaviour
    {
        public enum Choice { None, Back, Play, Practice, Remix, Zen, FlyAll, Modifiers, Custom }

        /// <summary>The Zen accent, the sea green of the calm world.</summary>
        public static readonly Color ZenColor = new Color(0.40f, 0.95f, 0.78f);
        /// <summary>Set when a pick cannot be flown on the loaded level; the game clears it after each pick.</summary>
        public static bool ForceReload;

        // A run asked to start after the scene reload; statics outlive the reload.
        static bool pendingStart, pendingPractice;

        public Action<string, float> Sfx;
        public bool IsOpen { get; private set; }
        public LevelEntry Chosen => songs.Count > 0 ? songs[sel] : null;
        /// <summary>Campaign world of the chosen song, -1 for an arcade song.</summary>
        public int ChosenWorld => Chosen == null ? -1 : Campaign.WorldIndexOf(LevelCatalog.BaseId(Chosen.id));
        public bool ChosenNeedsReload => ForceReload || Chosen != null && Chosen.id != currentId;

        const int Order = 230;
        const int Rows = 7;
        const float HalfH = 5.4f, RowH = 0.62f, ListTop = 2.7f, ActY = -2.9f;
        static readonly Color Accent = new Color(0.62f, 0.95f, 1f);

        readonly List<LevelEntry> songs = new List<LevelEntry>();
        readonly List<Campaign.SongStatus> status = new List<Campaign.SongStatus>();
        readonly List<int> pageOf = new List<int>();
        readonly List<int> pageStart = new List<int>();
        readonly List<int> pageHead = new List<int>();   // group head world, -1 for the arcade page
        readonly List<Choice> actions = new List<Choice>();
        readonly BlockText[] names = new BlockText[Rows];
        readonly BlockText[] infos = new BlockText[Rows];
        readonly BlockText[] actLabels = new BlockText[7];   // one per action kind
        Camera cam;
        Transform root;
        SpriteRenderer dim, titleBar, selBar, actBar;
        BlockText title, sub, back, detail, hint;
        string currentId;
        bool remixOpen, suspended;
        int sel, act, first, shown;
        float openT, inputDelay, refuse;
        float halfW, listW;

        public static SongSelect Create(Camera cam)
        {
            var go = new GameObject("Song select");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 4.75f);
            var s = go.AddComponent<SongSelect>();
            s.cam = cam;
            s.root = go.transform;
            s.dim = Gfx.Sprite(s.root, "Dim", Gfx.Px, Gfx.Alpha, Order - 1, new Color(0.020f, 0.010f, 0.060f, 0f));
            s.titleBar = Gfx.Sprite(s.root, "Title bar", Gfx.Px, Gfx.AddHot, Order + 2, Color.white);
            s.selBar = Gfx.Sprite(s.root, "Song bar", Gfx.Px, Gfx.Alpha, Order, Color.white);
            s.actBar = Gfx.Sprite(s.root, "Action bar", Gfx.Px, Gfx.AddHot, Order + 2, Color.white);
            s.title = BlockText.Create(s.root, "Select title", 0.10f, Order + 3);
            s.sub = BlockText.Create(s.root, "Select page", 0.040f, Order + 3);
            s.back = BlockText.Create(s.root, "Select back", 0.050f, Order + 3);
            s.back.Alignment = BlockText.Align.Left;
            s.back.Set("<  BACK");
            s.detail = BlockText.Create(s.root, "Song detail", 0.042f, Order + 3);
            s.hint = BlockText.Create(s.root, "Select hint", 0.034f, Order + 3);
            for (int r = 0; r < Rows; r++)
            {
                s.names[r] = BlockText.Create(s.root, "Song " + r, 0.055f, Order + 1);
                s.names[r].Alignment = BlockText.Align.Left;
                s.infos[r] = BlockText.Create(s.root, "Song info " + r, 0.042f, Order + 1);
                s.infos[r].Alignment = BlockText.Align.Right;
            }
            for (int a = 0; a < s.actLabels.Length; a++)
                s.actLabels[a] = BlockText.Create(s.root, "Action " + a, 0.050f, Order + 3);
            go.SetActive(false);
            return s;
        }

        /// <summary>Open on the given songs with <paramref name="current"/> highlighted. An empty list leaves it shut.</summary>
        public void Open(List<LevelEntry> songList, LevelEntry current, SongMap currentMap, AudioClip currentClip,
            bool practice = false, bool remix = false)
        {
            if (songList == null || songList.Count == 0) return;
            // Ordered again without the B-sides, so a song cleared since the list was built brings
            // its B-side now.
            var ordered = Campaign.Order(songList.FindAll(e => !LevelCatalog.IsVersion(e.id)));
            // One page per world group, in the order the groups first come. The campaign lists a
            // world's hidden songs among the arcade songs; they join their world's page.
            pageHead.Clear();
            foreach (var e in ordered)
                if (!pageHead.Contains(HeadOf(e.id))) pageHead.Add(HeadOf(e.id));
            songs.Clear();
            status.Clear();
            pageOf.Clear();
            pageStart.Clear();
            for (int p = 0; p < pageHead.Count; p++)
            {
                pageStart.Add(songs.Count);
                foreach (var e in ordered)
                {
                    if (HeadOf(e.id) != pageHead[p]) continue;
                    songs.Add(e);
                    status.Add(Campaign.Status(e.id));
                    pageOf.Add(p);
                }
            }
            currentId = current != null ? current.id : null;
            remixOpen = remix;
            sel = Mathf.Max(0, songs.FindIndex(e => e.id == currentId));
            actions.Clear();
            actions.Add(remix ? Choice.Remix : practice ? Choice.Practice : Choice.Play);
            act = 0;
            BuildActions();
            Refresh();
            IsOpen = true;
            suspended = false;
            root.gameObject.SetActive(true);
            openT = 0f;
            refuse = 0f;
            // The press that opened the screen must not also pick.
            inputDelay = 0.2f;
        }

        // The world group a song's page belongs to, -1 for the arcade songs.
        static int HeadOf(string id)
        {
            int wi = Campaign.WorldIndexOf(LevelCatalog.BaseId(id));
            return wi < 0 ? -1 : Campaign.GroupHead(wi);
        }

        public void Close()
        {
            IsOpen = false;
            suspended = false;
            root.gameObject.SetActive(false);
        }

        /// <summary>Hidden and deaf while the game's modifiers table is over it; stays open.</summary>
        public void Suspend(bool suspended)
        {
            this.suspended = suspended;
            root.gameObject.SetActive(IsOpen && !suspended);
            if (!suspended) inputDelay = 0.2f;
        }

        public Choice Tick()
        {
            if (!IsOpen || suspended) return Choice.None;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (inputDelay > 0f)
            {
                inputDelay -= dt;
                return Choice.None;
            }
            if (Controls.Back() || Controls.Pause())
            {
                Sfx?.Invoke("ui_back", 0.6f);
                return Choice.Back;
            }
            int dy = Controls.NavY();
            if (dy != 0) Select((sel + dy + songs.Count) % songs.Count);
            int pg = Controls.Page();
            if (pg != 0 && pageStart.Count > 1)
                Select(pageStart[(pageOf[sel] + pg + pageStart.Count) % pageStart.Count]);
            int dx = Controls.NavX();
            if (dx != 0)
            {
                act = (act + dx + actions.Count) % actions.Count;
                Sfx?.Invoke("ui_move", 0.5f);
            }
            bool pick = Controls.Confirm();
            if (Controls.PointerDown(out Vector2 down))
            {
                var lp = ToLocal(down);
                if (Mathf.Abs(lp.y - (HalfH - 0.4f)) < 0.5f && lp.x < -halfW + 1f + back.Width)
                {
                    Sfx?.Invoke("ui_back", 0.6f);
                    return Choice.Back;
                }
                // A tap on another song selects it; a tap on the selected song or on an action picks.
                for (int r = 0; r < shown; r++)
                    if (Mathf.Abs(lp.y - (ListTop - r * RowH)) < RowH * 0.5f && Mathf.Abs(lp.x) < listW * 0.5f + 0.3f)
                    {
                        if (first + r == sel) pick = true;
                        else Select(first + r);
                        break;
                    }
                for (int a = 0; a < actions.Count; a++)
                {
                    var t = actLabels[a];
                    if (Mathf.Abs(lp.y - ActY) < 0.4f && Mathf.Abs(lp.x - t.transform.localPosition.x) < t.Width * 0.5f + 0.25f)
                    {
                        act = a;
                        pick = true;
                    }
                }
            }
            if (!pick) return Choice.None;
            Choice c = actions[act];
            bool songPick = c != Choice.Modifiers && c != Choice.Custom;
            if (songPick && status[sel].Locked)
            {
                // Refused: the lock reason under the list shakes.
                Sfx?.Invoke("ui_back", 0.6f);
                refuse = 0.4f;
                return Choice.None;
            }
            Sfx?.Invoke("ui_select", 0.7f);
            // The loaded level is built either as the day's remix or not; switching needs a rebuild.
            if (songPick && (c == Choice.Remix) != remixOpen) ForceReload = true;
            return c;
        }

        void Select(int i)
        {
            if (i == sel) return;
            sel = i;
            BuildActions();
            Refresh();
            Sfx?.Invoke("ui_move", 0.5f);
        }

        // The row for the chosen song: Zen once it is cleared or in a calm world, Fly all when its
        // whole world is open, Custom song where a file picker exists. The cursor keeps its action.
        void BuildActions()
        {
            Choice keep = actions[act];
            var e = songs[sel];
            actions.Clear();
            actions.Add(Choice.Play);
            actions.Add(Choice.Practice);
            actions.Add(Choice.Remix);
            if (Progress.Peek(e.id).clears > 0 || IsCalmSong(e.id)) actions.Add(Choice.Zen);
            if (pageHead[pageOf[sel]] >= 0 && PageOpen(pageOf[sel])) actions.Add(Choice.FlyAll);
            actions.Add(Choice.Modifiers);
            if (CustomSong.PickerAvailable) actions.Add(Choice.Custom);
            act = Mathf.Max(0, actions.IndexOf(keep));
        }

        bool PageOpen(int page)
        {
            for (int i = pageStart[page]; i < songs.Count && pageOf[i] == page; i++)
                if (status[i].Locked) return false;
            return true;
        }

        static string Label(Choice c)
        {
            switch (c)
            {
                case Choice.Play: return "PLAY";
                case Choice.Practice: return "PRACTICE";
                case Choice.Remix: return "REMIX";
                case Choice.Zen: return "ZEN";
                case Choice.FlyAll: return "FLY ALL";
                case Choice.Modifiers: return "MODIFIERS";
                default: return "CUSTOM SONG";
            }
        }

        // Writes every text for the current selection; LateUpdate places and colours them.
        void Refresh()
        {
            int page = pageOf[sel];
            int head = pageHead[page];
            title.Set(head < 0 ? "ARCADE" : Campaign.Data.worlds[head].name.ToUpperInvariant());
            int letters = Campaign.LettersTotal();
            sub.Set((page + 1) + " / " + pageStart.Count
                + (letters > 0 ? "     LETTERS " + Campaign.LettersFound() + " / " + letters : ""));

            int start = pageStart[page];
            int end = page + 1 < pageStart.Count ? pageStart[page + 1] : songs.Count;
            first = Mathf.Clamp(sel - Rows / 2, start, Mathf.Max(start, end - Rows));
            shown = Mathf.Min(Rows, end - first);
            for (int r = 0; r < Rows; r++)
            {
                names[r].gameObject.SetActive(r < shown);
                infos[r].gameObject.SetActive(r < shown);
                if (r >= shown) continue;
                var e = songs[first + r];
                var rec = Progress.Peek(e.id);
                names[r].Set((e.title ?? e.id).ToUpperInvariant());
                infos[r].Set(status[first + r].Locked ? "LOCKED"
                    : (rec.clears > 0 ? "CLEAR" : rec.attempts > 0 ? Mathf.FloorToInt(rec.best * 100f) + "%" : "NEW")
                      + "   COINS " + Progress.CoinsIn(rec.coins) + "/3");
            }

            var st = status[sel];
            var chosen = songs[sel];
            if (st.Locked) detail.Set("LOCKED: " + st.Reason);
            else
            {
                var tags = new List<string>();
                if (!string.IsNullOrEmpty(chosen.artist)) tags.Add("BY " + chosen.artist.ToUpperInvariant());
                if (st.Boss) tags.Add("BOSS");
                if (st.Interlude) tags.Add("INTERLUDE");
                if (Campaign.HasLetter(chosen.id)) tags.Add(Campaign.LetterFound(chosen.id) ? "LETTER FOUND" : "LETTER");
                detail.Set(string.Join("   ", tags));
            }

            for (int a = 0; a < actLabels.Length; a++)
            {
                actLabels[a].gameObject.SetActive(a < actions.Count);
                if (a < actions.Count) actLabels[a].Set(Label(actions[a]));
            }
            hint.Set("ARROWS CHOOSE   " + (Controls.UsingGamepad ? "LB RB" : "Q E") + " WORLD   "
                + Controls.ConfirmLabel + " GO   " + Controls.BackLabel + " BACK");
        }

        Vector2 ToLocal(Vector2 screen)
        {
            Vector3 w = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, cam.nearClipPlane + 5f));
            Vector3 l = root.InverseTransformPoint(w);
            return new Vector2(l.x, l.y);
        }

        void LateUpdate()
        {
            if (!IsOpen || cam == null) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            halfW = HalfH * aspect;
            listW = Mathf.Min(halfW * 2f - 2f, 11f);
            // Laid out in a fixed 10.8-unit-tall space, scaled to the camera.
            float k = cam.orthographicSize / HalfH;
            root.localScale = new Vector3(k, k, k);
            openT = Mathf.Min(1f, openT + dt / 0.35f);
            refuse = Mathf.Max(0f, refuse - dt);
            float p = Gfx.EaseOutCubic(openT);
            var fade = new Color(1f, 1f, 1f, p);

            dim.transform.localScale = new Vector3(halfW * 2f + 1f, HalfH * 2f + 1f, 1f);
            dim.color = new Color(0.020f, 0.010f, 0.060f, 0.97f * p);

            float topY = HalfH - 0.9f;
            title.transform.localPosition = new Vector3(0f, topY, 0f);
            title.Colors(Color.white, Accent);
            title.SetTint(fade);
            titleBar.transform.localPosition = new Vector3(0f, topY - title.Height * 0.5f - 0.18f, 0f);
            titleBar.transform.localScale = new Vector3(Mathf.Max(0.001f, (title.Width + 0.5f) * p), 0.04f, 1f);
            titleBar.color = new Color(0.24f, 0.95f, 1f, 0.8f * p);
            sub.transform.localPosition = new Vector3(0f, topY - 0.85f, 0f);
            sub.Colors(new Color(1f, 1f, 1f, 0.55f), new Color(1f, 1f, 1f, 0.4f));
            sub.SetTint(fade);
            back.transform.localPosition = new Vector3(-halfW + 0.55f, HalfH - 0.4f, 0f);
            back.Colors(new Color(1f, 1f, 1f, 0.75f), new Color(0.62f, 0.95f, 1f, 0.6f));
            back.SetTint(fade);

            for (int r = 0; r < shown; r++)
            {
                float y = ListTop - r * RowH;
                bool on = first + r == sel;
                float a = (status[first + r].Locked ? 0.4f : 1f) * (on ? 1f : 0.7f);
                names[r].transform.localPosition = new Vector3(-listW * 0.5f, y, 0f);
                names[r].Colors(new Color(1f, 1f, 1f, a), new Color(Accent.r, Accent.g, Accent.b, a * 0.8f));
                names[r].SetTint(fade);
                infos[r].transform.localPosition = new Vector3(listW * 0.5f, y, 0f);
                infos[r].Colors(new Color(1f, 1f, 1f, a * 0.7f), new Color(1f, 1f, 1f, a * 0.5f));
                infos[r].SetTint(fade);
                if (on)
                {
                    selBar.transform.localPosition = new Vector3(0f, y, 0f);
                    selBar.transform.localScale = new Vector3(listW + 0.6f, RowH * 0.86f, 1f);
                }
            }
            selBar.color = new Color(Accent.r, Accent.g, Accent.b, 0.14f * p);

            float shake = refuse > 0f ? Mathf.Sin(refuse * 60f) * refuse * 0.4f : 0f;
            detail.transform.localPosition = new Vector3(shake, ListTop - Rows * RowH - 0.35f, 0f);
            var dc = status[sel].Locked ? new Color(1f, 0.55f, 0.5f) : new Color(1f, 1f, 1f, 0.6f);
            detail.Colors(dc, dc);
            detail.SetTint(fade);

            // The action row is centred, its items spaced by their widths.
            const float gap = 0.8f;
            float total = -gap;
            for (int a = 0; a < actions.Count; a++) total += actLabels[a].Width + gap;
            float x = -total * 0.5f;
            bool locked = status[sel].Locked;
            for (int a = 0; a < actions.Count; a++)
            {
                var t = actLabels[a];
                float cx = x + t.Width * 0.5f;
                x += t.Width + gap;
                t.transform.localPosition = new Vector3(cx, ActY, 0f);
                bool on = a == act;
                bool refused = locked && actions[a] != Choice.Modifiers && actions[a] != Choice.Custom;
                var c = actions[a] == Choice.Zen || actions[a] == Choice.FlyAll ? ZenColor : Accent;
                float alpha = (refused ? 0.35f : 1f) * (on ? 1f : 0.6f);
                t.Colors(new Color(on ? 1f : c.r, on ? 1f : c.g, on ? 1f : c.b, alpha), new Color(c.r, c.g, c.b, alpha));
                t.SetTint(fade);
                if (on)
                {
                    actBar.transform.localPosition = new Vector3(cx, ActY - t.Height * 0.5f - 0.16f, 0f);
                    actBar.transform.localScale = new Vector3(t.Width + 0.3f, 0.05f, 1f);
                    actBar.color = new Color(c.r, c.g, c.b, 0.85f * p);
                }
            }

            hint.transform.localPosition = new Vector3(0f, -HalfH + 0.45f, 0f);
            hint.Colors(new Color(1f, 1f, 1f, 0.5f), new Color(1f, 1f, 1f, 0.35f));
            hint.SetTint(fade);
        }

        /// <summary>What the screen holds and draws, for the -selecttest log.</summary>
        public string SelfTest()
        {
            int locked = 0, bsides = 0;
            for (int i = 0; i < songs.Count; i++)
            {
                if (status[i].Locked) locked++;
                if (LevelCatalog.IsVersion(songs[i].id)) bsides++;
            }
            return songs.Count + " songs on " + pageStart.Count + " pages, " + locked + " locked, " + bsides
                + " b-sides; open " + IsOpen + "; page " + title.Text + " (" + sub.Text + "); chosen "
                + (Chosen != null ? Chosen.id : "none") + " world " + ChosenWorld + " reload " + ChosenNeedsReload
                + "; actions " + string.Join("/", actions.ConvertAll(Label)) + "; detail \"" + detail.Text + "\"";
        }

        /// <summary>Songs of a world flagged calm (a B-side by its A-side). Main thread only.</summary>
        public static bool IsCalmSong(string id)
        {
            int wi = Campaign.WorldIndexOf(LevelCatalog.BaseId(id));
            return wi >= 0 && Campaign.Data.worlds[wi].calm;
        }

        public static void SetPendingStart(bool practice)
        {
            pendingStart = true;
            pendingPractice = practice;
        }

        /// <summary>Returns and clears the start asked for before the reload.</summary>
        public static bool ConsumePendingStart(out bool practice)
        {
            practice = pendingPractice;
            bool had = pendingStart;
            pendingStart = pendingPractice = false;
            return had;
        }
    }
}
