using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
  public static class Cards
  {
    private const string Pref = "Renrovia.Cards";  // keys-only: nothing this run earns ever lands in here
    public static bool LongHaul;
    public static int Mask
    {
      // Bits 0-1 hold the tier, then one bit per toggle from 4 up to 128. Default tier 1 with
      // every toggle off gives 1, the same default that Load falls back to.
      get => (LevelGen.Tier & 3) | (LevelGen.Featherweight ? 4 : 0) | (WorldView.Nightfall ? 8 : 0) | (WorldView.NoDots ? 16 : 0)
           | (LevelGen.Mirror ? 32 : 0) | (WorldView.EchoOnly ? 64 : 0) | (LongHaul ? 128 : 0);
    }
    public static bool Default => Mask == 1;
    /// <summary>
    /// The default layout with LongHaul on is 129, and 129 &amp; ~128 is 1, so it gets an empty
    /// suffix. Tier 2 with Mirror is 34, which gives ".c34".
    /// </summary>
    public static string Suffix => (Mask & ~128) == 1 ? "" : ".c" + (Mask & ~128);   // LongHaul is left out of the key
    /// <summary>What changes a track's layout - tier and gates-only flips - so one chart + same settings replay the same level.</summary>
    public static int LayoutMask => (LevelGen.Tier & 3) | (LevelGen.Featherweight ? 4 : 0) | (LevelGen.Mirror ? 32 : 0);
    public static bool NightFlight => LevelGen.Tier >= 2;
    public static void Load()
    {
      // A failed read keeps v at 1, so the settings fall back to tier 1 with every toggle off.
      int v = 1; try { v = PlayerPrefs.GetInt(Pref, 1); } catch (Exception) { }
      Apply(v);
    }
    public static void Apply(int v)
    {
      LevelGen.Tier = v & 3;
      LevelGen.Featherweight = (v & 4) != 0;
      WorldView.Nightfall = (v & 8) != 0;
      WorldView.NoDots = (v & 16) != 0;
      LevelGen.Mirror = (v & 32) != 0;
      WorldView.EchoOnly = (v & 64) != 0;
      LongHaul = (v & 128) != 0;
    }
    public static void Save() { PlayerPrefs.SetInt(Pref, Mask); PlayerPrefs.Save(); }
    // How many non-default levels are on, for the settings label: 0 is the base level.
    public static int OnCount
    {
      get
      {
        // Tier 1 is the base level. Any other tier, including 0, counts as one level turned on.
        int n = (LevelGen.Tier & 3) == 1 ? 0 : 1;
        if (LevelGen.Featherweight) n++;
        if (WorldView.Nightfall) n++;
        if (WorldView.NoDots) n++;
        if (LevelGen.Mirror) n++;
        if (WorldView.EchoOnly) n++;
        if (LongHaul) n++;
        return n;
      }
    }
  }

  /// <summary>Zen mode: one continuous endless playlist for a bounded session, timed against the realtime clock.</summary>
  public static class ZenSession
  {
    public static bool Active;
    public static int Index;
    public static float Minutes = 20f;
    public static string Sky = "CALM WORLDS";          // or ALL SONGS; THIS SONG needs no extra state
    public static readonly List<string> Playlist = new List<string>();   // in play order
    public static readonly float[] Lengths = { 10f, 20f, 30f, 60f };
    public static readonly string[] Skies = { "CALM WORLDS", "ALL SONGS", "THIS SONG" };
    public static double StartedReal;
    public static float Flown, Drift, FlowTime;
    public static double StillAcc;
    public static int StillN, Breaths, Falls, Songs;
    public static int CarryDoves;
    public static bool Seamless;
    public static bool CarryDrift;
    public static bool Once;                     // the playlist plays once and stops instead of looping
    private const string PrefDays = "Renrovia.ZenDays";

    /// <summary>
    /// This uses the realtime clock, so pausing or scaling game time does not slow the session.
    /// </summary>
    public static float ElapsedMinutes => Active ? (float)((Time.realtimeSinceStartupAsDouble - StartedReal) / 60.0) : 0f;
    /// <summary>
    /// The Max keeps the divisor at 1 or more, so a session length of zero or below reads as
    /// finished, never as a division by zero.
    /// </summary>
    public static float Progress01 => Active ? Mathf.Clamp01(ElapsedMinutes / Mathf.Max(1f, Minutes)) : 0f;

    public static void Begin(List<string> list)
    {
      Active = true;
      Playlist.Clear();
      Playlist.AddRange(list);
      Index = 0;
      StartedReal = Time.realtimeSinceStartupAsDouble;
      Flown = Drift = FlowTime = 0f;   // fresh ride: nothing from the run before the playlist
      StillAcc = 0;
      StillN = Breaths = Falls = Songs = 0;
    }
    public static void End()
    {
      Active = false;
      Playlist.Clear();
      CarryDoves = 0;
      Seamless = false;
      Once = false;
    }
    /// <summary>
    /// This must agree with Next, which returns null in exactly the cases where this is false.
    /// </summary>
    public static bool HasNext => Active && Playlist.Count > 0 && ElapsedMinutes < Minutes && (!Once || Index + 1 < Playlist.Count);
    public static string Next()
    {
      if (!Active || Playlist.Count == 0 || ElapsedMinutes >= Minutes) return null;
      if (Once && Index + 1 >= Playlist.Count) return null;
      // The modulo wraps the index back to the first song, so the playlist loops unless Once is
      // set.
      Index = (Index + 1) % Playlist.Count;
      return Playlist[Index];
    }
    // One small pref of played days, "yyyyMMdd" joined by commas and capped at 4000 characters.
    public static void MarkToday()
    {
      string today = DateTime.Now.ToString("yyyyMMdd");
      string c = ""; try { c = PlayerPrefs.GetString(PrefDays, ""); } catch (Exception) { }
      // A plain substring test is enough here because every entry is the same fixed eight digits.
      if (c.Contains(today)) return;
      c = c.Length == 0 ? today : c + "," + today;
      // Keeping the tail drops the oldest days. The cut can leave a partial first entry, but it
      // will not match a full date.
      if (c.Length > 4000) c = c.Substring(c.Length - 4000);
      PlayerPrefs.SetString(PrefDays, c);
      PlayerPrefs.Save();
    }
    public static int DaysThisMonth()
    {
      string s = DateTime.Now.ToString("yyyyMM");
      int n = 0;
      string c = ""; try { c = PlayerPrefs.GetString(PrefDays, ""); } catch (Exception) { }
      // An empty pref splits to one empty string, which matches no month, so the count is 0.
      foreach (string d in c.Split(','))
        if (d.StartsWith(s, StringComparison.Ordinal)) n++;
      return n;
    }
    public static string Strip()
    {
      string c = ""; try { c = PlayerPrefs.GetString(PrefDays, ""); } catch (Exception) { }
      var sb = new System.Text.StringBuilder();
      // Fourteen marks run from 13 days ago up to today, with today at the right end.
      for (int i = 13; i >= 0; i--)
        sb.Append(c.Contains(DateTime.Now.AddDays(-i).ToString("yyyyMMdd")) ? "O " : ". ");
      return sb.ToString().TrimEnd();
    }
  }
}
