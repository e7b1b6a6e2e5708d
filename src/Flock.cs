/*
 * Each Tick records the lead dove's position, vertical speed and gravity with a timestamp and
 * drops samples older than four seconds. Each shown member is then posed at where the lead was a
 * short delay ago, offset by its slot, and eased in from off to the side while it joins. Members
 * are pooled: a Born below -50 marks a free one, Add and Free reuse those before creating avatars,
 * and a leaving member drifts upward, fades out over LeaveTime and then returns to the pool. Count
 * can rise past the twelve shown members.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
  /// <summary>
  /// Doves that join one per eight notes caught and trail the lead dove along the path it flew a moment ago.
  /// A miss sends the newest one away, and a scatter sends them all off. Purely visual: nothing reads them.
  /// </summary>
  public sealed class Flock
  {
    /// <summary>One bird joins per this many notes hit in a run.</summary>
    public const int NotesPerDove = 8;

    private const int MaxVisible = 12;
    private const float JoinTime = 0.9f;
    private const float LeaveTime = 1.1f;

    private readonly Transform parent;
    /// <summary>
    /// Clock from the latest Tick; Add and StartLeave stamp Born and Left with it, so they read the
    /// previous frame's time.
    /// </summary>
    private float now;

    public int Count { get; private set; }
    public int Best { get; private set; }

    private readonly List<Member> members = new List<Member>();
    private readonly List<Sample> history = new List<Sample>(1024);

    public Flock(Transform parent) { this.parent = parent; }

    /// <summary>
    /// Hides every member and returns it to the pool by setting Born to -100, keeping the avatars
    /// for reuse.
    /// </summary>
    public void Reset()
    {
      Count = 0;
      Best = 0;
      history.Clear();
      foreach (Member m in members)
      {
        m.Avatar.SetVisible(false);
        m.Leaving = false;
        m.Born = -100f;
      }
    }

    public void OnNote(int combo)
    {
      // Combos 8, 16 and 24 each add a dove; 0, negative values and 7 add none.
      if (combo <= 0 || combo % NotesPerDove != 0) return;
      Add();
    }

    /// <summary>One more dove; it is shown only while fewer than the visible cap are on screen.</summary>
    public void Add()
    {
      Count++;
      Best = Mathf.Max(Best, Count);
      // Counts shown, non-leaving members; the new dove takes that count as its slot, so with
      // three shown it gets slot 3.
      int visible = 0;
      foreach (Member v in members)
        if (!v.Leaving && v.Born > -50f) visible++;
      if (visible >= MaxVisible) return;
      Member m = Free();
      m.Born = now;
      m.Leaving = false;
      m.Slot = visible;
      m.Avatar.SetVisible(true);
    }

    /// <summary>Adds a dove that appears already in place, skipping its join glide.</summary>
    public void AddSettled()
    {
      Add();
      // Backdates the new member's Born by 30 s so Tick sees it as fully joined and its ease is
      // already 1.
      foreach (Member m in members)
        if (!m.Leaving && m.Born >= now - 0.001f) m.Born = now - 30f;
    }

    public void OnMiss()
    {
      if (Count <= 0) return;
      Count--;
      Member chosen = null;
      int visible = 0;
      foreach (Member m in members)
        if (!m.Leaving && m.Born > -50f) { visible++; if (chosen == null || m.Born > chosen.Born) chosen = m; }
      // Hidden doves go first: a visible one leaves only once the count is below those shown.
      if (chosen != null && Count < visible) StartLeave(chosen, new Vector2(-3f, 4.5f));
    }

    public void Scatter()
    {
      int i = 0;
      foreach (Member m in members)
        if (!m.Leaving && m.Born > -50f)
        {
          // Angles step by 37 degrees wrapped into 100 to 240: 100, 137, 174, 211, then 108, so
          // doves fan up and back at speed 7.
          float a = 100f + (i++ * 37f) % 140f;
          StartLeave(m, new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * 7f);
        }
      Count = 0;
    }

    public void Tick(float clock, Vector2 lead, float vy, int grav, bool mini, float dt, float beat, float beatPulse, Color primary, Color secondary, bool show, float spread = 0f)
    {
      now = clock;
      history.Add(new Sample { T = clock, P = lead, Vy = vy, Grav = grav, Mini = mini });
      while (history.Count > 2 && history[0].T < clock - 4f) history.RemoveAt(0);

      foreach (Member m in members)
      {
        // Free pooled members are skipped.
        if (m.Born < -50f) continue;
        if (!show) { m.Avatar.SetVisible(false); continue; }
        m.Avatar.SetVisible(true);
        m.Avatar.SetEnv(Color.Lerp(primary, Color.white, 0.35f), secondary);
        if (m.Leaving)
        {
          // f runs from 0 to 1 over 1.1 s; at 1 the member is pooled again, before that it fades
          // with opacity 1 - f and curves upward.
          float f = (clock - m.Left) / LeaveTime;
          if (f >= 1f) { m.Avatar.SetVisible(false); m.Born = -100f; m.Leaving = false; continue; }
          m.LeavePos += m.LeaveVel * dt;
          m.LeaveVel += new Vector2(0f, 2f) * dt;
          m.Avatar.SetGhost(1f - f);
          m.Avatar.Pose(m.LeavePos, m.LeaveVel.y, 1, true, dt, 0f);
          continue;
        }
        int slot = m.Slot;
        // With beat 0.5 and no spread, slot 0 trails 0.3 s behind, 0.30 above; slot 3 trails 0.525
        // s behind, 0.46 below. Even slots sit above, odd below, each pair wider, flipped by
        // gravity.
        float delay = Mathf.Min(beat * 0.6f, 0.32f) + 0.075f * slot;
        float lateral = (slot % 2 == 0 ? 1f : -1f) * (0.30f + 0.16f * (slot / 2)) * (1f + 3.2f * spread);
        delay += spread * 0.05f * slot;
        lateral += spread * Mathf.Sin(clock * 1.7f + slot * 1.3f) * 0.6f;
        Sample past = SampleAt(clock - delay);
        Vector2 target = past.P + new Vector2(-0.12f * slot, lateral * past.Grav);
        // Cubic ease-out over 0.9 s: at age 0.5 ease is 0.875, blending from 9 behind and 5.5
        // above the lead toward the target while opacity rises from 0.2 to 0.82.
        float age = Mathf.Clamp01((clock - m.Born) / JoinTime);
        float ease = 1f - (1f - age) * (1f - age) * (1f - age);
        Vector2 p = Vector2.Lerp(lead + new Vector2(-9f, 5.5f * grav), target, ease);
        m.Avatar.SetGhost(Mathf.Lerp(0.2f, 0.82f, ease));
        m.Avatar.Pose(p, past.Vy, past.Grav, true, dt, beatPulse * 0.5f);
      }
    }

    private void StartLeave(Member m, Vector2 vel)
    {
      m.Leaving = true;
      m.Left = now;
      m.LeavePos = m.Avatar.transform.position;
      m.LeaveVel = vel;
    }

    /// <summary>
    /// Returns the first pooled member or creates an avatar at 0.62 scale with no trail, drawn
    /// behind; the caller sets Born.
    /// </summary>
    private Member Free()
    {
      foreach (Member m in members)
        if (m.Born < -50f) return m;
      var avatar = DoveAvatar.Create(parent);
      avatar.TrailOn = false;
      avatar.transform.localScale = Vector3.one * 0.62f;
      avatar.SetSortingOffset(-6);
      var member = new Member { Avatar = avatar };
      members.Add(member);
      return member;
    }

    /// <summary>
    /// Scans back from the newest sample for the pair around t and blends position and Vy, taking
    /// gravity and size from the later one; empty history yields Grav 1 at the origin.
    /// </summary>
    private Sample SampleAt(float t)
    {
      if (history.Count == 0) return new Sample { Grav = 1 };
      if (t <= history[0].T) return history[0];
      for (int i = history.Count - 1; i > 0; i--)
        if (history[i - 1].T <= t)
        {
          Sample a = history[i - 1], b = history[i];
          float k = b.T > a.T ? (t - a.T) / (b.T - a.T) : 0f;
          return new Sample { T = t, P = Vector2.Lerp(a.P, b.P, k), Vy = Mathf.Lerp(a.Vy, b.Vy, k), Grav = b.Grav, Mini = b.Mini };
        }
      return history[history.Count - 1];
    }

    private sealed class Member
    {
      public DoveAvatar Avatar;
      public float Born = -100f, Left = -100f;
      public bool Leaving;
      public Vector2 LeavePos, LeaveVel;
      public int Slot;
    }

    private struct Sample
    {
      public float T;
      public Vector2 P;
      public float Vy;
      public int Grav;
      public bool Mini;
    }
  }
}
