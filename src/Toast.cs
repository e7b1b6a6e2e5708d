/*
 * Shows achievement unlock notices one at a time, parented to the camera. While Allowed is set,
 * LateUpdate drains new unlocks into a queue each frame. When no notice is showing, it dequeues
 * the next one and runs timer t through a slide-in, a hold and a slide-out, then goes idle again.
 * Clearing Allowed stops new unlocks being taken and stops the next notice starting, but one
 * already showing plays to its end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // Achievement pop-up that slides in at the top right, holds for a few seconds and slides back
    // out. While allowed, newly unlocked achievements are queued and shown one at a time.
    public sealed class Toast : MonoBehaviour
    {
        public bool Allowed;
        public System.Action<string, float> Sfx;

        /// <summary>
        /// Unlocks waiting to be shown; one is taken per notice.
        /// </summary>
        readonly Queue<Achievements.Def> queue = new Queue<Achievements.Def>();
        /// <summary>
        /// Reused buffer that Achievements.TakeNew fills each frame.
        /// </summary>
        readonly List<Achievements.Def> scratch = new List<Achievements.Def>();
        const int Order = 260;
        const float Hold = 3.2f;
        /// <summary>
        /// Seconds into the current notice, or -1 when none is showing.
        /// </summary>
        float t = -1f;
        Camera cam;
        Transform root;
        SpriteRenderer back;
        SpriteRenderer edge;
        BlockText head;
        BlockText body;

        /// <summary>
        /// Places the toast 4.6 in front of the camera, with sorting orders from 260 up, above the
        /// text page's range, so it draws over an open page.
        /// </summary>
        public static Toast Create(Camera cam)
        {
            var go = new GameObject("Toast");
            go.transform.SetParent(cam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 4.6f);
            var toast = go.AddComponent<Toast>();
            toast.cam = cam;
            toast.root = go.transform;
            toast.back = Gfx.Sprite(toast.root, "Back", Gfx.Px, Gfx.Alpha, Order, new Color(0.03f, 0.02f, 0.08f, 0.9f));
            toast.edge = Gfx.Sprite(toast.root, "Edge", Gfx.Px, Gfx.AddHot, Order + 1, WorldView.CoinColor);
            toast.head = BlockText.Create(toast.root, "Toast head", 0.032f, Order + 2);
            toast.head.Alignment = BlockText.Align.Left;
            toast.head.Set("* ACHIEVEMENT UNLOCKED");
            toast.body = BlockText.Create(toast.root, "Toast body", 0.050f, Order + 2);
            toast.body.Alignment = BlockText.Align.Left;
            toast.SetVisible(false);
            return toast;
        }

        void SetVisible(bool v)
        {
            back.enabled = v;
            edge.enabled = v;
            head.gameObject.SetActive(v);
            body.gameObject.SetActive(v);
        }

        void LateUpdate()
        {
            if (cam == null) return;

            if (Allowed)
            {
                Achievements.TakeNew(scratch);
                foreach (var a in scratch) queue.Enqueue(a);
            }

            if (t < 0f)
            {
                if (!Allowed || queue.Count == 0)
                {
                    SetVisible(false);
                    return;
                }
                var next = queue.Dequeue();
                body.Set(next.Title);
                t = 0f;
                Sfx?.Invoke("ui_select", 0.6f);
            }

            t += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // A notice lasts Hold + 0.35 seconds in total. The slide-in takes the first 0.35, and
            // the slide-out runs from Hold to the end.
            if (t > Hold + 0.35f)
            {
                t = -1f;
                SetVisible(false);
                return;
            }
            SetVisible(true);

            float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
            float halfH = 5.4f, halfW = 5.4f * aspect;
            float k = cam.orthographicSize / 5.4f;
            root.localScale = new Vector3(k, k, k);

            // Width is the wider of the two texts plus 0.8, but never below 3.2.
            float width = Mathf.Max(Hold, Mathf.Max(body.Width, head.Width) + 0.8f);
            float slide = Gfx.EaseOutBack(Mathf.Clamp01(t / 0.35f));
            float leave = Gfx.EaseOutCubic(Mathf.Clamp01((t - Hold) / 0.35f));
            // In from the right side, return the same way.
            float x = halfW - 0.4f - width * 0.5f + (1f - slide + leave) * (width + 0.6f);
            float topY = halfH - 1.35f;
            back.transform.localPosition = new Vector3(x, topY, 0f);
            back.transform.localScale = new Vector3(width, 1.05f, 1f);
            edge.transform.localPosition = new Vector3(x - width * 0.5f + 0.03f, topY, 0f);
            edge.transform.localScale = new Vector3(0.06f, 1.05f, 1f);

            head.transform.localPosition = new Vector3(x - width * 0.5f + 0.35f, topY + 0.24f, 0f);
            head.Colors(WorldView.CoinColor, Color.Lerp(WorldView.CoinColor, Color.white, 0.3f));
            body.transform.localPosition = new Vector3(x - width * 0.5f + 0.35f, topY - 0.16f, 0f);
            body.Colors(Color.white, new Color(1f, 1f, 1f, 0.8f));
        }
    }
}
