/*
 * Builds and runs a full-screen scrolling text page parented to the camera, plus static builders
 * that turn credits data and achievement progress into its list of styled lines. Create makes the
 * shared scrim, title, hint and back renderers once. Open lays out a line list, grows a reusable
 * pool of text and icon renderers, and records each line's vertical centre. Each frame the owner
 * calls Tick, which reads input, changes the scroll and reports when the page closes. LateUpdate
 * rescales to the camera, applies free-scroll physics, and positions, fades and colours only the
 * rows inside the content window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Renrovia
{
    // Full-screen text viewer in the same visual language as the menu: dark scrim, block glyphs,
    // centered. Used by Settings for the Credits and Achievements & Stats pages.
    //
    // Content taller than the visible window either auto-scrolls upward (slowly, faster while
    // confirm / flap is held) or can be scrolled freely by drag, wheel or navigation.
    public sealed class TextPage : MonoBehaviour
    {
        /// <summary>
        /// Role of a row: it picks the cell size in CellFor, the spacing in Open's layout and the
        /// colours in LateUpdate. Gap rows are spacing only and never drawn, and Link rows are
        /// left-aligned and clickable.
        /// </summary>
        public enum Style
        {
            Title,
            Heading,
            Body,
            Dim,
            Gold,
            Gap,
            Link
        }

        // Brand mark drawn beside a link row.
        public enum Icon
        {
            None,
            Spotify,
            Instagram
        }

        // Heading / value pairs shown at the top of the credits.
        public static string[] CreditsMain =
        {
            "A GAME BY", "ZALTAVO"
        };

        /// <summary>
        /// One row of page content. The two-argument constructor makes a row with no URL or icon,
        /// and the three-argument one always makes a Link row.
        /// </summary>
        public struct Line
        {
            public string Text;
            public Style Style;
            public string Url;
            public Icon Icon;
            public Line(string text, Style style)
            {
                Text = text;
                Style = style;
                Url = null;
                Icon = Icon.None;
            }
            public Line(string text, string url, Icon icon)
            {
                Text = text;
                Style = Style.Link;
                Url = url;
                Icon = icon;
            }
        }

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Optional sound hook that receives a cue name and a volume. Every call goes through ?.,
        /// so an unset hook stays silent.
        /// </summary>
        public Action<string, float> Sfx;

        /// <summary>
        /// Reusable text rows that are only ever grown. Index i draws lines[i], and entries past
        /// lines.Count stay hidden.
        /// </summary>
        readonly List<BlockText> pool = new List<BlockText>();
        readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Centre of each line relative to the window top at zero scroll, falling as negative
        /// values. Open fills it once per call, so its count equals lines.Count.
        /// </summary>
        readonly List<float> ys = new List<float>();
        // Per-line renderers for the icon (mark on a disc), laid out beside a link row.
        readonly List<SpriteRenderer> iconBg = new List<SpriteRenderer>();
        /// <summary>
        /// Paired by index with iconBg; Open grows both lists together.
        /// </summary>
        readonly List<SpriteRenderer> iconFg = new List<SpriteRenderer>();
        Camera cam;
        Transform root;
        SpriteRenderer dim;
        SpriteRenderer titleBar;
        BlockText title;
        BlockText hint;
        BlockText back;
        /// <summary>
        /// Top edge of the content window, recomputed in LateUpdate. It starts at 1 so Tick's hit
        /// tests have a value before the first frame runs.
        /// </summary>
        float winTop = 1f;
        bool dragging, pressing;
        Vector2 pd0;
        float dragY0, dragScroll0;
        /// <summary>
        /// A row is drawn at winTop + ys[i] + scroll, so a larger scroll moves the content upward.
        /// </summary>
        float scroll, scrollVel;
        float contentH;
        /// <summary>
        /// Fade-in progress from 0 to 1, reset by Open and advanced over 0.35 seconds.
        /// </summary>
        float openT;
        float halfW, halfH;
        /// <summary>
        /// Tick ignores all input while this is above zero; Open sets it to 0.2 seconds.
        /// </summary>
        float inputDelay;
        bool auto;
        /// <summary>
        /// Index into lines of the link under the pointer, or -1. It drives the highlight colour
        /// and the icon size.
        /// </summary>
        int hoverLink = -1;
        float linkLeft;

        /// <summary>
        /// Base sorting order. The scrim sits at Order - 1, rows at Order + 1, marks and the title
        /// bar at Order + 2, and title, hint and back text at Order + 3.
        /// </summary>
        const int Order = 250;

        /// <summary>
        /// Parents the page to the camera 4.7 units ahead so it moves with the view, builds the
        /// fixed chrome, and hides everything until Open. The scrim starts at zero alpha and
        /// LateUpdate fades it in.
        /// </summary>
        public static TextPage Create(Camera cam)
        {
            var go = new GameObject("Text page");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 4.7f);
            var page = go.AddComponent<TextPage>();
            page.cam = cam;
            page.root = go.transform;

            page.dim = Gfx.Sprite(page.root, "Dim", Gfx.Px, Gfx.Alpha, Order - 1,
                new Color(0.020f, 0.010f, 0.060f, 0f));
            page.titleBar = Gfx.Sprite(page.root, "Title bar", Gfx.Px, Gfx.AddHot, Order + 2, Color.white);
            page.title = BlockText.Create(page.root, "Page title", 0.10f, Order + 3);
            page.hint = BlockText.Create(page.root, "Page hint", 0.034f, Order + 3);
            page.back = BlockText.Create(page.root, "Page back", 0.050f, Order + 3);
            page.back.Alignment = BlockText.Align.Left;
            page.back.Set("<  BACK");
            page.Show(false);
            return page;
        }

        /// <summary>
        /// Toggles every direct child of root, which covers the pooled rows and icons as well as
        /// the chrome.
        /// </summary>
        void Show(bool v)
        {
            for (int i = 0; i < root.childCount; i++) root.GetChild(i).gameObject.SetActive(v);
        }

        /// <summary>
        /// Replaces the content, grows the pools to fit, and lays rows out from top to bottom.
        /// Pools never shrink, so reopening with fewer lines reuses the first renderers and hides
        /// the rest.
        /// </summary>
        public void Open(string pageTitle, List<Line> content, bool autoScroll)
        {
            lines.Clear();
            lines.AddRange(content);
            title.Set(pageTitle);
            auto = autoScroll;

            // New rows start at cell 0.05. The layout loop below changes the cell and alignment
            // when a style needs different ones.
            while (pool.Count < lines.Count)
                pool.Add(BlockText.Create(root, "Line " + pool.Count, 0.05f, Order + 1));
            while (iconBg.Count < lines.Count)
            {
                iconBg.Add(Gfx.Sprite(root, "Link icon " + iconBg.Count, Gfx.Disc, Gfx.Alpha, Order + 1, Color.white));
                // Every mark starts with the same arc sprite. LateUpdate enables a mark only on
                // Icon.Spotify rows.
                iconFg.Add(Gfx.Sprite(root, "Link mark " + iconFg.Count, Gfx.SpotifyArcs, Gfx.Alpha, Order + 2, Color.black));
            }

            // Lay out the lines: cell sizes vary by role, so each line knows its own height.
            ys.Clear();
            float y = 0f;
            float linkW = 0f;
            for (int i = 0; i < pool.Count; i++)
            {
                var bt = pool[i];
                if (i >= lines.Count) { bt.gameObject.SetActive(false); continue; }
                var ln = lines[i];
                float cell = CellFor(ln.Style);
                // Link rows are left-aligned; every other row is centred.
                var al = ln.Style == Style.Link ? BlockText.Align.Left : BlockText.Align.Center;
                // Refresh runs only when the cell size or alignment actually changed.
                if (!Mathf.Approximately(bt.Cell, cell) || bt.Alignment != al)
                {
                    bt.Cell = cell;
                    bt.Alignment = al;
                    bt.Refresh();
                }
                // Null text becomes empty, and LateUpdate never draws an empty row.
                bt.Set(ln.Text ?? "");
                if (ln.Style == Style.Link) linkW = Mathf.Max(linkW, bt.Width);
                float gap = ln.Style == Style.Heading ? 0.35f :
                            ln.Style == Style.Title ? 0.2f :
                            ln.Style == Style.Link ? 0.2f : 0.08f;
                // A row is treated as cell * 7 tall. The layout steps down half a row plus the gap
                // above it, records the centre, then steps half a row plus the gap below. For
                // example, a Body row (cell 0.055) starting at y 0 records -0.2725 and leaves y at
                // -0.525.
                y -= cell * 7f * 0.5f + gap;
                ys.Add(y);
                y -= cell * 7f * 0.5f + (ln.Style == Style.Gap ? 0.55f : 0.06f);
            }
            // Link rows share one left edge, centred on the widest link plus its icon.
            linkLeft = -((linkW + 0.62f) * 0.5f);
            // Total laid-out height as a positive number. MaxScroll uses it, and it is also the
            // point where auto-scroll ends.
            contentH = -y;
            // Auto-scroll starts at -3.2, which places the content below its resting spot so the
            // first row rises into the window.
            scroll = auto ? -3.2f : 0f;
            scrollVel = 0f;
            openT = 0f;
            inputDelay = 0.20f;
            IsOpen = true;
            Show(true);
            // All icons are hidden here. LateUpdate enables only those on visible rows that carry
            // an icon.
            for (int i = 0; i < iconBg.Count; i++) { iconBg[i].gameObject.SetActive(false); iconFg[i].gameObject.SetActive(false); }
            // Show turned every row on again, and LateUpdate manages only this page's lines, so rows
            // left from a longer earlier page are switched off once more.
            for (int i = lines.Count; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
            hoverLink = -1;
            hint.Set("");
            pressing = dragging = false;
        }

        /// <summary>
        /// Hides the page; the pooled renderers stay in place for the next Open.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            Show(false);
        }

        /// <summary>
        /// Glyph cell size for each style. Open's layout treats a row as seven of these cells tall.
        /// </summary>
        static float CellFor(Style s)
        {
            switch (s)
            {
                case Style.Title: return 0.130f;
                case Style.Heading: return 0.042f;
                case Style.Gold: return 0.060f;
                case Style.Dim: return 0.040f;
                case Style.Gap: return 0.020f;
                case Style.Link: return 0.050f;
                default: return 0.055f;
            }
        }

        // Returns true when the page wants to close.
        public bool Tick()
        {
            // Called by the owner once per frame. A page that is already closed reports close
            // straight away.
            if (!IsOpen) return true;
            // Unscaled time keeps the page running while game time is paused. The 0.05 s cap stops
            // a stalled frame from jumping the scroll.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (inputDelay > 0f)
            {
                inputDelay -= dt;
                return false;
            }

            // Back or pause closes the page at once, in either mode.
            if (Controls.Back() || Controls.Pause())
            {
                Sfx?.Invoke("ui_back", 0.6f);
                Close();
                return true;
            }

            int ny = Controls.NavY();
            float scrollAxis = 0f;
            var mouse = Mouse.current;
            if (mouse != null) scrollAxis = mouse.scroll.ReadValue().y;
            // Each navigation step adds 9 to the velocity. A wheel reading beyond 0.5 adds 6 in
            // the opposite direction, so wheel-up moves back toward the start. LateUpdate applies
            // velocity only in free mode, so auto pages ignore both.
            if (ny != 0) scrollVel += ny * 9f;
            if (Mathf.Abs(scrollAxis) > 0.5f) scrollVel -= Mathf.Sign(scrollAxis) * 6f;

            bool confirm = Controls.Confirm();
            if (Controls.PointerDown(out Vector2 pd))
            {
                var lp = ToLocal(pd);
                // A press within 0.5 of the back label's row, and left of its right edge plus a
                // margin, closes the page. Any other press begins a possible drag or tap.
                if (Mathf.Abs(lp.y - (halfH - 0.4f)) < 0.5f && lp.x < -halfW + 1f + back.Width)
                {
                    Sfx?.Invoke("ui_back", 0.6f);
                    Close();
                    return true;
                }
                pressing = true;
                dragging = false;
                // The press height and the scroll at that moment are kept, so a drag sets the
                // scroll from them directly rather than adding up deltas.
                dragY0 = lp.y;
                dragScroll0 = scroll;
                pd0 = pd;
            }

            // Hover is recomputed every frame from the pointer, and cleared when there is no
            // pointer position.
            hoverLink = Controls.PointerPosition(out var pp) ? LinkAt(ToLocal(pp)) : -1;

            // Keyboard / controller: open the visible link nearest the centre of the view.
            if (Controls.AltAction())
            {
                int focus = -1;
                float best = 99f;
                for (int i = 0; i < lines.Count && i < ys.Count; i++)
                {
                    if (lines[i].Style != Style.Link) continue;
                    float y = winTop + ys[i] + scroll;
                    // Only rows inside the window count. The strict comparison means a tie keeps
                    // the earlier row, measured from the root's centre at y 0.
                    if (Mathf.Abs(y) >= best || OutsideWindow(y)) continue;
                    best = Mathf.Abs(y); focus = i;
                }
                if (focus >= 0) { Sfx?.Invoke("ui_select", 0.7f); ArtistLinks.Open(lines[focus].Url); }
            }

            if (pressing)
            {
                if (Controls.PointerHeld(out Vector2 ph))
                {
                    float ddy = ToLocal(ph).y - dragY0;
                    // Moving beyond 0.25 units turns the press into a drag, which can no longer
                    // become a tap.
                    if (!dragging && Mathf.Abs(ddy) > 0.25f) dragging = true;
                    // On an auto page a drag moves nothing, but it still stops the release from
                    // counting as a tap.
                    if (dragging && !auto)
                    {
                        // The content follows the pointer one-to-one, and velocity is cleared so
                        // no inertia carries on after the drag.
                        scroll = dragScroll0 + ddy;
                        scrollVel = 0f;
                    }
                }
                else
                {
                    // A release without a drag is a tap. It is hit-tested at the original press
                    // point, not where the pointer ended.
                    if (!dragging)
                    {
                        int l = LinkAt(ToLocal(pd0));
                        if (l >= 0)
                        {
                            Sfx?.Invoke("ui_select", 0.7f);
                            ArtistLinks.Open(lines[l].Url);
                        }
                        else if (auto) confirm = true;          // tap anywhere = speed up
                        else scrollVel += 9f;   // tap elsewhere = nudge downward
                    }
                    pressing = dragging = false;
                }
            }

            // Flap acts as confirm, except while a press is in progress.
            if (Controls.Flap() && !pressing) confirm = true;

            if (auto)
            {
                // The content rises 0.75 units per second, or 5 while confirm is reported. Once it
                // has risen past contentH + 0.5, the page closes by itself.
                scroll += dt * (confirm ? 5.0f : 0.75f);
                if (scroll > contentH + 0.5f)
                {
                    Close();
                    return true;
                }
            }
            else
            {
                if (confirm && scroll >= MaxScroll() - 0.01f)
                {
                    // The full list read, so a confirm at the end closes it.
                    Sfx?.Invoke("ui_back", 0.6f);
                    Close();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Projects the screen point onto a plane nearClipPlane + 5 in front of the camera, then
        /// into root's local space. This also undoes root's scale, so results match the
        /// 5.4-half-height layout units.
        /// </summary>
        Vector2 ToLocal(Vector2 screen)
        {
            Vector3 w = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, cam.nearClipPlane + 5f));
            Vector3 l = root.InverseTransformPoint(w);
            return new Vector2(l.x, l.y);
        }

        // A link row at y is outside the window: above its top margin, or down in the hint area.
        bool OutsideWindow(float y) => y >= winTop + 0.3f || y <= -halfH + 0.7f;

        /// <summary>
        /// Returns the first link row with a URL whose hit box contains p, or -1. The box reaches
        /// 0.32 above and below the row centre. Horizontally it spans from 0.2 left of linkLeft to
        /// 0.2 past the text, which starts 0.62 right of linkLeft.
        /// </summary>
        int LinkAt(Vector2 p)
        {
            for (int i = 0; i < lines.Count && i < pool.Count && i < ys.Count; i++)
            {
                if (lines[i].Style != Style.Link || string.IsNullOrEmpty(lines[i].Url)) continue;
                float y = winTop + ys[i] + scroll;
                // Only a row inside the content window is drawn, so only such a row can be hit.
                if (OutsideWindow(y)) continue;
                if (Mathf.Abs(p.y - y) < 0.32f && p.x > linkLeft - 0.2f && p.x < linkLeft + 0.62f + pool[i].Width + 0.2f)
                    return i;
            }
            return -1;
        }

        float MaxScroll()
        {
            // The viewport is the full height less 3.2 for the title and hint areas. With halfH at
            // 5.4 that is 7.6, so 10 units of content can scroll 2.4, and shorter content cannot
            // scroll at all.
            float viewH = halfH * 2f - 3.2f;
            return Mathf.Max(0f, contentH - viewH);
        }

        /// <summary>
        /// Runs after input each frame. It fixes a design space 10.8 units tall and scales root by
        /// orthographicSize / 5.4 so that space fills the camera height. It then eases the fade,
        /// applies free-scroll physics and places every visible row.
        /// </summary>
        void LateUpdate()
        {
            if (!IsOpen || cam == null) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // An unusable aspect falls back to 16:9.
            float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            halfH = 5.4f;
            halfW = 5.4f * aspect;
            float k = cam.orthographicSize / 5.4f;
            root.localScale = new Vector3(k, k, k);

            openT = Mathf.Min(1f, openT + dt / 0.35f);
            float p = Gfx.EaseOutCubic(openT);

            if (!auto)
            {
                // Free scrolling: inertia with a little rubber band past the ends.
                scroll += scrollVel * dt;
                // Velocity decays at e^-8 per second, so at 60 fps each frame keeps about 87.5
                // percent.
                scrollVel *= Mathf.Exp(-dt * 8f);
                float max = MaxScroll();
                // Past either end, the scroll is pulled back toward the limit by a frame-rate
                // independent fraction, so a fling or drag overshoot settles back.
                if (scroll < 0f) scroll = Mathf.Lerp(scroll, 0f, 1f - Mathf.Exp(-dt * 14f));
                if (scroll > max) scroll = Mathf.Lerp(scroll, max, 1f - Mathf.Exp(-dt * 14f));
            }

            dim.transform.localPosition = Vector3.zero;
            dim.transform.localScale = new Vector3(halfW * 2f + 1f, halfH * 2f + 1f, 1f);
            dim.color = new Color(0.020f, 0.010f, 0.060f, 0.97f * p);

            float topY = halfH - 0.9f;
            title.transform.localPosition = new Vector3(0f, topY, 0f);
            title.Colors(Color.white, new Color(0.62f, 0.95f, 1f));
            title.SetTint(new Color(1f, 1f, 1f, p));
            titleBar.transform.localPosition = new Vector3(0f, topY - title.Height * 0.5f - 0.18f, 0f);
            // The bar grows with the fade from near zero. The 0.001 floor keeps its scale from
            // reaching zero.
            titleBar.transform.localScale = new Vector3(Mathf.Max(0.001f, (title.Width + 0.5f) * p), 0.04f, 1f);
            titleBar.color = new Color(0.24f, 0.95f, 1f, 0.8f * p);

            // The hint is shown only when it has text; Open clears it, so it stays hidden after
            // opening.
            hint.gameObject.SetActive(hint.Text.Length > 0);

            back.transform.localPosition = new Vector3(-halfW + 0.55f, halfH - 0.4f, 0f);
            back.Colors(new Color(1f, 1f, 1f, 0.75f), new Color(0.62f, 0.95f, 1f, 0.6f));
            back.SetTint(new Color(1f, 1f, 1f, p));

            hint.transform.localPosition = new Vector3(0f, -halfH + 0.45f, 0f);
            hint.Colors(new Color(1f, 1f, 1f, 0.5f), new Color(1f, 1f, 1f, 0.35f));
            hint.SetTint(new Color(1f, 1f, 1f, p));

            // Content window between the title bar and the hint line.
            winTop = topY - 1.0f;
            float winBottom = -halfH + 1.0f;
            for (int i = 0; i < lines.Count; i++)
            {
                var bt = pool[i];
                float sy = winTop + ys[i] + scroll;
                // A row is drawn while its centre lies within 0.3 of the window edges, but never
                // for a Gap row or empty text. pool and ys always cover every index of lines here,
                // because Open fills them together.
                bool vis = sy < winTop + 0.3f && sy > winBottom - 0.3f && lines[i].Style != Style.Gap && bt.Text.Length > 0;
                bt.gameObject.SetActive(vis);
                bool withIcon = vis && lines[i].Icon != Icon.None && i < iconBg.Count;
                if (i < iconBg.Count)
                {
                    iconBg[i].gameObject.SetActive(withIcon);
                    // The dark mark is drawn only for Icon.Spotify; other icon rows show the
                    // background renderer alone.
                    iconFg[i].gameObject.SetActive(withIcon && lines[i].Icon == Icon.Spotify);
                }
                if (!vis) continue;
                // Rows fade over the last 0.8 units before either cutoff. A row 0.4 inside the top
                // cutoff gets fade 0.5, and one 0.8 or more inside is fully opaque.
                float fade = Mathf.Clamp01(Mathf.Min(winTop + 0.3f - sy, sy - (winBottom - 0.3f)) / 0.8f);
                // Link rows are left-aligned beside their icon; every other row stays centred.
                bt.transform.localPosition = new Vector3(lines[i].Style == Style.Link ? linkLeft + 0.62f : 0f, sy, 0f);

                switch (lines[i].Style)
                {
                    case Style.Title:
                        bt.Colors(Color.white, new Color(0.62f, 0.95f, 1f));
                        break;
                    case Style.Heading:
                        bt.Colors(new Color(0.62f, 0.95f, 1f, 0.85f), new Color(0.62f, 0.95f, 1f, 0.6f));
                        break;
                    case Style.Gold:
                        bt.Colors(WorldView.CoinColor, Color.Lerp(WorldView.CoinColor, Color.white, 0.3f));
                        break;
                    case Style.Dim:
                        bt.Colors(new Color(1f, 1f, 1f, 0.45f), new Color(1f, 1f, 1f, 0.32f));
                        break;
                    case Style.Link:
                        bool focused = i == hoverLink;
                        // Any link that is not Icon.Spotify gets the pink accent, including a link
                        // with Icon.None.
                        var accent = lines[i].Icon == Icon.Spotify ? ArtistLinks.SpotifyGreen : ArtistLinks.InstagramPink;
                        bt.Colors(
                            focused ? Color.white : Color.Lerp(accent, Color.white, 0.55f),
                            Color.Lerp(accent, Color.white, focused ? 0.5f : 0.15f));
                        break;
                    default:
                        bt.Colors(Color.white, new Color(1f, 1f, 1f, 0.75f));
                        break;
                }
                bt.SetTint(new Color(1f, 1f, 1f, p * fade));

                if (withIcon)
                {
                    var bg = iconBg[i];
                    var fg = iconFg[i];
                    // Icons sit 0.22 right of linkLeft and grow from 0.44 to 0.50 while hovered.
                    float ix = linkLeft + 0.22f, s = (i == hoverLink ? 0.50f : 0.44f);
                    bool spot = lines[i].Icon == Icon.Spotify;
                    // Spotify rows get a green disc with a dark mark; other rows show the light glyph alone.
                    bg.sprite = spot ? Gfx.Disc : Gfx.InstagramGlyph;
                    bg.transform.localPosition = new Vector3(ix, sy, 0f);
                    bg.transform.localScale = Vector3.one * s;
                    bg.color = Gfx.WithA(spot ? ArtistLinks.SpotifyGreen : Color.white, p * fade);
                    fg.transform.localPosition = new Vector3(ix, sy, 0f);
                    fg.transform.localScale = Vector3.one * s * 0.82f;
                    fg.color = new Color(0.03f, 0.03f, 0.03f, p * fade);
                }
            }
        }

        /// <summary>
        /// Builds the credits list in order: title, the CreditsMain pairs, a music block counting
        /// the catalog's songs, one block per entry matched by ArtistLinks.IsPelmevo, the
        /// CreditsExtra pairs, and a closing line. Pairs are read two entries at a time, so an odd
        /// trailing entry is ignored.
        /// </summary>
        public static List<Line> Credits()
        {
            var L = new List<Line>();
            L.Add(new Line("RENROVIA", Style.Title));
            L.Add(new Line("", Style.Gap));

            for (int a = 0; a + 1 < CreditsMain.Length; a += 2)
            {
                L.Add(new Line(CreditsMain[a], Style.Heading));
                L.Add(new Line(CreditsMain[a + 1], Style.Body));
                L.Add(new Line("", Style.Gap));
            }

            // Count the catalog's songs; guest tracks are collected to be credited by name.
            int ownSongs = 0;
            var vorath = new List<LevelEntry>();
            var creditedMusic = new HashSet<string>();
            foreach (var l in LevelCatalog.Load().Visible(false))
            {
                // Skips null entries, entries without an id, ids that LevelCatalog.IsVersion
                // matches, and ids ending in _auto.
                if (l == null || l.id == null || LevelCatalog.IsVersion(l.id) || l.id.EndsWith("_auto", StringComparison.Ordinal)) continue;
                // A song counts once, however many charts are written for it.
                if (!creditedMusic.Add(l.music ?? l.id)) continue;
                if (ArtistLinks.IsPelmevo(l.artist)) vorath.Add(l);
                else ownSongs++;
            }
            L.Add(new Line("MUSIC", Style.Heading));
            L.Add(new Line("ZALTAVO", Style.Body));
            L.Add(new Line(ownSongs + " SONGS", Style.Dim));
            L.Add(new Line("ZALTAVO ON SPOTIFY", "https://music.example/artist/studio-one", Icon.Spotify));
            L.Add(new Line("ZALTAVO ON INSTAGRAM", "https://social.example/studio-one/", Icon.Instagram));
            L.Add(new Line("", Style.Gap));

            // One block per guest track.
            foreach (var l in vorath)
            {
                // Falls back to the upper-cased id when the title is empty.
                string songName = string.IsNullOrEmpty(l.title) ? l.id.ToUpperInvariant() : l.title.ToUpperInvariant();
                L.Add(new Line("GUEST TRACK", Style.Heading));
                L.Add(new Line(songName + " BY KAELO", Style.Body));
                L.Add(new Line("KAELO ON SPOTIFY", "https://music.example/artist/guest-one", Icon.Spotify));
                L.Add(new Line("", Style.Gap));
            }

            // Each extra credit: the first '|' part as body text, any further parts dimmed on their own lines.
            for (int a = 0; a + 1 < CreditsExtra.Length; a += 2)
            {
                L.Add(new Line(CreditsExtra[a], Style.Heading));
                var parts = CreditsExtra[a + 1].Split('|');
                // Split always returns at least one part, so parts[0] exists even when there is no
                // separator.
                L.Add(new Line(parts[0], Style.Body));
                for (int b = 1; b < parts.Length; b++) L.Add(new Line(parts[b], Style.Dim));
                L.Add(new Line("", Style.Gap));
            }

            L.Add(new Line("", Style.Gap));
            L.Add(new Line("THANK YOU FOR PLAYING", Style.Gold));
            return L;
        }

        public static string[] CreditsExtra =
        {
            "TYPEFACE", "RAJDHANI|BY INDIAN TYPE FOUNDRY, SIL OPEN FONT LICENSE 1.1",
            "ENGINE", "MADE WITH UNITY"
        };

        /// <summary>
        /// Builds the achievements and stats list from Progress.Data. It starts with an unlocked
        /// count heading, then a title and description row for each achievement, then the lifetime
        /// totals.
        /// </summary>
        public static List<Line> AchievementsAndStats()
        {
            var d = Progress.Data;
            var inv = CultureInfo.InvariantCulture;
            var L = new List<Line>();
            L.Add(new Line(Achievements.UnlockedCount + " OF " + Achievements.All.Length + " UNLOCKED", Style.Heading));
            L.Add(new Line("", Style.Gap));
            foreach (var a in Achievements.All)
            {
                bool got = Progress.HasAchievement(a.Id);
                L.Add(new Line((got ? "* " : "") + a.Title, got ? Style.Gold : Style.Dim));
                // A hidden achievement that is still locked keeps its title but shows a
                // placeholder in place of its description.
                L.Add(new Line(!got && a.Hidden ? "HIDDEN ACHIEVEMENT" : a.Desc.ToUpperInvariant(), got ? Style.Body : Style.Dim));
                L.Add(new Line("", Style.Gap));
            }

            L.Add(new Line("STATS", Style.Heading));
            int hours = (int)(d.playSeconds / 3600.0);
            // Minutes are what remains after whole hours. For example, 9,000 seconds gives 2 hours
            // and 150 % 60 = 30 minutes, shown as 2H 30M; under an hour shows minutes only.
            int mins = (int)(d.playSeconds / 60.0) % 60;
            // N0 with the invariant culture groups thousands with commas and drops decimals, the
            // same in every locale.
            L.Add(new Line("ATTEMPTS  " + d.totalAttempts.ToString("N0", inv), Style.Body));
            L.Add(new Line("CLEARS  " + d.totalClears.ToString("N0", inv), Style.Body));
            L.Add(new Line("NOTES COLLECTED  " + d.totalNotes.ToString("N0", inv), Style.Body));
            L.Add(new Line("FLAPS  " + d.totalFlaps.ToString("N0", inv), Style.Body));
            L.Add(new Line("NEAR MISSES  " + d.totalNearMisses.ToString("N0", inv), Style.Body));
            L.Add(new Line("TIME FLOWN  " + (hours > 0 ? hours + "H " : "") + mins + "M", Style.Body));
            return L;
        }
    }
}
