/*
 * Shows a full-screen grid of lesson cards over the camera's view, and lets the player open any
 * card as an enlarged page with its detail lines; each card plays a small looping animation of the
 * rule it teaches. Create builds the hidden root under the camera, Open builds the cards once and
 * forces a relayout, and Tick reads input each frame and returns true once the page has closed.
 * Drawing runs from LateUpdate, or from Advance when ManualTick is set. Each draw calls Layout,
 * which only recomputes positions when the camera aspect changes or layoutAspect has been reset to
 * -1. Each animation is a Scene that computes its flight once as a Path sampled at 120 Hz, then
 * redraws pooled sprites at the current loop time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    /// <summary>The in-world HOW TO PLAY screen, opened from the title screen.
    ///
    /// Every lesson is a tiny version of the real game, playing by itself: a dove flying
    /// down its own strip of runway, showing the one rule the card teaches.
    /// Built and torn down in code, laid out in orthographic world units, so it works at
    /// any aspect.</summary>
    public sealed class HowToPlay : MonoBehaviour
    {
        /// <summary><c>(cue, volume)</c> - the title's sound, so this needs no knowledge of it.</summary>
        public Action<string, float> Sfx;
        /// <summary>Let a host that lives INSIDE the game drive the animation itself
        /// (see <see cref="Advance"/>). Not for the title screen.</summary>
        public bool ManualTick;

        public bool IsOpen { get; private set; }
        public int Selected => sel;
        public bool Expanded => bigOpen;

        /// <summary>
        /// One value per lesson; Scene.Build and Scene.DrawThings both switch on it to pick the
        /// flight script and the objects drawn along it.
        /// </summary>
        public enum Kind
        {
            Flap = 0,
            KickGates = 1,
            MovingGates = 2,
            Notes = 3,
            Coins = 4,
            Saws = 5,
            Storm = 6,
            Orbs = 7,
            Rings = 8,
            Glide = 9,
            Small = 10,
            Flip = 11,
            Swoop = 12,
            Practice = 13,
            Zen = 14,
        }

        /// <summary>One lesson: its picture and the wording.</summary>
        public struct Topic
        {
            /// <summary>
            /// Chooses the animation the card plays; the grid card and the enlarged page both pass
            /// it to a new Scene.
            /// </summary>
            public Kind K;
            /// <summary>Page title, and the label under its thumbnail.</summary>
            public string Title;
            /// <summary>One line. Shown under the thumbnail.</summary>
            public string Summary;
            /// <summary>Two or three short lines. Shown when the card is expanded.</summary>
            public string[] Detail;

            /// <summary>
            /// Detail is a params array, so each Topics entry lists its page lines straight after
            /// the summary; OpenBig shows one text line per element.
            /// </summary>
            public Topic(Kind k, string title, string summary, params string[] detail)
            {
                K = k;
                Title = title;
                Summary = summary;
                Detail = detail;
            }
        }

        /// <summary>
        /// The parts of one grid card, built once by BuildCards and positioned by Layout; Draw
        /// recolours them every frame from Lift and the open animation.
        /// </summary>
        private sealed class Card
        {
            public Transform T;
            public Scene Scene;
            public SpriteRenderer Panel;
            public SpriteRenderer Glow;
            public SpriteRenderer EdgeT;
            public SpriteRenderer EdgeB;
            public SpriteRenderer EdgeL;
            public SpriteRenderer EdgeR;
            public BlockText Title;
            public BlockText Sum1;
            public BlockText Sum2;
            /// <summary>
            /// Card bounds in root-local layout units, the space ToLocal returns, so CardAt can
            /// test pointer positions against it directly.
            /// </summary>
            public Rect Hit;
            /// <summary>
            /// Eases toward 1 while the card is selected and toward 0 otherwise; it drives the
            /// card's size bump, glow, panel tint and border colour.
            /// </summary>
            public float Lift;
        }

        // One lesson per control, hazard and bonus.
        public static readonly Topic[] Topics =
        {
            new Topic(Kind.Flap,         "FLAP",          "TAP TO FLAP. LET GO TO FALL.",
                "ONE BUTTON PLAYS THE WHOLE GAME: SPACE, CLICK, TAP OR A ON A PAD.",
                "ONE FLAP ON EVERY BEAT KEEPS THE DOVE LEVEL.",
                "TAP FASTER TO CLIMB. TAP SLOWER TO SINK."),
            new Topic(Kind.KickGates,    "KICK GATES",    "THE GAPS LAND ON THE KICK DRUM.",
                "EVERY GATE SITS ON A BEAT OF THE SONG.",
                "FLAP WITH THE MUSIC AND THE GAPS LINE UP FOR YOU."),
            new Topic(Kind.MovingGates,  "MOVING GATES",  "SOME GAPS SLIDE ON THE BEAT.",
                "THESE GATES SWING UP AND DOWN IN TIME WITH THE SONG.",
                "AIM FOR WHERE THE GAP WILL BE, NOT WHERE IT IS NOW."),
            new Topic(Kind.Notes,        "NOTES AND FLOCK",   "CATCH THE DOTS. GROW A FLOCK.",
                "THE GLOWING DOTS ARE THE MUSIC. FLY THROUGH THEM.",
                "EVERY 8 IN A ROW BRINGS ANOTHER DOVE TO FLY WITH YOU."),
            new Topic(Kind.Coins,        "GOLD COINS",    "THREE HIDE IN EVERY SONG.",
                "THEY SIT OFF THE EASY LINE. TAKE A RISK TO GRAB ONE.",
                "THEY ONLY COUNT WHEN YOU FINISH THE SONG."),
            new Topic(Kind.Saws,         "SAWS",          "RED IS DANGER. STEER CLEAR.",
                "SAWS SPIN IN PLACE OR CIRCLE ON THE BEAT.",
                "THE FLOOR AND THE CEILING ARE DANGER TOO."),
            new Topic(Kind.Storm,        "STORM BOLTS",   "A LINE WARNS. THE SNARE STRIKES.",
                "A THIN LINE ACROSS THE SKY MEANS A BOLT IS COMING.",
                "IT STRIKES ON THE SNARE. BE ABOVE OR BELOW IT."),
            new Topic(Kind.Orbs,         "ORBS",          "TAP INSIDE ONE FOR A BIG JUMP.",
                "ORBS SIT ON CLIMBS TOO STEEP FOR NORMAL FLAPS.",
                "TAP WHILE YOU TOUCH ONE AND THE DOVE LEAPS HIGHER."),
            new Topic(Kind.Rings,        "RINGS",         "FLY THROUGH. IT LAUNCHES YOU.",
                "A PINK RING THROWS YOU UP OVER A WALL.",
                "NO TAP NEEDED. JUST FLY THROUGH IT."),
            new Topic(Kind.Glide,        "GLIDE",         "HOLD IN THE MIST TO FLOAT.",
                "DRIFTING LIGHT IS A LONG NOTE IN THE SONG.",
                "HOLD THE BUTTON INSIDE IT AND THE DOVE SINKS SLOWLY.",
                "HOLD ALL THE WAY THROUGH FOR AN EXTRA DOVE."),
            new Topic(Kind.Small,        "SMALL DOVE",    "PURPLE SHRINKS. GREEN RESTORES.",
                "THROUGH A PURPLE PORTAL THE DOVE GETS SMALL AND LIGHT.",
                "USE SHORT, QUICK TAPS. A GREEN PORTAL MAKES YOU BIG AGAIN."),
            new Topic(Kind.Flip,         "GRAVITY FLIP",  "YELLOW FLIPS. BLUE RESTORES.",
                "THROUGH A YELLOW PORTAL YOU FALL UP.",
                "EACH FLAP PUSHES YOU DOWN. A BLUE PORTAL TURNS YOU BACK."),
            new Topic(Kind.Swoop,        "SWOOP",         "HOLD TO CLIMB. LET GO TO DIVE.",
                "AN ORANGE PORTAL STARTS A SWOOP.",
                "FOLLOW THE ZIGZAG: HOLD TO CLIMB, LET GO TO DIVE.",
                "DON'T TAP. HOLD AND RELEASE."),
            new Topic(Kind.Practice,     "PRACTICE",      "RESTART FROM GREEN DIAMONDS.",
                "EVERY SONG HAS A PRACTICE MODE.",
                "A CRASH SENDS YOU BACK TO THE LAST GREEN DIAMOND, NOT THE START."),
            new Topic(Kind.Zen,          "ZEN",           "NO FALLS. THE MUSIC NEVER STOPS.",
                "THE CALM WORLDS PLAY IN ZEN.",
                "A BUMP ONLY COSTS A DOVE FROM YOUR FLOCK. KEEP FLYING."),
        };

        private static readonly Color Accent = new Color(0.24f, 0.95f, 1f);
        private static readonly Color AccentSoft = new Color(0.62f, 0.95f, 1f);
        /// <summary>
        /// Grid width in cards. With the 15 topics this gives 3 full rows; navigation and Layout
        /// both derive the row count from it.
        /// </summary>
        private const int Cols = 5;
        private Camera cam;
        private Transform root;
        private SpriteRenderer dim;
        private SpriteRenderer titleBar;
        private BlockText title, back;
        private readonly List<Card> cards = new List<Card>();
        /// <summary>
        /// Index of the highlighted card, shared by the grid and the enlarged page; OpenBig and
        /// Step keep it in 0..Topics.Length-1.
        /// </summary>
        private int sel;
        /// <summary>
        /// openT runs 0 to 1 over the opening animation, inputDelay blocks input for a short time
        /// after a state change, halfW and halfH are the page's half extents in layout units, and
        /// clockT is a free-running clock for the arrow pulse. layoutAspect holds the aspect Layout
        /// last used; setting it to -1 forces the next Draw to lay everything out again.
        /// </summary>
        private float openT, inputDelay, halfW, halfH, clockT, layoutAspect = -1f;
        private float cardW, cardH, thumbW, thumbH;
        /// <summary>
        /// A press is remembered until the pointer is released; the card under the press point, not
        /// the release point, is the one that opens.
        /// </summary>
        private bool pressing;
        private Vector2 pressAt;
        // The enlarged card: the chosen thumbnail grows into a page of its own, with a
        // name and words, so the detail lines have room.
        private bool bigOpen;
        /// <summary>
        /// Runs 0 to 1 over the enlarged card's zoom-in; it is only reset when the card opens from
        /// the grid, not when stepping between cards.
        /// </summary>
        private float bigT;
        private Scene big;
        private Transform bigRoot;
        private SpriteRenderer bigDim, bigPanel, bigGlow, bigArrowL, bigArrowR;
        private BlockText bigTitle;
        private readonly List<BlockText> bigLines = new List<BlockText>();
        private float bigW, bigThumbW, bigThumbH, bigPanelH;
        /// <summary>
        /// Sorting layers for the grid: dim under the card panels, thumbnails above the panels
        /// (each Scene adds small offsets on top of OrderScene), then the card borders and text.
        /// </summary>
        private const int OrderDim = 249, OrderCard = 251, OrderScene = 252, OrderFrame = 268, OrderText = 270;
        /// <summary>
        /// The enlarged card sorts above everything in the grid, so its dim and panel cover the
        /// cards beneath it.
        /// </summary>
        private const int OrderBigDim = 277, OrderBigPanel = 280, OrderBigScene = 282, OrderBigText = 298;

        /// <summary>
        /// Builds the hidden page as a child of the camera, so it moves with the camera and draws
        /// over whatever the camera shows. The returned component stays inactive until Open is
        /// called.
        /// </summary>
        public static HowToPlay Create(Camera cam)
        {
            var go = new GameObject("How to play");
            go.transform.SetParent(cam.transform, false); // screen space: it opens OVER the title
            go.transform.localPosition = new Vector3(0f, 0f, 4.7f);
            var h = go.AddComponent<HowToPlay>();
            h.cam = cam;
            h.root = go.transform;
            // The dim starts fully transparent; Draw fades it in with the open animation.
            h.dim = Gfx.Sprite(h.root, "Dim", Gfx.Px, Gfx.Alpha, OrderDim,
                new Color(0.02f, 0.01f, 0.06f, 0f));
            h.titleBar = Gfx.Sprite(h.root, "Title bar", Gfx.Px, Gfx.AddHot, OrderText, Color.white);
            h.title = BlockText.Create(h.root, "Page title", 0.1f, OrderText + 1, null);
            h.title.Set("HOW TO PLAY");
            h.back = BlockText.Create(h.root, "Page back", 0.05f, OrderText + 1, null);
            h.back.Alignment = BlockText.Align.Left;
            h.back.Set("<  BACK");
            // Deactivating the root also stops LateUpdate on this component, so nothing draws
            // until Open activates it again.
            go.SetActive(false);
            return h;
        }

        /// <summary>
        /// Shows the grid from the start of its opening animation, keeping the last highlighted
        /// card.
        /// </summary>
        public void Open()
        {
            // Cards are built on the first Open only and reused afterwards, so their thumbnails
            // keep their own loop times between openings.
            if (cards.Count == 0) BuildCards();
            IsOpen = true;
            root.gameObject.SetActive(true);
            openT = 0f;
            // A short input pause, so the same press that opened the page cannot act on it
            // straight away.
            inputDelay = 0.2f;
            pressing = false;
            CloseBig(sound: false);
            // Forces Layout on the next Draw, in case the aspect changed while the page was
            // closed.
            layoutAspect = -1f;
            // Keeps sel valid against the cards actually built.
            sel = Mathf.Clamp(sel, 0, cards.Count - 1);
        }

        /// <summary>
        /// Hides the page and any enlarged card; the cards and their scenes stay built for the next
        /// Open.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            CloseBig(sound: false);
            root.gameObject.SetActive(false);
        }

        /// <summary>Open one card's picture alone, the way a chosen page tile opens here.</summary>
        public void OpenBig(int index)
        {
            // Clamping lets callers pass any index; Step passes an already wrapped one.
            sel = Mathf.Clamp(index, 0, Topics.Length - 1);
            // The enlarged card's frame is built on first use only.
            if (bigRoot == null) BuildBig();
            // Each opening builds a fresh Scene, so the lesson starts from the beginning of its
            // loop; the previous one is destroyed along with its whole host object.
            if (big != null) big.Destroy();
            var host = new GameObject("Big thumb").transform;
            host.SetParent(bigRoot, false);
            big = new Scene(Topics[sel].K, host, OrderBigScene, sel);
            bigTitle.Set(Topics[sel].Title);
            // Lines are made as needed and kept; the ones this card does not use are hidden.
            var lines = Topics[sel].Detail;
            while (bigLines.Count < lines.Length)
            {
                var l = BlockText.Create(bigRoot, "Big line " + bigLines.Count, 0.045f, OrderBigText, null);
                bigLines.Add(l);
            }
            for (int i = 0; i < bigLines.Count; i++)
            {
                bigLines[i].gameObject.SetActive(i < lines.Length);
                // The cell size is reset before the text is set, because Layout may have shrunk
                // this line to fit a longer line from an earlier card.
                if (i < lines.Length) { bigLines[i].Cell = 0.045f; bigLines[i].Refresh(); bigLines[i].Set(lines[i]); }
            }
            // Stepping left or right while a card is already open keeps the zoom finished instead
            // of replaying it.
            if (!bigOpen) bigT = 0f;
            bigOpen = true;
            bigRoot.gameObject.SetActive(true);
            // Forces Layout to place and scale the new Scene, which it only does in a relayout,
            // and to refit the new lines.
            layoutAspect = -1f;
        }

        /// <summary>
        /// Does nothing when no card is open, so Open and Close can call it without playing a
        /// sound.
        /// </summary>
        private void CloseBig(bool sound)
        {
            if (!bigOpen) return;
            bigOpen = false;
            if (big != null) { big.Destroy(); big = null; }
            if (bigRoot != null) bigRoot.gameObject.SetActive(false);
            if (sound) Sfx?.Invoke("ui_back", 0.6f);
        }

        /// <summary>True when the screen is closed, so the title can take input again.</summary>
        public bool Tick()
        {
            // A closed page reports true at once, so the caller's own input can run.
            if (!IsOpen) return true;
            // Uses unscaled time, so the page animates even when the game's time scale is zero,
            // and caps a long frame at 0.05 s so the delay and animations do not jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // While the delay counts down, every input is ignored and the page stays open.
            if (inputDelay > 0f) { inputDelay -= dt; return false; }
            if (bigOpen)
            {
                // On the enlarged card, back, pause and confirm all close it and return to the
                // grid; left and right step through the lessons, wrapping at both ends.
                if (Controls.Back() || Controls.Pause()) { CloseBig(true); inputDelay = 0.1f; return false; }
                int d = Controls.NavX();
                if (d != 0) { Step(d); return false; }
                if (Controls.Confirm()) { CloseBig(true); inputDelay = 0.1f; return false; }
                if (Controls.PointerDown(out Vector2 tap))
                {
                    Vector2 p = ToLocal(tap);
                    float half = bigW * 0.5f;
                    // Taps near either side arrow step to the neighbouring lesson: each zone runs
                    // from 1.6 units outside the panel edge to 1.2 units inside it, within 2.5
                    // units of the centre line. For the 11.79-unit panel of a 16:9 screen, the
                    // left zone covers x from about -7.49 to -4.69. A tap anywhere else closes the
                    // card.
                    if (p.x < -half + 1.2f && p.x > -half - 1.6f && Mathf.Abs(p.y) < 2.5f) Step(-1);
                    else if (p.x > half - 1.2f && p.x < half + 1.6f && Mathf.Abs(p.y) < 2.5f) Step(1);
                    else { CloseBig(true); inputDelay = 0.1f; }
                }
                return false;
            }
            // Back or pause on the grid closes the whole page and tells the caller at once.
            if (Controls.Back() || Controls.Pause()) { Sfx?.Invoke("ui_back", 0.6f); Close(); return true; }
            int dx = Controls.NavX(), dy = Controls.NavY();
            if (dx != 0 || dy != 0)
            {
                int n = cards.Count;
                // Wraps the column within Cols and the row within the number of rows; the double
                // modulo keeps negative steps positive.
                int rows = (n + Cols - 1) / Cols;
                int row = sel / Cols, col = sel % Cols;
                if (dx != 0) col = ((col + dx) % Cols + Cols) % Cols;
                // dy is added because a negative NavY means up, and rows count downwards.
                if (dy != 0) row = ((row + dy) % rows + rows) % rows;
                // Clamps into the last, possibly short, row. Example: sel 4 (row 0, col 4) with dx
                // +1 wraps to col 0, giving card 0; sel 2 with dy -1 wraps from row 0 to row 2,
                // giving card 12.
                int ni = Mathf.Min(n - 1, row * Cols + col);
                if (ni != sel) { sel = ni; Sfx?.Invoke("ui_move", 0.5f); }
            }
            // Hover selects only when the pointer moves, so a still pointer does not keep taking
            // the selection back from keyboard or pad navigation.
            if (Controls.PointerPosition(out var pos) && Controls.PointerMoved())
            {
                int hit = CardAt(ToLocal(pos));
                if (hit >= 0 && hit != sel) { sel = hit; Sfx?.Invoke("ui_move", 0.4f); }
            }
            if (Controls.PointerDown(out var down))
            {
                var lp = ToLocal(down);
                // The back label is hit-tested by hand: within 0.5 units of its row, and left of
                // its right end plus a small margin. Example at 16:9: halfW is 9.6, so a press on
                // that row counts when its x is below -8.6 + back.Width.
                if (Mathf.Abs(lp.y - (halfH - 0.4f)) < 0.5f && lp.x < -halfW + 1f + back.Width)
                {
                    Sfx?.Invoke("ui_back", 0.6f);
                    Close();
                    return true;
                }
                // Any other press is remembered and resolved on release.
                pressing = true;
                pressAt = lp;
            }
            // On release the press point decides; a press that started off every card opens
            // nothing.
            if (pressing && !Controls.PointerHeld(out _))
            {
                pressing = false;
                int hitCard = CardAt(pressAt);
                if (hitCard >= 0)
                {
                    sel = hitCard;
                    Sfx?.Invoke("ui_select", 0.7f);
                    OpenBig(sel);
                    inputDelay = 0.1f;
                    return false;
                }
            }
            // Confirm opens the highlighted card, whichever way it was chosen.
            if (Controls.Confirm())
            {
                Sfx?.Invoke("ui_select", 0.7f);
                OpenBig(sel);
                inputDelay = 0.1f;
            }
            return false;
        }

        /// <summary>
        /// Wraps around all topics. Example with 15 topics: sel 14 with dir +1 gives (14 + 1 + 15)
        /// % 15 = 0; sel 0 with dir -1 gives 14.
        /// </summary>
        private void Step(int dir)
        {
            Sfx?.Invoke("ui_move", 0.5f);
            OpenBig((sel + dir + Topics.Length) % Topics.Length);
        }

        /// <summary>
        /// Returns the first card whose Hit rectangle contains the point, or -1 when none does;
        /// Layout leaves gaps between the rectangles.
        /// </summary>
        private int CardAt(Vector2 p)
        {
            for (int i = 0; i < cards.Count; i++)
                if (cards[i].Hit.Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Converts a screen position into the root's local space, which undoes the camera-size
        /// scale Draw puts on the root, so results match Layout's units. The depth passed only
        /// places the point in front of the camera; with an orthographic camera it does not change
        /// x or y.
        /// </summary>
        private Vector2 ToLocal(Vector2 screen)
        {
            Vector3 w = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, cam.nearClipPlane + 5f));
            Vector3 l = root.InverseTransformPoint(w);
            return new Vector2(l.x, l.y);
        }

        // ----- building ------------------------------------------------------------

        private void BuildCards()
        {
            // Creates one card per topic in Topics order, so a card's index equals its topic index
            // everywhere else.
            for (int i = 0; i < Topics.Length; i++)
            {
                var c = new Card();
                c.T = new GameObject("Card " + Topics[i].Title).transform;
                c.T.SetParent(root, false);
                // The glow starts invisible; Draw lights it only as the card's Lift rises.
                c.Glow = Gfx.Sliced(c.T, "Glow", Gfx.GlowRect, Gfx.Add, OrderCard - 1, Gfx.WithA(Accent, 0f), Vector2.one);
                c.Panel = Gfx.Sprite(c.T, "Panel", Gfx.Px, Gfx.Alpha, OrderCard, new Color(0.07f, 0.06f, 0.14f, 0.94f));
                c.EdgeT = Gfx.Sprite(c.T, "Edge T", Gfx.Px, Gfx.AddHot, OrderFrame, Color.white);
                c.EdgeB = Gfx.Sprite(c.T, "Edge B", Gfx.Px, Gfx.AddHot, OrderFrame, Color.white);
                c.EdgeL = Gfx.Sprite(c.T, "Edge L", Gfx.Px, Gfx.AddHot, OrderFrame, Color.white);
                c.EdgeR = Gfx.Sprite(c.T, "Edge R", Gfx.Px, Gfx.AddHot, OrderFrame, Color.white);
                var host = new GameObject("Thumb").transform;
                host.SetParent(c.T, false);
                // Each card gets its own Scene, whose sprites sort from OrderScene upward inside
                // the card.
                c.Scene = new Scene(Topics[i].K, host, OrderScene, i);
                c.Title = BlockText.Create(c.T, "Title", 0.048f, OrderText, null);
                c.Title.Set(Topics[i].Title);
                // Two summary lines are made for every card; WrapTwo leaves the second one empty
                // when the summary fits on one.
                c.Sum1 = BlockText.Create(c.T, "Summary 1", 0.03f, OrderText, null);
                c.Sum2 = BlockText.Create(c.T, "Summary 2", 0.03f, OrderText, null);
                cards.Add(c);
            }
        }

        /// <summary>
        /// Builds only the enlarged card's frame; its Scene and detail lines are made by OpenBig
        /// and positioned by Layout.
        /// </summary>
        private void BuildBig()
        {
            bigRoot = new GameObject("Big card").transform;
            bigRoot.SetParent(root, false);
            bigDim = Gfx.Sprite(bigRoot, "Dim", Gfx.Px, Gfx.Alpha, OrderBigDim, new Color(0.01f, 0.01f, 0.04f, 0.8f));
            bigGlow = Gfx.Sliced(bigRoot, "Glow", Gfx.GlowRect, Gfx.Add, OrderBigPanel - 2, Gfx.WithA(Accent, 0.3f), Vector2.one);
            bigPanel = Gfx.Sprite(bigRoot, "Panel", Gfx.Px, Gfx.Alpha, OrderBigPanel, new Color(0.07f, 0.06f, 0.14f, 0.97f));
            bigTitle = BlockText.Create(bigRoot, "Big title", 0.085f, OrderBigText, null);
            bigArrowL = Gfx.Sprite(bigRoot, "Prev", Gfx.Chevron, Gfx.AddHot, OrderBigText, Color.white);
            bigArrowR = Gfx.Sprite(bigRoot, "Next", Gfx.Chevron, Gfx.AddHot, OrderBigText, Color.white);
        }

        private void Layout()
        {
            // Falls back to 16:9 if the camera reports no usable aspect.
            float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            // Layout is skipped unless the aspect has changed by more than 0.001 or layoutAspect
            // was reset to -1, so it normally runs once per opening.
            if (Mathf.Abs(aspect - layoutAspect) < 0.001f) return;
            layoutAspect = aspect;
            // The page is laid out for a half-height of 5.4 units; Draw scales the root to the
            // real camera.
            halfH = 5.4f;
            halfW = 5.4f * aspect;
            int rows = (Topics.Length + Cols - 1) / Cols;
            float top = halfH - 1.75f;      // title band kept clear of the cards
            float bottom = -halfH + 0.3f;
            const float gap = 0.24f, pad = 0.12f, textH = 1.12f;
            const float thumbRatio = 9f / 16f;
            // The card takes its width from whichever is tighter: the height of the
            // screen, or the width of the screen.
            float byH = ((top - bottom - gap * (rows - 1)) / rows - textH - pad) / thumbRatio;
            // Width limit from the screen width, leaving half a unit at each side.
            float byW = (halfW * 2f - 1f - gap * (Cols - 1)) / Cols - pad;
            // Example at 16:9 (halfW 9.6, 3 rows): byH = ((3.65 + 5.1 - 0.48) / 3 - 1.12 - 0.12) /
            // 0.5625 ≈ 2.70 and byW = (19.2 - 1 - 0.96) / 5 - 0.12 ≈ 3.33, so the height limits
            // the thumbnail to about 2.70 wide and 1.52 tall; 3.4 caps it on very wide screens.
            thumbW = Mathf.Min(new[] { byH, byW, 3.4f });
            thumbH = thumbW * thumbRatio;
            // A card is its thumbnail plus pad across, and thumbnail, pad and text band down; at
            // 16:9 that is about 2.82 by 2.76.
            cardW = thumbW + pad;
            cardH = thumbH + pad + textH;
            float gridW = Cols * cardW + (Cols - 1) * gap;
            float gridH = rows * cardH + (rows - 1) * gap;
            // Centres the grid vertically in the space between top and bottom; at 16:9 the grid
            // fills almost all of it, so topEdge ≈ top.
            float topEdge = top - (top - bottom - gridH) * 0.5f;
            for (int i = 0; i < cards.Count; i++)
            {
                var c = cards[i];
                int r = i / Cols, col = i % Cols;
                // Card centres are measured from the grid's left edge. At 16:9 the grid is about
                // 15.04 wide, so column 0 sits at x ≈ -6.11 and each further column 3.06 to the
                // right.
                float x = -gridW * 0.5f + cardW * 0.5f + col * (cardW + gap);
                float y = topEdge - cardH * 0.5f - r * (cardH + gap);
                c.T.localPosition = new Vector3(x, y, 0f);
                // Hit uses the unscaled card size, so the small lift of the selected card does not
                // change what the pointer hits.
                c.Hit = new Rect(x - cardW * 0.5f, y - cardH * 0.5f, cardW, cardH);
                c.Panel.transform.localScale = new Vector3(cardW, cardH, 1f);
                // The glow extends 0.3 units beyond each card edge.
                c.Glow.size = new Vector2(cardW + 0.6f, cardH + 0.6f);
                // The thumbnail sits at the top of the card, the words below it.
                float thumbCY = cardH * 0.5f - 0.06f - thumbH * 0.5f;
                // Thumbnail centre: 0.06 below the card top, then half a thumbnail down.
                c.Scene.Root.localPosition = new Vector3(0f, thumbCY, 0f);
                // A Scene spans 2·VW by 2·VH local units, the same 16:9 shape as the thumbnail, so
                // one uniform scale fits it. At 16:9 the scale is 2.70 / 3.2 ≈ 0.84.
                c.Scene.Root.localScale = Vector3.one * (thumbW / (Scene.VW * 2f));
                float labelY = thumbCY - thumbH * 0.5f;
                FitTitle(c.Title, Topics[i].Title, cardW - 0.2f, 0.048f);
                WrapTwo(Topics[i].Summary, c.Sum1, c.Sum2, cardW - 0.22f, 0.03f);
                // With one summary line it sits lower, in the middle of the text band; with two
                // lines they sit 0.62 and 0.88 below the thumbnail.
                bool two = c.Sum2.Text.Length > 0;
                c.Title.transform.localPosition = new Vector3(0f, labelY - 0.27f, 0f);
                c.Sum1.transform.localPosition = new Vector3(0f, labelY - (two ? 0.62f : 0.72f), 0f);
                c.Sum2.transform.localPosition = new Vector3(0f, labelY - 0.88f, 0f);
                // The card's own border, as four strips, so the player can see its exact outline.
                float s = 0.016f;
                c.EdgeT.transform.localPosition = new Vector3(0f, cardH * 0.5f, 0f);
                c.EdgeT.transform.localScale = new Vector3(cardW, s, 1f);
                c.EdgeB.transform.localPosition = new Vector3(0f, -cardH * 0.5f, 0f);
                c.EdgeB.transform.localScale = new Vector3(cardW, s, 1f);
                c.EdgeL.transform.localPosition = new Vector3(-cardW * 0.5f, 0f, 0f);
                c.EdgeL.transform.localScale = new Vector3(s, cardH, 1f);
                c.EdgeR.transform.localPosition = new Vector3(cardW * 0.5f, 0f, 0f);
                c.EdgeR.transform.localScale = new Vector3(s, cardH, 1f);
            }
            if (bigRoot != null)
            {
                // Room is always kept for three detail lines, the most any topic has, so the panel
                // does not change size from card to card.
                int detailLines = 3;
                // Panel width is the screen width less 1.7 units per side for the arrows, at most
                // 13.5.
                bigW = Mathf.Min(halfW * 2f - 3.4f, 13.5f);
                // Never taller than the screen: the picture shrinks to leave room for the words.
                bigThumbW = bigW - 0.5f;
                float twoLayerH = 1.2f + detailLines * 0.45f;
                // Example at 16:9: bigW starts at 13.5, and a picture 13.0 wide would be 7.31
                // tall, but the screen leaves 10.8 - 1.4 - 2.55 - 0.5 = 6.35, so the picture
                // becomes 6.35 tall and about 11.29 wide, and the panel 11.79 by 9.4.
                bigThumbH = Mathf.Min(bigThumbW * thumbRatio, halfH * 2f - 1.4f - twoLayerH - 0.5f);
                bigThumbW = bigThumbH / thumbRatio;
                bigW = bigThumbW + 0.5f;
                bigPanelH = bigThumbH + 0.5f + twoLayerH;
                // The dim is half a unit larger than the page on every side, so no edge shows.
                bigDim.transform.localScale = new Vector3(halfW * 2f + 1f, halfH * 2f + 1f, 1f);
                bigPanel.transform.localScale = new Vector3(bigW, bigPanelH, 1f);
                bigGlow.size = new Vector2(bigW + 0.8f, bigPanelH + 0.8f);
                float panelY = 0.1f;
                bigPanel.transform.localPosition = new Vector3(0f, panelY, 0f);
                bigGlow.transform.localPosition = new Vector3(0f, panelY, 0f);
                // Top of the picture, 0.25 below the panel top; the text area starts at the
                // picture's bottom.
                float thumbY = panelY + bigPanelH * 0.5f - 0.25f;
                if (big != null)
                {
                    // Only a relayout places and scales the enlarged Scene, which is why OpenBig
                    // resets layoutAspect.
                    big.Root.localPosition = new Vector3(0f, thumbY - bigThumbH * 0.5f, 0f);
                    big.Root.localScale = Vector3.one * (bigThumbW / (Scene.VW * 2f));
                }
                float textY = thumbY - bigThumbH;
                bigTitle.transform.localPosition = new Vector3(0f, textY - 0.55f, 0f);
                for (int i = 0; i < bigLines.Count; i++)
                {
                    bigLines[i].transform.localPosition = new Vector3(0f, textY - 1.2f - i * 0.45f, 0f);
                    // A long line must not run off the page: squeeze it to the card.
                    if (bigLines[i].Width > bigW - 0.6f)
                    {
                        bigLines[i].Cell *= (bigW - 0.6f) / bigLines[i].Width;
                        bigLines[i].Refresh();
                    }
                }
                // The arrows sit 0.7 units outside the panel; the left one's negative x scale
                // mirrors the chevron so it points the other way.
                bigArrowL.transform.localPosition = new Vector3(-bigW * 0.5f - 0.7f, panelY, 0f);
                bigArrowL.transform.localScale = new Vector3(-0.45f, 0.6f, 1f);
                bigArrowR.transform.localPosition = new Vector3(bigW * 0.5f + 0.7f, panelY, 0f);
                bigArrowR.transform.localScale = new Vector3(0.45f, 0.6f, 1f);
            }
        }

        /// <summary>
        /// Sets the text at the given cell size and, if it is wider than maxW, shrinks the cell by
        /// the overshoot ratio. Example: a title 3.0 wide with maxW 2.6 gets its cell multiplied by
        /// about 0.867.
        /// </summary>
        private static void FitTitle(BlockText b, string text, float maxW, float cell)
        {
            b.Cell = cell; b.Refresh(); b.Set(text);
            if (b.Width <= maxW) return;
            b.Cell = cell * (maxW / b.Width);
            b.Refresh();
        }

        /// <summary>Two lines when one will not fit: split at the space nearest the middle.</summary>
        private static void WrapTwo(string text, BlockText a, BlockText b, float maxW, float cell)
        {
            // Both lines are reset first, so a summary that fits leaves the second line empty,
            // which Layout reads to position them.
            a.Cell = cell; a.Refresh(); a.Set(text);
            b.Cell = cell; b.Refresh(); b.Set("");
            if (a.Width <= maxW) return;
            // Looks outward from the middle character, checking the left side before the right at
            // each distance, and stops at the first space.
            int mid = text.Length / 2, cut = -1;
            for (int off = 0; off < text.Length; off++)
            {
                // The test mid - off > 0 never picks a space at index 0, which would leave the
                // first line empty.
                if (mid - off > 0 && text[mid - off] == ' ') { cut = mid - off; break; }
                if (mid + off < text.Length && text[mid + off] == ' ') { cut = mid + off; break; }
            }
            // A summary with no space cannot be split, so it stays on one line and is shrunk to
            // fit instead.
            if (cut < 0) { FitTitle(a, text, maxW, cell); return; }
            a.Set(text.Substring(0, cut));
            // The space at the cut is dropped from both halves.
            b.Set(text.Substring(cut + 1));
            // If a half is still too wide, shrink both alike.
            float w = Mathf.Max(a.Width, b.Width);
            // Both lines share one cell size, scaled by the wider half, so they read as one block.
            if (w > maxW) { float k = maxW / w; a.Cell = b.Cell = cell * k; a.Refresh(); b.Refresh(); }
        }

        // ----- per frame -----------------------------------------------------------

        public void Advance(float dt)
        {
            // Draws one frame with the host's own time step; with ManualTick set this is the only
            // way the page animates.
            Draw(dt);
        }

        private void LateUpdate()
        {
            // Draws after the frame's updates unless the host drives it through Advance; a missing
            // camera skips drawing.
            if (!IsOpen || cam == null || ManualTick) return;
            Draw(Mathf.Min(Time.unscaledDeltaTime, 0.05f));
        }

        /// <summary>
        /// Lays out if needed, scales the page to the camera, runs the opening fade and every
        /// card's Scene, and finally draws the enlarged card over them.
        /// </summary>
        private void Draw(float dt)
        {
            if (!IsOpen) return;
            Layout();
            // The page is laid out for a camera 5.4 units tall, then scaled to the real one.
            float camScale = cam.orthographicSize / 5.4f;
            // Example: a camera with orthographicSize 5.4 keeps scale 1; one with 8.1 draws
            // everything 1.5 times larger, filling the same share of the screen.
            root.localScale = new Vector3(camScale, camScale, camScale);
            // The opening animation lasts 0.35 s.
            openT = Mathf.Min(1f, openT + dt / 0.35f);
            clockT += dt;
            float o = Gfx.EaseOutCubic(openT);
            dim.transform.localPosition = Vector3.zero;
            dim.transform.localScale = new Vector3(halfW * 2f + 1f, halfH * 2f + 1f, 1f);
            // The page darkens to 97% opacity as the open animation eases in.
            dim.color = new Color(0.02f, 0.01f, 0.06f, 0.97f * o);
            float topY = halfH - 0.9f;
            title.transform.localPosition = new Vector3(0f, topY, 0f);
            title.Colors(Color.white, AccentSoft);
            title.SetTint(new Color(1f, 1f, 1f, o));
            titleBar.transform.localPosition = new Vector3(0f, topY - title.Height * 0.5f - 0.18f, 0f);
            // The underline grows from zero to the title's width plus half a unit; the minimum
            // keeps its scale above zero.
            titleBar.transform.localScale = new Vector3(Mathf.Max(0.001f, (title.Width + 0.5f) * o), 0.04f, 1f);
            titleBar.color = Gfx.WithA(Accent, 0.8f * o);
            back.transform.localPosition = new Vector3(-halfW + 0.55f, halfH - 0.4f, 0f);
            back.Colors(new Color(1f, 1f, 1f, 0.75f), Gfx.WithA(AccentSoft, 0.6f));
            back.SetTint(new Color(1f, 1f, 1f, o));
            for (int i = 0; i < cards.Count; i++)
            {
                var c = cards[i];
                bool on = i == sel;
                // Exponential easing that does not depend on frame rate: at 60 fps each frame
                // closes about 23% of the remaining distance.
                c.Lift = Mathf.Lerp(c.Lift, on ? 1f : 0f, 1f - Mathf.Exp(-dt * 16f));
                // Cards appear one after another, delayed by 0.06 per column and 0.1 per row in
                // units of open progress. With openT × 1.6, the first card finishes at openT 0.625
                // and the last (column 4, row 2, delay 0.44) at openT 0.9.
                float delay = (i % Cols) * 0.06f + (i / Cols) * 0.1f;
                float ei = Gfx.EaseOutCubic(Mathf.Clamp01(openT * 1.6f - delay));
                // The chosen card lifts a little, lights its border and glows.
                float scale = (1f + 0.035f * c.Lift) * Mathf.Lerp(0.9f, 1f, ei);
                // Cards grow from 90% to full size as they appear, and the chosen one grows up to
                // 3.5% larger.
                c.T.localScale = new Vector3(scale, scale, 1f);
                float alph = o * ei;
                c.Glow.color = Gfx.WithA(Accent, 0.32f * c.Lift * alph);
                c.Panel.color = new Color(0.07f + 0.03f * c.Lift, 0.06f + 0.03f * c.Lift, 0.14f + 0.05f * c.Lift, 0.94f * alph);
                // Unselected borders are faint white at 0.16 alpha; the selected one moves to the
                // accent colour at 0.95.
                Color frame = Gfx.WithA(Color.Lerp(new Color(1f, 1f, 1f, 0.16f), Gfx.WithA(Accent, 0.95f), c.Lift),
                    Mathf.Lerp(0.16f, 0.95f, c.Lift) * alph);
                c.EdgeT.color = c.EdgeB.color = c.EdgeL.color = c.EdgeR.color = frame;
                c.Title.Colors(Color.white, Color.Lerp(new Color(1f, 1f, 1f, 0.8f), AccentSoft, c.Lift));
                c.Title.SetTint(new Color(1f, 1f, 1f, alph));
                c.Sum1.Colors(new Color(1f, 1f, 1f, 0.72f), new Color(1f, 1f, 1f, 0.55f));
                c.Sum2.Colors(new Color(1f, 1f, 1f, 0.72f), new Color(1f, 1f, 1f, 0.55f));
                c.Sum1.SetTint(new Color(1f, 1f, 1f, alph));
                c.Sum2.SetTint(new Color(1f, 1f, 1f, alph));
                // While a card is enlarged the thumbnails freeze (live is false) but keep drawing
                // under it.
                c.Scene.Tick(dt, alph, !bigOpen);
            }
            // The expanded card eases in over the grid.
            if (bigOpen && big != null)
            {
                // The enlarged card zooms from 92% to full size over 0.25 s.
                bigT = Mathf.Min(1f, bigT + dt / 0.25f);
                float oi = Gfx.EaseOutCubic(bigT);
                float zoom = Mathf.Lerp(0.92f, 1f, oi);
                bigRoot.localScale = new Vector3(zoom, zoom, 1f);
                bigDim.color = new Color(0.01f, 0.01f, 0.04f, 0.9f * oi);
                bigPanel.color = new Color(0.07f, 0.06f, 0.14f, 0.97f * oi);
                bigGlow.color = Gfx.WithA(Accent, 0.3f * oi);
                bigTitle.Colors(Color.white, AccentSoft);
                bigTitle.SetTint(new Color(1f, 1f, 1f, oi));
                for (int i = 0; i < bigLines.Count; i++)
                {
                    bigLines[i].Colors(Color.white, new Color(1f, 1f, 1f, 0.78f));
                    bigLines[i].SetTint(new Color(1f, 1f, 1f, oi));
                }
                // The prev/next arrows breathe.
                float breathe = 0.55f + 0.25f * Mathf.Sin(clockT * 4f);
                // The arrow alpha swings between 0.3 and 0.8, one cycle about every 1.57 s.
                bigArrowL.color = bigArrowR.color = Gfx.WithA(AccentSoft, breathe * oi);
                // The enlarged Scene always runs live.
                big.Tick(dt, oi, true);
            }
        }

        // =============== a lesson, rehearsed =======================================

        /// <summary>One lesson's live picture. Its sprites are pooled and switched on
        /// only while used.</summary>
        private sealed class Scene
        {
            /// <summary>
            /// Half extents of the strip in its local units; the full strip is 3.2 by 1.8, the 16:9
            /// shape Layout fits into each thumbnail.
            /// </summary>
            public const float VW = 1.6f, VH = 0.9f;
            /// <summary>
            /// The dove stays at this x; the world scrolls past it.
            /// </summary>
            private const float DoveX = -0.72f;
            private const float Speed = 1.25f;       // world units per second
            /// <summary>
            /// Seconds per beat; the value is also used as a length, for example the radius of the
            /// circling saw.
            /// </summary>
            private const float Beat = 0.4f;
            /// <summary>
            /// Acceleration in strip units per second squared, applied against the current
            /// gravity's up direction.
            /// </summary>
            private const float Grav = 7.5f;

            public readonly Transform Root;
            private readonly Kind kind;
            private readonly int order;
            private readonly DoveAvatar dove;
            private readonly List<DoveAvatar> flock = new List<DoveAvatar>();
            private readonly List<SpriteRenderer> pool = new List<SpriteRenderer>();
            /// <summary>
            /// How many pool sprites this frame has handed out; reset to 0 each Tick.
            /// </summary>
            private int used;

            /// <summary>
            /// The flight, computed once; pathB is only built for Practice, where it is the route
            /// that clears the gates after the restart.
            /// </summary>
            private Path path, pathB;
            /// <summary>
            /// L is the loop length in seconds; t is the loop clock, temporarily replaced by the
            /// display time while Draw runs.
            /// </summary>
            private float L, t;
            /// <summary>
            /// prevT is the loop time before this Tick's advance, used by the flock; lastShowT is
            /// the display time of the previous frame, used to find the taps in between.
            /// </summary>
            private float prevT, lastShowT;
            /// <summary>
            /// Seconds since the last shown tap; it starts high so the corner button begins unlit.
            /// </summary>
            private float lastTapAge = 9f;
            /// <summary>
            /// How many followers to show, set each frame by DrawThings for the Notes, Glide and
            /// Zen lessons.
            /// </summary>
            private int flockCount;
            /// <summary>
            /// Seconds since the Zen bump, or -1 before it; DrawFlock uses it to float the lost
            /// dove away.
            /// </summary>
            private float zenDrift = -1f;

            private readonly Color primary, bg;

            /// <summary>
            /// Creates the dove, any followers and the flight. index only picks between two blue
            /// tones by parity, so neighbouring cards differ; Zen uses its own colour and
            /// background.
            /// </summary>
            public Scene(Kind k, Transform rootT, int orderBase, int index)
            {
                kind = k;
                Root = rootT;
                order = orderBase;
                primary = k == Kind.Zen ? SongSelect.ZenColor
                    : (index % 2 == 0 ? new Color(0.30f, 0.85f, 1f) : new Color(0.45f, 0.62f, 1f));
                bg = k == Kind.Zen ? new Color(0.03f, 0.07f, 0.08f) : new Color(0.025f, 0.03f, 0.075f);
                dove = DoveAvatar.Create(Root);
                dove.TrailOn = false;
                dove.transform.localScale = Vector3.one * 0.24f;
                dove.SetSortingOffset(order + 11 - 26);
                dove.ScrollSpeed = Speed;

                // Only these three lessons show followers: two each, hidden until DrawFlock needs
                // them.
                if (k == Kind.Notes || k == Kind.Zen || k == Kind.Glide)
                    for (int i = 0; i < 2; i++)
                    {
                        var f = DoveAvatar.Create(Root);
                        f.TrailOn = false;
                        f.transform.localScale = Vector3.one * 0.17f;
                        // Followers sort six places below the main dove, so the leader draws on
                        // top.
                        f.SetSortingOffset(order + 10 - 26 - 5);
                        f.ScrollSpeed = Speed;
                        f.SetVisible(false);
                        flock.Add(f);
                    }

                Build();
            }

            /// <summary>
            /// Destroys the host object, which takes the dove, followers and pooled sprites with
            /// it; outside play mode it uses DestroyImmediate, since Destroy is not allowed there.
            /// </summary>
            public void Destroy()
            {
                if (Root == null) return;
                if (Application.isPlaying) UnityEngine.Object.Destroy(Root.gameObject);
                else UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }

            // ----- the strip -------------------------------------------------------

            private void Build()
            {
                // Describes the lesson's flight as a Script (length, target height over time and
                // timed events) and runs it once into a Path. Every Target below takes the loop
                // time in seconds, not a position.
                var s = new Script();
                float b;
                switch (kind)
                {
                    case Kind.Flap:
                        // The gentlest arc in the set, so the lesson reads as
                        // "taps keep you level".
                        s.L = 6.4f;
                        // One sine period per 6.4 s loop, so the target joins up with itself at
                        // the loop point.
                        s.Target = x => 0.32f * Mathf.Sin(2f * Mathf.PI * x / 6.4f) - 0.05f;
                        break;
                    case Kind.KickGates:
                    case Kind.MovingGates:
                        // One flap on every beat.
                        s.L = 4.8f;
                        // Taps come exactly on every beat instead of following a target; the gates
                        // in DrawThings are spaced two beats apart.
                        s.BeatTaps = true;
                        // Starts slightly below 0 instead of at Target(0).
                        s.Start = -0.1f;
                        break;
                    case Kind.Notes:
                        s.L = 6.4f;
                        // Two sine periods per loop, a livelier line for the notes to sit on.
                        s.Target = x => 0.24f * Mathf.Sin(2f * Mathf.PI * x / 3.2f) - 0.05f;
                        break;
                    case Kind.Coins:
                        s.L = 4.8f;
                        // Bump lifts the line into a hump between 1.7 and 3.0 s; at its middle,
                        // 2.35 s, the target is -0.25 + 0.62 = 0.37, and DrawThings puts the coin
                        // at that time.
                        s.Target = x => -0.25f + 0.62f * Bump(x, 1.7f, 3.0f);
                        break;
                    case Kind.Saws:
                    case Kind.Storm:
                        s.L = 4.8f;
                        s.Target = x => 0.18f * Mathf.Sin(2f * Mathf.PI * x / 2.4f) - 0.05f;
                        break;
                    case Kind.Orbs:
                        s.L = 4.8f;
                        // Low, then a high shelf from 1.2 to 3.0 s, then a smooth descent back
                        // over 1.6 s.
                        s.Target = x => x < 1.2f ? -0.5f
                            : (x < 3f ? 0.32f : Mathf.Lerp(0.32f, -0.5f, Mathf.SmoothStep(0f, 1f, (x - 3f) / 1.6f)));
                        // Forced flaps at the two orb times, each 1.5 times a normal flap; Quiet
                        // stops automatic flaps from 1 to 2 s, so only these lift the dove.
                        s.Kicks.Add(new Vector2(1.2f, 1.5f));
                        s.Kicks.Add(new Vector2(1.6f, 1.5f));
                        s.Quiet.Add(new Vector2(1f, 2f));
                        break;
                    case Kind.Rings:
                        s.L = 4.8f;
                        s.Target = x => x < 1.4f ? -0.5f
                            : (x < 2.6f ? 0.2f : Mathf.Lerp(0.2f, -0.5f, Mathf.SmoothStep(0f, 1f, (x - 2.6f) / 1.8f)));
                        // At 1.4 s the ring sets the climb speed to 1.6 flaps without recording a
                        // tap, so the corner button stays dark; Quiet suppresses automatic flaps
                        // around it.
                        s.Launch.Add(new Vector2(1.4f, 1.6f));
                        s.Quiet.Add(new Vector2(1.2f, 2.1f));
                        break;
                    case Kind.Glide:
                        s.L = 5.6f;
                        // The glide window is also a hold, so HeldAt reports the button held
                        // through it; inside it Path.Run stops automatic flaps and limits the fall
                        // speed.
                        s.Glide = new Vector2(1.2f, 3.8f);
                        s.Holds.Add(s.Glide);
                        s.Target = x => x < 1.2f ? 0.42f
                            : (x < 3.8f ? -0.4f : Mathf.Lerp(-0.2f, 0.42f, Mathf.SmoothStep(0f, 1f, (x - 3.8f) / 1.5f)));
                        break;
                    case Kind.Small:
                        s.L = 5.6f;
                        // Events are (time, value): value 1 makes the dove small at 1 s, and 0
                        // restores it at 4 s.
                        s.Minis.Add(new Vector2(1f, 1f));
                        s.Minis.Add(new Vector2(4f, 0f));
                        s.Target = x => 0.12f * Mathf.Sin(2f * Mathf.PI * x / 2.8f) - 0.08f;
                        break;
                    case Kind.Flip:
                        s.L = 5.6f;
                        // Value -1 reverses gravity at 1.2 s; value 1 restores it at 3.8 s.
                        s.Flips.Add(new Vector2(1.2f, -1f));
                        s.Flips.Add(new Vector2(3.8f, 1f));
                        s.Target = x => 0.12f * Mathf.Sin(2f * Mathf.PI * x / 2.8f);
                        break;
                    case Kind.Swoop:
                        s.L = 5.6f;
                        // Swoop runs from 1.2 to 3.6 s. The holds below cover 1.2–1.4, 1.8–2.2,
                        // 2.6–3.0 and 3.4–3.6 s, each followed by a release, which makes the
                        // zigzag.
                        s.Swoops.Add(new Vector2(1.2f, 1f));
                        s.Swoops.Add(new Vector2(3.6f, 0f));
                        b = 1.2f;
                        s.Holds.Add(new Vector2(b, b + 0.2f)); b += 0.6f;
                        s.Holds.Add(new Vector2(b, b + Beat)); b += 0.8f;
                        s.Holds.Add(new Vector2(b, b + Beat)); b += 0.8f;
                        s.Holds.Add(new Vector2(b, b + 0.2f));
                        s.Target = x => 0f;
                        // Keeps automatic flaps off just after the swoop ends.
                        s.Quiet.Add(new Vector2(3.6f, 3.75f));
                        break;
                    case Kind.Practice:
                        s.L = 5.6f;
                        s.Target = x => 0.15f * Mathf.Sin(2f * Mathf.PI * x / 2.8f);
                        // The clearing route keeps the plain sine for the whole loop; the main
                        // path copies it until 2.3 s and then aims at -0.62, the dive that ends in
                        // the crash.
                        var clearing = new Script { L = s.L, Target = s.Target };
                        s.Target = x => x < 2.3f ? 0.15f * Mathf.Sin(2f * Mathf.PI * x / 2.8f) : -0.62f;
                        pathB = Path.Run(clearing);
                        break;
                    default: // Zen: a smooth arc, like the notes card
                        s.L = 6.4f;
                        s.Target = x => 0.22f * Mathf.Sin(2f * Mathf.PI * x / 3.2f);
                        break;
                }
                L = s.L;
                path = Path.Run(s);
            }

            /// <summary>
            /// A sine-squared hump: 0 outside (a, b), rising smoothly to 1 at the midpoint. Example
            /// with (1.7, 3.0): x 2.025 gives u 0.25 and sin² = 0.5.
            /// </summary>
            private static float Bump(float x, float a, float b)
            {
                if (x <= a || x >= b) return 0f;
                float u = (x - a) / (b - a);
                return Mathf.Sin(u * Mathf.PI) * Mathf.Sin(u * Mathf.PI);
            }

            // ----- per frame -------------------------------------------------------

            public void Tick(float dt, float alpha, bool live)
            {
                // Remembered before advancing, so the flock can look for taps over exactly this
                // frame.
                prevT = t;
                // A frozen Scene still draws, just without moving.
                if (live) t += dt;
                // The practice clip runs longer than its path.
                float period = kind == Kind.Practice ? 7f : L;
                // Subtracting one period keeps the remainder, so a frame that crosses the end
                // continues from just after the start.
                if (t >= period) t -= period;
                // The pool is handed out again from its first sprite each frame.
                used = 0;

                float fade = 1f;
                // Practice fades in and out over 0.2 s at each end of its 7 s clip.
                if (kind == Kind.Practice)
                    fade = Mathf.Clamp01(Mathf.Min(t / 0.2f, (period - t) / 0.2f));

                Draw(alpha, fade, dt);

                // Switch off whatever this frame did not use, in one place.
                for (int i = used; i < pool.Count; i++)
                    if (pool[i].enabled) pool[i].enabled = false;
            }

            /// <summary>Take the next pooled renderable and set it up for this frame.</summary>
            private SpriteRenderer Spr(Sprite sp, Material m, int o, float x, float y, float sx, float sy, Color c, float rot = 0f)
            {
                // Sprites are handed out in call order, so the same pool slot can show a different
                // sprite, material or layer from frame to frame; each call sets all of them.
                SpriteRenderer r;
                if (used < pool.Count)
                    r = pool[used];
                else
                {
                    // New sprites are created only when a frame needs more than the pool holds;
                    // the pool never shrinks.
                    r = Gfx.Sprite(Root, "Bit " + pool.Count, sp, m, order + o, c);
                    pool.Add(r);
                }
                used++;
                r.enabled = true;
                // Sprite and material are only reassigned when they differ.
                if (r.sprite != sp) r.sprite = sp;
                if (r.sharedMaterial != m) r.sharedMaterial = m;
                r.sortingOrder = order + o;
                r.color = c;
                var tf = r.transform;
                tf.localPosition = new Vector3(x, y, 0f);
                tf.localRotation = rot == 0f ? Quaternion.identity : Quaternion.Euler(0f, 0f, rot);
                tf.localScale = new Vector3(sx, sy, 1f);
                return r;
            }

            /// <summary>
            /// Fades things out over the last 0.18 units inside either side of the strip; halfSize
            /// moves the fade inward by the object's half-width. Example: x 1.5 with halfSize 0
            /// gives (1.6 - 1.5) / 0.18 ≈ 0.56.
            /// </summary>
            private static float EdgeFade(float x, float halfSize = 0f) =>
                Mathf.Clamp01((VW - Mathf.Abs(x) - halfSize) / 0.18f);

            /// <summary>Local x of a thing the dove crosses at crossTime, on loop copy <paramref name="copy"/>.</summary>
            private float XAt(float crossTime, int copy) => DoveX + (crossTime + copy * L - t) * Speed;

            // -----------------------------------------------------------------------
            private void Draw(float alpha, float fade, float dt)
            {
                // alpha comes from the page fade, fade from the Practice clip fade.
                float A = alpha * fade;
                var p = path;
                float t0 = t;
                bool showDove = true;
                float showBurst = -1f;
                if (kind == Kind.Practice)
                {
                    // Fly to the crash, hold there while it bursts, rewind to the green
                    // diamond, then fly on from it along the path that clears the gates.
                    const float reach = 2.0f, crash = reach + 0.93f;
                    // Timeline of the 7 s clip: fly the crash path until 2.93 s; hide the dove
                    // while it bursts until 3.53 s; rewind the picture from 2.93 back to the
                    // diamond at 2.0 over one beat, until 3.93 s; then fly pathB from 2.0,
                    // reaching 5.07 when the clip ends.
                    if (t < crash) { t0 = t; }
                    else if (t < crash + 0.6f)
                    {
                        t0 = crash; showDove = false;
                        showBurst = t - crash;
                    }
                    else if (t < crash + 1f)
                    {
                        // Example: at t 3.73, rt is 0.5 and smoothstep gives 0.5, so the picture
                        // shows time 2.465, halfway back.
                        float rt = (t - crash - 0.6f) / Beat;
                        t0 = Mathf.Lerp(crash, reach, Mathf.SmoothStep(0f, 1f, rt));
                        showDove = false;
                    }
                    else
                    {
                        // From here the clearing route is drawn, so the same gates are passed
                        // safely.
                        t0 = reach + (t - crash - 1f); p = pathB;
                    }
                }
                float saved = t;
                // Every helper below reads t through XAt and the Path samplers, so t is swapped
                // for the display time here and restored at the end.
                t = t0;

                // 1 on each beat, decaying to about 0.001 by the next. Example: halfway through a
                // beat the pulse is exp(-3.5) ≈ 0.03. Phase keeps negative times positive, e.g.
                // Phase(-0.1, 0.4) = 0.3.
                float beat = Mathf.Exp(-(Phase(t, Beat) / Beat) * 7f);
                Color tint = bg;
                if (kind == Kind.KickGates || kind == Kind.MovingGates)
                    tint = Color.Lerp(bg, primary * 0.35f, 0.25f * beat);
                // The background fills the whole strip.
                Spr(Gfx.Px, Gfx.Alpha, 0, 0f, 0f, VW * 2.0f, VH * 2.0f, Gfx.WithA(tint, A));

                // A thin star-dust drift reads as "a world" without stealing from the hazard.
                for (int i = 0; i < 6; i++)
                {
                    // Six faint vertical lines, 0.62 apart, drift left at 0.6 of the scroll speed,
                    // wrapping over a 3.7-unit span from 1.85 down to -1.85.
                    float px = VW - Phase(t * Speed * 0.6f + i * 0.62f, VW * 2f + 0.5f) + 0.25f;
                    Spr(Gfx.Px, Gfx.Add, 1, px, 0f, 0.008f, VH * 2.0f, Gfx.WithA(primary, 0.05f * A * EdgeFade(px)));
                }
                // The floor and the ceiling are danger too.
                Spr(Gfx.Px, Gfx.Add, 1, 0f, VH - 0.01f, VW * 2.0f, 0.012f, Gfx.WithA(WorldView.DangerColor, 0.18f * A));
                Spr(Gfx.Px, Gfx.Add, 1, 0f, -VH + 0.01f, VW * 2.0f, 0.012f, Gfx.WithA(WorldView.DangerColor, 0.18f * A));

                // Sampled here, before the clock is swapped back, for the corner button.
                bool held = p.HeldAt(t);
                DrawThings(p, A, beat);
                float y = p.YAt(t), vy = p.VYAt(t);
                int g = p.GAt(t);
                bool mini = p.MiniAt(t);
                // Flap only on taps between the last shown moment and this one, and not
                // across a rewind.
                bool seen = t0 >= lastShowT || lastShowT - t0 > L * 0.5f;
                // A flap plays for each tap between the last shown time and this one. seen blocks
                // small backward jumps such as the Practice rewind, but lets a loop wrap through:
                // with L 4.8, going from 4.79 to 0.01 is a jump back of 4.78, more than half a
                // loop, so it counts.
                if (showDove && seen && p.TappedBetween(lastShowT, t0, L)) { dove.OnFlap(false); lastTapAge = 0f; }
                // Remembered even while the dove is hidden, so the rewind does not replay its
                // taps.
                lastShowT = t0;
                lastTapAge += dt;

                // The dove hides when the Scene is almost transparent, and during the crash and
                // rewind.
                dove.SetVisible(showDove && A > 0.02f);
                dove.SetGhost(A);
                dove.SetEnv(Color.Lerp(primary, Color.white, 0.3f), primary);
                // Pose takes a world position, so the local strip point is transformed through
                // Root; dt is kept above zero.
                dove.Pose(Root.TransformPoint(new Vector3(DoveX, y, 0f)), vy, g, mini, Mathf.Max(dt, 1e-4f), beat * 0.5f);

                // The crash burst, at the dove's last height, during the 0.6 s hold.
                if (showBurst >= 0f)
                    Burst(DoveX + 0.05f, y, showBurst, Color.Lerp(WorldView.DangerColor, Color.white, 0.4f), 10, 0.7f, A);

                // Only lessons with followers draw a flock.
                if (flock.Count > 0) DrawFlock(p, A, dt);

                // The button, in the corner: lit on each tap and while held.
                float tapped = held ? 1f : Mathf.Clamp01(1f - lastTapAge / 0.16f);
                const float bx = -1.44f, by = -0.74f;
                // The corner button lights fully while held and fades over 0.16 s after each tap.
                Spr(Gfx.RingThin, Gfx.Add, 9, bx, by, 0.17f, 0.17f, Gfx.WithA(Color.white, 0.4f * A));
                Spr(Gfx.Disc, Gfx.AddHot, 9, bx, by, 0.11f, 0.11f, Gfx.WithA(Color.white, 0.9f * tapped * A));
                if (tapped > 0.01f)
                    Spr(Gfx.Glow, Gfx.Add, 9, bx, by, 0.45f, 0.45f, Gfx.WithA(primary, 0.35f * tapped * A));

                // Restores the loop clock, so the display time never feeds into the next Tick's
                // advance.
                t = saved;
            }

            // ----- the things ------------------------------------------------------

            private static float Phase(float v, float m) => ((v % m) + m) % m;

            /// <summary>Everything that rides on the line except the dove and its flock.</summary>
            private void DrawThings(Path p, float A, float kick)
            {
                // Draws each lesson's objects at their crossing times; most loop over copies -1, 0
                // and 1, so an object reappears ahead as the loop restarts.
                switch (kind)
                {
                    case Kind.Flap:
                        // Four gates, 1.6 s apart.
                        for (int i = 0; i < 4; i++) GateAt(p, 0.8f + i * 1.6f, 0.36f, A);
                        break;
                    // Six gates two beats apart, from 0.2 to 4.2 s; kick brightens them on each
                    // beat.
                    case Kind.KickGates:
                        // Every gate on the beat.
                        for (int i = 0; i < 6; i++) GateAt(p, 0.2f + i * Beat * 2f, 0.30f, A, kick);
                        break;
                    case Kind.MovingGates:
                        for (int i = 0; i < 3; i++)
                        {
                            float tc = 0.6f + i * 1.6f;
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                // XAt example: with L 4.8 and t 4.5, a gate crossing at 0.6 sits
                                // at -0.72 + (0.6 - 4.5) × 1.25 ≈ -5.6 on copy 0, off the strip,
                                // but at -0.72 + (5.4 - 4.5) × 1.25 ≈ 0.41 on copy 1, just ahead
                                // of the dove.
                                float gx = XAt(tc, copy);
                                if (Mathf.Abs(gx) > VW + 0.3f) continue;
                                // The gap swings 0.42 up and down with a 1.6 s period, and the
                                // sine is zero at the moment the dove crosses, so the gap is
                                // centred on the dove's line just then.
                                float yy = p.YAt(tc)
                                    + 0.42f * Mathf.Sin(2f * Mathf.PI * ((t - (tc + copy * L)) / 1.6f));
                                Gate(gx, yy, 0.32f, A);
                            }
                        }
                        break;
                    case Kind.Notes:
                    {
                        // Dots every 0.2 s from 0.3 s; all 28 fit in the 6.4 s loop. caught counts
                        // the dots already passed this loop, and every 8 adds a follower: one from
                        // 1.7 s, two from 3.3 s.
                        int caught = 0;
                        for (int i = 0; i < 28; i++)
                        {
                            float tc = 0.3f + i * 0.2f;
                            if (tc >= L) break;
                            bool got = t >= tc;
                            if (got) caught++;
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float gx = XAt(tc, copy);
                                if (Mathf.Abs(gx) > VW + 0.2f) continue;
                                float gy = p.YAt(tc);
                                // Notes the dove has passed are gone, fading out.
                                if (copy < 0 || (copy == 0 && got)) { float age = t - (tc + copy * L); if (age < 0.35f) Burst(gx, gy, age, Color.white, 4, 0.35f, A * 0.8f); continue; }
                                // Only upcoming dots are drawn here; passed dots of this loop and
                                // all dots of the previous copy were turned into bursts above.
                                Note(gx, gy, A * EdgeFade(gx));
                            }
                        }
                        // One more dove for every 8 caught.
                        flockCount = caught / 8;
                        break;
                    }
                    case Kind.Coins:
                    {
                        // The coin sits above the easy line.
                        GateAt(p, 0.9f, 0.4f, A);
                        GateAt(p, 3.7f, 0.4f, A);
                        // The coin crosses at 2.35 s, the top of the hump in the flight.
                        float tc = 2.35f;
                        float spin = t * 5f;
                        for (int copy = -1; copy <= 1; copy++)
                        {
                            float gx = XAt(tc, copy);
                            if (copy < 0 || (copy == 0 && t >= tc)) continue;   // gone once the dove is there
                            if (Mathf.Abs(gx) > VW + 0.2f) continue;
                            Coin(gx, p.YAt(tc), A * EdgeFade(gx), spin);
                        }
                        // The three coin slots; the first fills once the dove takes it.
                        bool taken = t >= tc;
                        for (int i = 0; i < 3; i++)
                        {
                            // Three slot rings in the top-right corner.
                            float dx = 1.18f + i * 0.14f;
                            float dy = 0.76f;
                            bool show = taken && i == 0;
                            Spr(Gfx.RingThin, Gfx.Add, 8, dx, dy, 0.11f, 0.11f, Gfx.WithA(WorldView.CoinColor, 0.55f * A));
                            if (show)
                            {
                                float swell = Mathf.Clamp01((t - tc) / 0.3f);
                                // The first slot's disc swells in over 0.3 s, with a slight
                                // overshoot from EaseOutBack.
                                Spr(Gfx.Disc, Gfx.Alpha, 8, dx, dy, 0.08f * Gfx.EaseOutBack(swell), 0.08f * Gfx.EaseOutBack(swell), Gfx.WithA(WorldView.CoinColor, A));
                            }
                        }
                        // Pickup burst at the dove for 0.45 s.
                        if (taken && t - tc < 0.45f) Burst(DoveX, p.YAt(tc), t - tc, WorldView.CoinColor, 8, 0.5f, A);
                        break;
                    }
                    case Kind.Saws:
                    {
                        // Four saws, alternately 0.42 above and below the line at their crossing
                        // times.
                        float[] aw = { 0.7f, 1.9f, 3.1f, 4.2f };
                        for (int i = 0; i < aw.Length; i++)
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float gx = XAt(aw[i], copy);
                                if (Mathf.Abs(gx) > VW + 0.3f) continue;
                                float yy = p.YAt(aw[i]);
                                float cx = gx, cy = yy + (i % 2 == 0 ? 0.42f : -0.42f);
                                if (i == 2) // this one circles on the beat
                                {
                                    // The third saw circles its point once every 1.6 s with radius
                                    // Beat (0.4); the phase starts at a quarter turn, so the saw
                                    // sits straight above the line as the dove crosses.
                                    float ph = 0.5f * Mathf.PI + 2f * Mathf.PI * ((t - (aw[i] + copy * L)) / VW);
                                    cx = gx + Beat * Mathf.Cos(ph);
                                    cy = yy + Beat * Mathf.Sin(ph);
                                    Spr(Gfx.RingThin, Gfx.Add, 2, gx, yy, Beat * 2f, Beat * 2f, Gfx.WithA(WorldView.DangerColor, 0.12f * A * EdgeFade(gx)));
                                }
                                // Spins at 400 degrees a second.
                                Saw(cx, cy, 0.13f, t * -400f, A * EdgeFade(cx));
                            }
                        break;
                    }
                    case Kind.Storm:
                    {
                        // A thin warning line, then the bolt, above or below the line.
                        float[] sw = { 1.0f, 2.6f, 4.0f };
                        // Three bolts alternating 0.4 above and below the line; each is drawn
                        // across the whole strip from 0.8 s before its time to 0.2 s after.
                        for (int i = 0; i < sw.Length; i++)
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float age = t - (sw[i] + copy * L);
                                if (age < -0.8f || age > 0.2f) continue;
                                float gy = p.YAt(sw[i]) + (i % 2 == 0 ? 0.4f : -0.4f);
                                if (age < -0.03f)
                                {
                                    // Warning: over 0.8 s the line thickens from 0.008 toward 0.02
                                    // and its alpha rises from 0.15 toward 0.6.
                                    float u = 1f + age / 0.8f;
                                    Spr(Gfx.Px, Gfx.AddHot, 6, 0f, gy, VW * 2f, 0.008f + 0.012f * u, new Color(1f, 0.85f, 0.8f, (0.15f + 0.45f * u) * A));
                                }
                                else
                                {
                                    // The strike starts 0.03 s before the bolt's time: a thick
                                    // bright bar and a glow, fading out over 0.21 s.
                                    float u = Mathf.Clamp01(1f - (age + 0.03f) / 0.21f);
                                    Spr(Gfx.Px, Gfx.AddHot, 6, 0f, gy, VW * 2f, 0.16f * (0.6f + 0.6f * u),
                                        Gfx.WithA(Color.Lerp(WorldView.DangerColor, Color.white, 0.55f), 0.95f * u * A));
                                    Spr(Gfx.Glow, Gfx.Add, 5, 0f, gy, VW * 2.4f, 0.7f * u, Gfx.WithA(WorldView.DangerColor, 0.5f * u * A));
                                }
                            }
                        break;
                    }
                    case Kind.Orbs:
                        // Orbs at the script's two forced-flap times, drawn a little below the
                        // line.
                        foreach (float tc in new[] { 1.2f, 1.6f })
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float gx = XAt(tc, copy);
                                if (Mathf.Abs(gx) > VW + 0.3f) continue;
                                float age = t - (tc + copy * L);
                                // After the dove crosses, age is positive and Orb draws the
                                // expanding ring instead.
                                Orb(gx, p.YAt(tc) - 0.02f, age, A * EdgeFade(gx));
                            }
                        GateAt(p, 2.4f, 0.36f, A);
                        GateAt(p, 0.5f, 0.38f, A);
                        break;
                    case Kind.Rings:
                    {
                        // The ring sits at the launch time set in Build.
                        float tc = 1.4f;
                        for (int copy = -1; copy <= 1; copy++)
                        {
                            float gx = XAt(tc, copy);
                            if (Mathf.Abs(gx) > VW + 0.3f) continue;
                            RingThing(gx, p.YAt(tc), t - (tc + copy * L), A * EdgeFade(gx));
                        }
                        GateAt(p, 1.95f, 0.3f, A);
                        GateAt(p, 3.6f, 0.4f, A);
                        break;
                    }
                    case Kind.Glide:
                    {
                        // Drifting light along the long note; brighter while held.
                        bool held = p.HeldAt(t);
                        // 70 motes of light scattered through the glide window, with times,
                        // offsets and sizes from Hash, so each stays in the same place from frame
                        // to frame.
                        for (int i = 0; i < 70; i++)
                        {
                            // born picks the mote's crossing time within 1.2–3.8 s.
                            float born = Hash(i * 3 + 1);
                            float tc = Mathf.Lerp(1.2f, 3.8f, born);
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float gx = XAt(tc, copy) + (Hash(i * 7 + 2) - 0.5f) * 0.1f;
                                if (Mathf.Abs(gx) > VW) continue;
                                float rise = (Hash(i * 5 + 3) - 0.5f) * 0.36f;
                                float gy = p.YAt(tc) + rise + 0.03f * Mathf.Sin(t * 2f + i);
                                float twinkle = 0.5f + 0.5f * Mathf.Sin(t * 3f + i * 1.7f);
                                Color c = Color.Lerp(primary, Color.white, held ? 0.55f : 0.3f);
                                Spr(Gfx.Glow, Gfx.Add, 3, gx, gy, 0.14f + 0.08f * Hash(i), 0.14f + 0.08f * Hash(i),
                                    Gfx.WithA(c, (held ? 0.5f : 0.3f) * twinkle * A * EdgeFade(gx)));
                            }
                        }
                        GateAt(p, 0.6f, 0.4f, A);
                        GateAt(p, 4.6f, 0.4f, A);
                        // Holding through the whole window earns a follower at 3.8 s, with a
                        // burst.
                        flockCount = t >= 3.8f ? 1 : 0;
                        if (t >= 3.8f && t < 4f + 0.3f) Burst(DoveX, p.YAt(3.8f), t - 3.8f, Color.Lerp(primary, Color.white, 0.5f), 8, 0.6f, A);
                        break;
                    }
                    case Kind.Small:
                        // Short portals at the shrink and restore times; the three narrow gates
                        // (half-gap 0.22) come while the dove is small.
                        PortalAt(1f, WorldView.MiniColor, false, A);
                        PortalAt(4f, WorldView.BigColor, false, A);
                        GateAt(p, 1.9f, 0.22f, A);
                        GateAt(p, 2.6f, 0.22f, A);
                        GateAt(p, 3.3f, 0.22f, A);
                        GateAt(p, 5f, 0.38f, A);
                        break;
                    case Kind.Flip:
                        // Tall portals at the flip times; the gates between them are flown with
                        // gravity reversed.
                        PortalAt(1.2f, WorldView.FlipColor, true, A);
                        PortalAt(3.8f, WorldView.UnflipColor, true, A);
                        GateAt(p, 2.2f, 0.36f, A);
                        GateAt(p, 3.0f, 0.36f, A);
                        GateAt(p, 4.8f, 0.38f, A);
                        break;
                    case Kind.Swoop:
                        PortalAt(1.2f, WorldView.SwoopColor, true, A);
                        PortalAt(3.6f, Color.Lerp(WorldView.SwoopColor, Color.white, 0.55f), true, A);
                        // The zigzag to follow, drawn ahead of the dove.
                        for (int i = 0; i < 70; i++)
                        {
                            // Dots every 0.04 s along the swooping line, drawn only ahead of the
                            // dove, so the part yet to fly shows.
                            float tc = 1.2f + i * 0.04f;
                            if (tc > 3.6f) break;
                            for (int copy = -1; copy <= 1; copy++)
                            {
                                float gx = XAt(tc, copy);
                                if (gx < DoveX + 0.05f || Mathf.Abs(gx) > VW) continue;
                                Spr(Gfx.Disc, Gfx.AddHot, 4, gx, p.YAt(tc), 0.028f, 0.028f, Gfx.WithA(WorldView.SwoopColor, 0.85f * A * EdgeFade(gx)));
                            }
                        }
                        GateAt(p, 0.5f, 0.38f, A);
                        GateAt(p, 4.8f, 0.38f, A);
                        break;
                    case Kind.Practice:
                        // Diamonds at the restart point (2 s) and at 0.4 s (the value of Beat).
                        CheckpointAt(p, 2f, A);
                        CheckpointAt(p, Beat, A);
                        // Gates are placed at the clearing route's heights: the crash path leaves
                        // that line after 2.3 s, and its crash at 2.93 s comes just before the
                        // gate at 3 s.
                        GateFixed(3f, pathB.YAt(3f), 0.32f, A);
                        GateFixed(4.4f, pathB.YAt(4.4f), 0.34f, A);
                        GateFixed(1.2f, pathB.YAt(1.2f), 0.36f, A);
                        // The diamond flashes when the dove restarts from it.
                        if (t >= 2f && t < 2f + 0.5f && p == pathB)
                        {
                            // p equals pathB only after the rewind, so the flash plays once, as
                            // the dove restarts from the diamond.
                            Burst(DoveX, p.YAt(2f), t - 2f, WorldView.BigColor, 8, 0.5f, A);
                        }
                        break;
                    case Kind.Zen:
                    {
                        // A bump on the low gate costs one of the two doves, and the run goes on.
                        GateAt(p, 0.8f, 0.4f, A);
                        // The gate's centre is 0.24 below the line with a half-gap of 0.26, so its
                        // upper wall starts 0.02 above the line and the dove brushes it at 2.6 s.
                        float bump = 2.6f;
                        for (int copy = -1; copy <= 1; copy++)
                        {
                            float gx = XAt(bump, copy);
                            if (Mathf.Abs(gx) > VW + 0.3f) continue;
                            float gy = p.YAt(bump) - 0.24f;
                            Gate(gx, gy, 0.26f, A);
                            float age = t - (bump + copy * L);
                            if (age >= 0f && age < 0.5f) Burst(DoveX, gy + 0.27f, age, Color.white, 8, Beat, A * 0.7f);
                        }
                        GateAt(p, 4.4f, 0.4f, A);
                        // Two followers before the bump, one after.
                        flockCount = t >= bump ? 1 : 2;
                        zenDrift = t >= bump ? t - bump : -1f;
                        break;
                    }
                }
            }

            /// <summary>The flock trailing the dove, flying the same line a little later.</summary>
            private void DrawFlock(Path p, float A, float dt)
            {
                for (int i = 0; i < flock.Count; i++)
                {
                    var d = flock[i];
                    bool have = i < flockCount;
                    float drift = -1f;
                    // In Zen the dove lost in the bump drifts off and fades.
                    if (kind == Kind.Zen && i == 1 && zenDrift >= 0f && zenDrift < 1.4f)
                    {
                        // The second follower stays shown for 1.4 s after the bump, so it can
                        // drift away.
                        have = true;
                        drift = zenDrift;
                    }
                    if (!have) { d.SetVisible(false); continue; }
                    float want = 0.22f + i * 0.2f;
                    float age = t - want;
                    float gy = p.YAt(Phase(age, L)) + (i == 0 ? 0.12f : -0.12f);
                    float dxo = -0.98f - i * 0.2f;
                    float a = A;
                    // Drift moves the lost dove right by 0.5 and up by 0.45 units a second, while
                    // its alpha falls to 0 over 1.4 s.
                    if (drift >= 0f) { dxo += drift * 0.5f; gy += drift * 0.45f; a *= Mathf.Clamp01(1f - drift / 1.4f); }
                    d.SetVisible(a > 0.02f);
                    d.SetGhost(a * 0.85f);
                    d.SetEnv(Color.Lerp(primary, Color.white, 0.3f), primary);
                    // A follower flaps when the leader's path had a tap at the follower's delayed
                    // time within this frame.
                    if (p.TappedBetween(Phase(prevT - want, L), Phase(age, L), L)) d.OnFlap(false);
                    // Followers always get normal gravity and full size.
                    d.Pose(Root.TransformPoint(new Vector3(dxo, gy, 0f)), p.VYAt(Phase(age, L)), 1, false, Mathf.Max(dt, 1e-4f), 0f);
                }
            }

            /// <summary>
            /// A gate on the flight line, its gap centred 0.06 above the line at the crossing time.
            /// </summary>
            private void GateAt(Path p, float tc, float half, float A, float kick = 0f)
            {
                for (int copy = -1; copy <= 1; copy++)
                {
                    float gx = XAt(tc, copy);
                    if (Mathf.Abs(gx) <= VW + 0.3f) Gate(gx, p.YAt(tc) + 0.06f, half, A, kick);
                }
            }

            /// <summary>
            /// Like GateAt but at a given height, for the Practice gates, which follow pathB
            /// whichever route is drawn.
            /// </summary>
            private void GateFixed(float tc, float gy, float half, float A)
            {
                for (int copy = -1; copy <= 1; copy++)
                {
                    float gx = XAt(tc, copy);
                    if (Mathf.Abs(gx) <= VW + 0.3f) Gate(gx, gy + 0.06f, half, A);
                }
            }

            /// <summary>
            /// Draws the walls from the gap to the ceiling and to the floor; kick brightens the
            /// glow and thickens the lip.
            /// </summary>
            private void Gate(float x, float gy, float half, float A, float kick = 0f)
            {
                // Fades as the wall's edge reaches either side of the strip; a fully faded gate
                // draws nothing.
                float a = A * EdgeFade(x, 0.1f);
                if (a <= 0.001f) return;
                // Two walls, above and below the gap, in the world's own colours.
                float hw = 0.1f;
                Color body = Gfx.WithA(Color.Lerp(primary * 0.22f, Color.black, 0.2f), 0.9f * a);
                Color rim = Gfx.WithA(Color.Lerp(primary, Color.white, 0.25f), 0.85f * a);
                Color cap = Gfx.WithA(Color.Lerp(primary, Color.white, 0.5f + 0.5f * kick), a);
                for (int side = 0; side < 2; side++)
                {
                    bool up = side == 0;
                    float edge = up ? gy + half : gy - half;
                    float tip = up ? VH : -VH;
                    float len = up ? tip - edge : edge - tip;
                    // A gap that reaches the ceiling or floor leaves no wall on that side.
                    if (len <= 0.01f) continue;
                    float mid = (edge + tip) * 0.5f;
                    // Layers in sort order: a glow at the lip, the dark body, two rim lines, a
                    // faint centre line, then the lip bar.
                    Spr(Gfx.Glow, Gfx.Add, 2, x, edge, 0.6f, 0.25f, Gfx.WithA(primary, (0.25f + 0.4f * kick) * a));
                    Spr(Gfx.Px, Gfx.Alpha, 3, x, mid, hw * 2f, len, body);
                    Spr(Gfx.Px, Gfx.AddHot, 4, x - hw, mid, 0.010f, len, rim);
                    Spr(Gfx.Px, Gfx.AddHot, 4, x + hw, mid, 0.010f, len, rim);
                    Spr(Gfx.Px, Gfx.Add, 4, x, mid, 0.008f, Mathf.Max(0.01f, len - 0.1f), Gfx.WithA(primary, 0.35f * a));
                    Spr(Gfx.Px, Gfx.AddHot, 5, x, edge + (up ? 0.008f : -0.008f), hw * 1.9f, 0.018f + 0.012f * kick, cap);
                }
            }

            private void Note(float x, float y, float a)
            {
                if (a <= 0.001f) return;
                // Each dot pulses by ±12%, offset by its x so neighbours do not pulse together.
                float pulse = 1f + 0.12f * Mathf.Sin(t * 9f + x * 3f);
                Color c = Color.white;
                Spr(Gfx.Glow, Gfx.Add, 5, x, y, 0.2f * pulse, 0.2f * pulse, Gfx.WithA(c, 0.45f * a));
                Spr(Gfx.Diamond, Gfx.AddHot, 6, x, y, 0.075f, 0.075f, Gfx.WithA(c, a));
            }

            private void Coin(float x, float y, float a, float spin)
            {
                if (a <= 0.001f) return;
                var c = WorldView.CoinColor;
                Spr(Gfx.Glow, Gfx.Add, 5, x, y, 0.42f, 0.42f, Gfx.WithA(c, 0.5f * a));
                // The coin's width follows |cos(spin)| between 25% and 100%, so it looks like it
                // turns.
                Spr(Gfx.Coin, Gfx.Alpha, 6, x, y, 0.15f * (0.25f + 0.75f * Mathf.Abs(Mathf.Cos(spin))), 0.15f, Gfx.WithA(c, a));
                Spr(Gfx.RingThin, Gfx.AddHot, 7, x, y, 0.2f, 0.2f, Gfx.WithA(c, 0.7f * a));
            }

            private void Saw(float x, float y, float r, float rot, float a)
            {
                if (a <= 0.001f) return;
                Color c = WorldView.DangerColor;
                Spr(Gfx.Glow, Gfx.Add, 4, x, y, r * 3.2f, r * 3.2f, Gfx.WithA(c, 0.45f * a));
                Spr(Gfx.Disc, Gfx.Alpha, 5, x, y, r * 1.6f, r * 1.6f, Gfx.WithA(Color.black, a));
                // rot is in degrees around z.
                Spr(Gfx.Saw, Gfx.Alpha, 6, x, y, r * 2.0f, r * 2.0f, Gfx.WithA(Color.Lerp(c, Color.white, 0.2f), a), rot);
                Spr(Gfx.RingThin, Gfx.AddHot, 7, x, y, r * 0.7f, r * 0.7f, Gfx.WithA(Color.white, 0.8f * a));
            }

            private void Orb(float x, float y, float age, float a)
            {
                if (a <= 0.001f) return;
                Color c = WorldView.OrbColor;
                // After the dove passes, the orb becomes a ring that grows to 2.5 times its size
                // and fades over 0.35 s, then disappears.
                if (age >= 0f)
                {
                    float u = Mathf.Clamp01(age / 0.35f);
                    if (u >= 1f) return;
                    Spr(Gfx.RingSprite, Gfx.AddHot, 6, x, y, 0.26f * (1f + 1.5f * u), 0.26f * (1f + 1.5f * u), Gfx.WithA(c, (1f - u) * a));
                    return;
                }
                float pulse = 1f + 0.08f * Mathf.Sin(t * 10f);
                Spr(Gfx.Glow, Gfx.Add, 4, x, y, 0.52f, 0.52f, Gfx.WithA(c, 0.45f * a));
                Spr(Gfx.Disc, Gfx.Alpha, 5, x, y, 0.26f * 0.6f, 0.26f * 0.6f, Gfx.WithA(c, 0.9f * a));
                Spr(Gfx.RingSprite, Gfx.AddHot, 6, x, y, 0.26f * pulse, 0.26f * pulse, Gfx.WithA(c, a));
                Spr(Gfx.Diamond, Gfx.AddHot, 7, x, y, 0.04f, 0.04f, Gfx.WithA(Color.white, a));
            }

            private void RingThing(float x, float y, float age, float a)
            {
                if (a <= 0.001f) return;
                Color c = WorldView.RingColor;
                // After the crossing, the ring grows by 60% and fades over one beat.
                float grow = age < 0f ? 0f : Mathf.Clamp01(age / Beat);
                float s2 = 1f + 0.6f * grow;
                float va = (1f - grow) * a;
                if (va <= 0.001f) return;
                Spr(Gfx.Glow, Gfx.Add, 4, x, y, 0.68f * s2, 0.68f * s2, Gfx.WithA(c, 0.45f * va));
                Spr(Gfx.RingSprite, Gfx.AddHot, 6, x, y, 0.34f * s2, 0.34f * s2, Gfx.WithA(c, va));
                Spr(Gfx.RingThin, Gfx.Add, 6, x, y, 0.17f * 1.4f * s2, 0.17f * 1.4f * s2, Gfx.WithA(c, 0.6f * va));
                Spr(Gfx.Chevron, Gfx.AddHot, 7, x, y, 0.09f, 0.11f, Gfx.WithA(Color.white, va), 90f);
            }

            private void PortalAt(float tc, Color col, bool tall, float A)
            {
                for (int copy = -1; copy <= 1; copy++)
                {
                    float x = XAt(tc, copy);
                    if (Mathf.Abs(x) > VW + 0.3f) continue;
                    float a = A * EdgeFade(x, 0.1f);
                    if (a <= 0.001f) continue;
                    float h = tall ? VH * 2f : 0.95f;
                    // A tall portal spans the strip; a short one sits on the run's line.
                    float gy = tall ? 0f : path.YAt(tc);
                    float age = t - (tc + copy * L);
                    // After the crossing, the portal dims to 40% over 0.5 s, with a widening
                    // flash.
                    float burst = age < 0f ? 0f : Mathf.Clamp01(age / 0.5f);
                    float fade = a * (1f - 0.6f * burst);
                    Spr(Gfx.Beam, Gfx.Add, 3, x, gy, 0.42f, h, Gfx.WithA(col, 0.45f * fade));
                    Spr(Gfx.Px, Gfx.AddHot, 7, x - 0.1f, gy, 0.022f, h, Gfx.WithA(col, fade));
                    Spr(Gfx.Px, Gfx.AddHot, 7, x + 0.1f, gy, 0.022f, h, Gfx.WithA(col, fade));
                    Spr(Gfx.Chevron, Gfx.AddHot, 8, x, gy, 0.08f, 0.1f, Gfx.WithA(Color.white, 0.9f * fade));
                    if (age >= 0f && age < 0.5f)
                        Spr(Gfx.Glow, Gfx.Add, 8, x, gy, 0.8f * (1f + age * 2f), h * 0.6f, Gfx.WithA(col, 0.5f * (1f - age / 0.5f) * a));
                }
            }

            private void CheckpointAt(Path p, float tc, float A)
            {
                for (int copy = -1; copy <= 1; copy++)
                {
                    float x = XAt(tc, copy);
                    if (Mathf.Abs(x) > VW + 0.2f) continue;
                    float a = A * EdgeFade(x);
                    // A beam through the strip marks the diamond's x; the diamond itself sits on
                    // the line.
                    Spr(Gfx.Beam, Gfx.Add, 3, x, 0f, 0.14f, 1.8f, Gfx.WithA(WorldView.BigColor, 0.32f * a));
                    Spr(Gfx.Diamond, Gfx.AddHot, 7, x, p.YAt(tc), 0.13f, 0.13f, Gfx.WithA(WorldView.BigColor, a));
                    Spr(Gfx.Glow, Gfx.Add, 6, x, p.YAt(tc), 0.4f, 0.4f, Gfx.WithA(WorldView.BigColor, 0.45f * a));
                }
            }

            /// <summary>A ring of dots flying outward, for the hit and the pickup.</summary>
            private void Burst(float x, float y, float age, Color col, int n, float life, float A)
            {
                // Draws only during its life; age is seconds since the event.
                if (age < 0f || age > life) return;
                float u = age / life;
                for (int i = 0; i < n; i++)
                {
                    // n dots spaced evenly around a circle, turned by 0.4 rad, flying out from
                    // 0.05 to 0.5 with EaseOutCubic while shrinking and fading. Example: with n 8
                    // the first dot sits at about 0.79 rad.
                    float ang = (i + 0.5f) / n * Mathf.PI * 2f + 0.4f;
                    float rad = 0.05f + 0.45f * Gfx.EaseOutCubic(u);
                    float px = x + Mathf.Cos(ang) * rad;
                    float py = y + Mathf.Sin(ang) * rad;
                    Spr(Gfx.Glow, Gfx.Add, 8, px, py, 0.12f * (1f - u), 0.12f * (1f - u),
                        Gfx.WithA(col, (1f - u) * A * EdgeFade(px)));
                }
                // The impact ring, over the first half.
                if (u < 0.5f)
                    Spr(Gfx.RingThin, Gfx.Add, 8, x, y, 0.2f + u * 0.8f, 0.2f + u * 0.8f, Gfx.WithA(col, (0.5f - u) * A));
            }

            /// <summary>
            /// Turns an integer into a repeatable value in 0..1 from the low 16 bits of a mixed
            /// product; unchecked lets the multiplications wrap.
            /// </summary>
            private static float Hash(int i)
            {
                unchecked
                {
                    uint h = (uint)i * 2654435761u;
                    h = (h ^ (h >> 13)) * 1540483477u;
                    h = h ^ (h >> 15);
                    return (h & 0xFFFF) / 65535f;
                }
            }

            // =======================================================================
            //  The run, laid out once at startup and sampled by time afterwards.
            // =======================================================================
            private sealed class Script
            {
                /// <summary>
                /// Loop length in seconds.
                /// </summary>
                public float L = 4.8f;
                /// <summary>
                /// Target height for a given loop time; automatic flaps follow it.
                /// </summary>
                public System.Func<float, float> Target = _ => 0f;
                // Events are (time, value) or (start, end).
                public readonly List<Vector2> Flips = new List<Vector2>();
                public readonly List<Vector2> Minis = new List<Vector2>();
                public readonly List<Vector2> Swoops = new List<Vector2>();
                public readonly List<Vector2> Holds = new List<Vector2>();
                /// <summary>
                /// The default window (-1, -1) is empty, so no lesson glides unless it sets one.
                /// </summary>
                public Vector2 Glide = new Vector2(-1f, -1f);
                public readonly List<Vector2> Kicks = new List<Vector2>();
                public readonly List<Vector2> Launch = new List<Vector2>();
                public readonly List<Vector2> Quiet = new List<Vector2>();
                /// <summary>
                /// Flap on every beat instead of following Target.
                /// </summary>
                public bool BeatTaps;
                /// <summary>
                /// NaN means start at Target(0).
                /// </summary>
                public float Start = float.NaN;
            }

            private sealed class Path
            {
                /// <summary>
                /// Samples per second: L × Hz samples per loop, e.g. 576 for 4.8 s.
                /// </summary>
                private const int Hz = 120;
                private float[] y, vy;
                private sbyte[] g;
                private bool[] mini, held;
                /// <summary>
                /// Tap times in seconds from the final pass, in rising order.
                /// </summary>
                private readonly List<float> taps = new List<float>();
                private int n;
                private float L;

                /// <summary>
                /// Simulates the flight step by step and stores height, vertical speed, gravity
                /// sign, size and hold state for each sample.
                /// </summary>
                public static Path Run(Script s)
                {
                    var p = new Path { L = s.L };
                    int n = Mathf.RoundToInt(s.L * Hz);
                    p.n = n;
                    p.y = new float[n]; p.vy = new float[n]; p.g = new sbyte[n]; p.mini = new bool[n]; p.held = new bool[n];
                    float dt = 1f / Hz;
                    // All of this state carries over between passes, so each pass starts from
                    // where the previous one ended.
                    float y = float.IsNaN(s.Start) ? s.Target(0f) : s.Start;
                    float vgo = 0f;
                    int gv = 1;
                    bool minim = false, swoop = false, lastSwoop = false;
                    // Seconds since the last flap; it starts at 1 so the first automatic flap is
                    // allowed at once.
                    float lastTap = 1f;
                    // 48 samples at 120 Hz.
                    int beatStep = Mathf.RoundToInt(Beat * Hz);

                    // Three passes, keeping the last, so the loop settles into itself.
                    for (int pass = 0; pass < 3; pass++)
                    for (int i = 0; i < n; i++)
                    {
                        // Sample i covers [tt, tn); an event fires in the one sample whose
                        // interval holds its time.
                        float tt = i * dt, tn = tt + dt;
                        // A flip event with a negative value sets gravity to -1, otherwise to 1.
                        foreach (var f in s.Flips) if (f.x >= tt && f.x < tn) gv = f.y < 0 ? -1 : 1;
                        foreach (var mv in s.Minis) if (mv.x >= tt && mv.x < tn) minim = mv.y > 0.5f;
                        foreach (var w in s.Swoops) if (w.x >= tt && w.x < tn) swoop = w.y > 0.5f;
                        bool held = false;
                        // Holds are intervals, true for every sample inside them.
                        foreach (var h in s.Holds) if (tt >= h.x && tt < h.y) held = true;
                        bool glide = tt >= s.Glide.x && tt < s.Glide.y;

                        float flap = minim ? 0.95f : 1.5f;
                        bool want = false;
                        float amp = 1f;
                        // A kick forces a flap with its own strength.
                        foreach (var k in s.Kicks) if (k.x >= tt && k.x < tn) { want = true; amp = k.y; }
                        // A launch sets the climb speed directly and records no tap.
                        foreach (var launch in s.Launch) if (launch.x >= tt && launch.x < tn) vgo = gv * flap * launch.y;
                        // In swoop, holding climbs and letting go dives; no taps.
                        if (!swoop && !want)
                        {
                            if (s.BeatTaps)
                            {
                                // Every beatStep samples, starting at sample 0.
                                want = i % beatStep == 0;
                            }
                            else
                            {
                                bool quiet = glide;
                                foreach (var q in s.Quiet) if (tt >= q.x && tt < q.y) quiet = true;
                                // Automatic flap when the dove is on the low side of the target
                                // and moving away from it, at most once per 0.12 s; gv flips both
                                // tests under reversed gravity. Example: with normal gravity,
                                // target 0.3 and y 0.1 while falling, it flaps.
                                if (!quiet && (s.Target(tt) - y) * gv > 0f && vgo * gv < 0f && lastTap > 0.12f) want = true;
                            }
                        }
                        // In a swoop, each new hold counts as a tap, used only for display.
                        if (swoop && held && !lastSwoop && pass == 2) p.taps.Add(tt);
                        lastSwoop = held;
                        // A flap sets the vertical speed outright: 1.5, or 0.95 when small, times
                        // amp, in the gravity's up direction.
                        if (want && !swoop) { vgo = gv * flap * amp; lastTap = 0f; if (pass == 2) p.taps.Add(tt); }
                        lastTap += dt;

                        // In a swoop the speed is fixed: 0.75 up while held, 0.75 down otherwise.
                        if (swoop) vgo = gv * (held ? 0.75f : -0.75f);
                        else
                        {
                            // Gravity first, then a fall speed limit of 2.6, or 0.22 while holding
                            // in a glide; cap is the speed measured in the gravity's up direction.
                            vgo -= gv * Grav * dt;
                            float cap = vgo * gv;
                            if (glide && held) cap = Mathf.Max(cap, -0.22f);   // gliding sinks slowly
                            cap = Mathf.Max(cap, -2.6f);
                            vgo = cap * gv;
                        }
                        y += vgo * dt;
                        // Only the last pass is stored, so the recorded loop starts from the state
                        // the previous loop ended in.
                        if (pass == 2)
                        {
                            p.y[i] = y; p.vy[i] = vgo; p.g[i] = (sbyte)gv; p.mini[i] = minim; p.held[i] = held;
                        }
                    }

                    // Spread the gap between the end and the start over the clip, so it loops seamlessly.
                    float over = p.y[n - 1] + p.vy[n - 1] * dt - p.y[0];
                    // Spreads the remaining mismatch linearly: sample i drops by over × i / n.
                    // Example: with over 0.06 and n 576, sample 288 drops 0.03 and the last sample
                    // almost the full 0.06.
                    for (int i = 0; i < n; i++) p.y[i] -= over * i / (float)n;
                    return p;
                }

                /// <summary>
                /// Sample index for any time, wrapped into the loop by Phase and clamped to the
                /// array.
                /// </summary>
                private int I(float t) => Mathf.Clamp(Mathf.FloorToInt(Phase(t, L) * Hz), 0, n - 1);
                public float YAt(float t)
                {
                    float u = Phase(t, L) * Hz;
                    // Interpolates between neighbouring samples; the last sample blends into
                    // sample 0. Example at 120 Hz: t 0.0125 gives u 1.5, halfway between samples 1
                    // and 2.
                    int a = Mathf.Clamp(Mathf.FloorToInt(u), 0, n - 1), b = (a + 1) % n;
                    return Mathf.Lerp(y[a], y[b], u - Mathf.Floor(u));
                }
                public float VYAt(float t) => vy[I(t)];
                public int GAt(float t) => g[I(t)];
                public bool MiniAt(float t) => mini[I(t)];
                public bool HeldAt(float t) => held[I(t)];
                public bool TappedBetween(float a, float b, float loop)
                {
                    // Both ends are wrapped; when a > b the interval runs past the loop end.
                    // Example with loop 4.8: from 4.7 to 0.05 includes a tap at 4.75 or at 0.
                    a = Phase(a, loop); b = Phase(b, loop);
                    // Equal ends mean no time has passed, for instance while a Scene is frozen,
                    // and never report a tap.
                    if (Mathf.Approximately(a, b)) return false;
                    foreach (float tap in taps)
                        if (a < b ? (tap > a && tap <= b) : (tap > a || tap <= b)) return true;
                    return false;
                }
            }
        }
    }
}
