using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // The card after a normal, practice or zen clear: dark scrim and centred block-glyph lines that
    // stroke in one after another, a tick each. It animates itself; the game's presses Skip it
    // while it is not Ready, then Hide it.
    public sealed class ResultsScreen : MonoBehaviour
    {
        /// <summary>What the run left behind, filled by the game when the card opens.</summary>
        public sealed class Data
        {
            public bool Practice, Journey, Zen;
            public string SongTitle, Extra;
            public int Notes, NoteCount, BestStreak, DovesHome, CoinMask, Attempts;
            public ClearInfo Clear;
            public Palette Pal;
            public List<Achievements.Def> NewAchievements;
        }

        enum Kind { Head, Title, Body, Gold, Prompt }

        struct Row
        {
            public string Text;
            public Kind Kind;
        }

        public Action<string, float> Sfx;
        public bool Visible { get; private set; }
        /// <summary>Every line has stroked in, so a press may move on.</summary>
        public bool Ready { get { return t >= End; } }

        const int Order = 240;
        const float HalfH = 5.4f;
        const float Step = 0.14f;       // seconds between one line and the next
        const float StrokeIn = 0.3f;    // one line's fade and rise

        readonly List<Row> rows = new List<Row>();
        readonly List<float> ys = new List<float>();
        readonly List<BlockText> pool = new List<BlockText>();
        Camera cam;
        Transform root;
        SpriteRenderer dim;
        float t, fit = 1f;
        int ticked;

        float End { get { return (rows.Count - 1) * Step + StrokeIn; } }

        public static ResultsScreen Create(Camera cam)
        {
            var go = new GameObject("Results");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 4.6f);
            var rs = go.AddComponent<ResultsScreen>();
            rs.cam = cam;
            rs.root = go.transform;
            rs.dim = Gfx.Sprite(rs.root, "Dim", Gfx.Px, Gfx.Alpha, Order - 1, new Color(0.02f, 0.01f, 0.06f, 0f));
            rs.Hide();
            return rs;
        }

        public void Show(Data d)
        {
            var c = d.Clear;
            rows.Clear();
            Add(d.Practice ? "PRACTICE CLEAR" : d.Zen ? "FLOWN" : "CLEAR", Kind.Head);
            Add((d.SongTitle ?? "").ToUpperInvariant(), Kind.Title);
            // Accuracy is floored, so a single missed note never reads as 100%.
            Add("NOTES " + d.Notes + " / " + d.NoteCount + "   " + Mathf.FloorToInt(c.Accuracy * 100f) + "%"
                + (string.IsNullOrEmpty(c.Grade) ? "" : "   " + c.Grade), Kind.Body);
            Add("BEST STREAK " + d.BestStreak, Kind.Body);
            if (d.DovesHome > 1) Add("DOVES HOME " + d.DovesHome + (c.BestDoves > d.DovesHome ? "   BEST " + c.BestDoves : ""), Kind.Body);
            if (!string.IsNullOrEmpty(d.Extra)) Add(d.Extra, Kind.Body);
            // The coins newly banked are the bits the save gained from this clear.
            int gained = Progress.CoinsIn(c.CoinsAfter) - Progress.CoinsIn(c.CoinsBefore);
            if (d.CoinMask != 0) Add("COINS " + Progress.CoinsIn(d.CoinMask) + "/3" + (gained > 0 ? "   +" + gained + " BANKED" : ""), Kind.Body);
            Add((d.Zen ? "FALLS " : "ATTEMPT ") + d.Attempts, Kind.Body);
            if (c.FirstClear) Add("FIRST CLEAR", Kind.Gold);
            if (c.NewBestAccuracy) Add("NEW BEST ACCURACY", Kind.Gold);
            if (c.NewGrade) Add("NEW GRADE " + c.Grade, Kind.Gold);
            if (c.NewBestDoves && d.DovesHome > 1) Add("NEW BEST DOVES", Kind.Gold);
            // Only a journey run has checkpoints to skip, so a clean clear is news only there.
            if (d.Journey && c.Clean) Add(c.FirstCleanClear ? "FIRST CLEAN CLEAR" : "CLEAN CLEAR", Kind.Gold);
            foreach (var a in d.NewAchievements) Add("* " + a.Title, Kind.Gold);
            Add(Controls.ContinuePrompt, Kind.Prompt);

            // Rows stack downward from zero and are centred afterwards; a long card is shrunk to
            // fit the 10.8-unit screen.
            ys.Clear();
            float y = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                float h = Height(rows[i].Kind);
                ys.Add(y - h * 0.5f);
                y -= h;
            }
            fit = Mathf.Min(1f, (HalfH * 2f - 1f) / -y);
            for (int i = 0; i < ys.Count; i++) ys[i] -= y * 0.5f;

            while (pool.Count < rows.Count) pool.Add(BlockText.Create(root, "Line " + pool.Count, 0.05f, Order));
            for (int i = 0; i < pool.Count; i++)
            {
                if (i >= rows.Count) { pool[i].gameObject.SetActive(false); continue; }
                var bt = pool[i];
                var k = rows[i].Kind;
                float cell = k == Kind.Title ? 0.1f : k == Kind.Head ? 0.07f : k == Kind.Prompt ? 0.04f : 0.05f;
                if (!Mathf.Approximately(bt.Cell, cell)) { bt.Cell = cell; bt.Refresh(); }
                bt.Set(rows[i].Text);
                var top = k == Kind.Gold ? WorldView.CoinColor : k == Kind.Head ? Color.Lerp(d.Pal.Primary, Color.white, 0.4f) :
                          k == Kind.Prompt ? new Color(1f, 1f, 1f, 0.6f) : Color.white;
                bt.Colors(top, Gfx.WithA(top, top.a * 0.8f));
            }
            t = 0f;
            ticked = 0;
            Visible = true;
            dim.gameObject.SetActive(true);
            Draw();
        }

        void Add(string text, Kind kind)
        {
            rows.Add(new Row { Text = text, Kind = kind });
        }

        static float Height(Kind k)
        {
            return k == Kind.Title ? 1.2f : k == Kind.Head ? 0.9f : k == Kind.Prompt ? 1.0f : 0.55f;
        }

        /// <summary>Ends the stroke-in: every line shows at once.</summary>
        public void Skip()
        {
            t = End;
            ticked = rows.Count;
            Draw();
        }

        public void Hide()
        {
            Visible = false;
            for (int i = 0; i < root.childCount; i++) root.GetChild(i).gameObject.SetActive(false);
        }

        void Update()
        {
            if (!Visible) return;
            // Unscaled time with a cap, as the other overlays: a long frame can't jump the reveal.
            t += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // One tick as each line starts; lines shown by Skip stay silent.
            while (ticked < rows.Count && t >= ticked * Step)
            {
                Sfx?.Invoke(rows[ticked].Kind == Kind.Gold ? "coin" : "ui_move", 0.5f);
                ticked++;
            }
            Draw();
        }

        void Draw()
        {
            float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            float k = cam.orthographicSize / HalfH * fit;
            root.localScale = new Vector3(k, k, k);
            dim.transform.localPosition = Vector3.zero;
            dim.transform.localScale = new Vector3((HalfH * aspect * 2f + 1f) / fit, (HalfH * 2f + 1f) / fit, 1f);
            dim.color = new Color(0.02f, 0.01f, 0.06f, 0.7f * Gfx.EaseOutCubic(t / StrokeIn));
            for (int i = 0; i < rows.Count; i++)
            {
                float a = Mathf.Clamp01((t - i * Step) / StrokeIn);
                var bt = pool[i];
                bt.gameObject.SetActive(a > 0f);
                if (a <= 0f) continue;
                // Each line rises a little into its place as it fades in.
                bt.transform.localPosition = new Vector3(0f, ys[i] - 0.3f * (1f - Gfx.EaseOutCubic(a)), 0f);
                bt.SetTint(new Color(1f, 1f, 1f, a));
            }
        }
    }
}
