/*
 * Plain data holders for the game: a boss phase's bar range and rally tallies, each party player's
 * simulation, avatar, flock, scores and bot timing, lesson cards, and the game and custom-track
 * states.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
  public sealed partial class RenroviaGame : MonoBehaviour
  {
    private sealed class BossPhase
    {
      public int Bar0, Bar1, RallyBar0, RallyNotes, RallyGot;
      public bool Done, Won;
    }

    private sealed class PartyPlayer
    {
      public RunSim Sim;
      public DoveAvatar Avatar;
      public Flock Flock;
      public bool Feather;
      public int HostNotes;
      public bool Out;
      public int OutStep;
      public int Falls;
      public int Notes;
      public int BestCombo;
      public int Stolen;
      public int Harmonies;
      public int Host = -1;
      public int ReviveStep = -1;
      public int RespawnStep = -1;
      public Vector2 Shown;
      public readonly List<int> Taps = new List<int>();
      public int LastTap = -100000;
      public Vector2 FeatherPos;
      public float SnapBlend;
      public SpriteRenderer FeatherGlow, FeatherQuill;
      public int BotK = -1, BotNext = int.MaxValue, BotJitter;
      public System.Random BotRng;
    }

    private sealed class Lesson { public double Bar; public string Title; public string[] Body; public string Reminder; public bool Slow; }

    /// <summary>
    /// Idle = Title gives both names one value, so a switch may use only one of them as a case
    /// label; CustomState's None and Idle work the same way.
    /// </summary>
    private enum State { Title, Playing, Dead, Complete, Paused, Idle = Title }

    private enum CustomState { Idle, None = Idle, Loading, Analyzing, Failed }
  }
}
