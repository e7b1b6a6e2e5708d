using System;

namespace Renrovia
{
  /// <summary>
  /// The dove's physics with no engine in it, stepped at a fixed 240 Hz. Reference build (speed 8, no modifiers).
  /// </summary>
  public static class Flight
  {
    /// <summary>
    /// Every velocity here is in units per second and is scaled by this step on each tick.
    /// </summary>
    public const double Step = 1.0 / 240.0;
    public const double Gravity = 30.0;
    public const double MaxFall = 11.0;
    public const double OrbMultiplier = 1.5;
    public const double RingMultiplier = 1.6;
    public const double RefSpeed = 8.0;
    public const int HangSteps = 60;
    public const double RefBeat = 0.5086685600440846;
    public const double Ceiling = 4.3, Floor = -4.3;

    // Zone flags; a flight with zone 0 is unmodified.
    public const byte ZoneThermal = 1;   // gravity x0.7
    public const byte ZoneStoop = 2;     // fall limit x1.7
    public const byte ZoneGlide = 4;     // caps the fall while held
    public const double ThermalLift = 0.7, StoopFall = 1.7, GlideSink = 1.2;

    public const int BoltWindow = 6;

    public static double GFor(double speed) { return speed / RefSpeed; }
    // Under 0.375 s a beat is felt as double-time.
    public static double FeelBeat(double beat) { return beat < 0.375 ? beat * 2.0 : beat; }
    /// <summary>
    /// Gravity scales linearly with speed and with the inverse square of the felt beat. At speed 8
    /// with the reference beat, the result is 1.
    /// </summary>
    public static double GFor(double speed, double beat)
    { double fb = FeelBeat(beat); return speed / RefSpeed * (RefBeat / fb) * (RefBeat / fb); }
    private static double Gm(in Bird b) { return b.G > 0 ? b.G : 1.0; }
    private static double Tm(in Bird b) { return b.Slow > 0 ? b.Slow : 1.0; }
    public static double GFor(double speed, double beat, double slow)
    { double s = slow > 0 ? slow : 1.0; return GFor(speed / s, beat) * s * s; }
    public static double Radius(bool mini) { return mini ? 0.17 : 0.27; }
    public static double SafeLimit(bool mini) { return mini ? 3.65 : 3.5; }
    /// <summary>
    /// The flap is proportional to the beat, so rise time tracks the tempo. Mini doves flap at half
    /// the strength of normal ones.
    /// </summary>
    public static double FlapVelocity(double beat, in Bird b) { return Gravity * Gm(in b) * FeelBeat(beat) / (b.Mini ? 4.0 : 2.0) / Tm(in b); }

    public static void SetSpeedG(ref Bird b, double g, double slow = 1.0)
    {
      double s = slow > 0 ? slow : 1.0;
      // The velocity is rescaled by the ratio of the new scale to the old one, so a flap that is
      // in progress keeps its share of the new takeoff speed.
      if (b.G > 0) b.Vy *= g / s / (b.G / Tm(in b));   // preserve the player's fraction of the level's normal takeoff
      b.G = g;
      b.Slow = s;
    }

    public static double RingLaunch(in Bird bird, double beat, double ringY)
    {
      double u = FlapVelocity(beat, in bird) * RingMultiplier, g = Gravity * Gm(in bird), d = (ringY - bird.Y) * bird.Grav;
      double disc = u * u + 2.0 * g * d;
      // This is the speed that the ring's launch (u from ringY) has at the dove's height, from
      // v² = u² + 2gd. Where that launch never reaches the dove's height, it returns 0.
      return disc > 0 ? Math.Sqrt(disc) : 0;
    }

    public static void Flap(ref Bird bird, double velocity)
    {
      double v = velocity * bird.Grav;
      // The flap only ever adds speed in the up direction, so flapping while already rising faster
      // keeps the current speed.
      bird.Vy = bird.Grav > 0 ? Math.Max(bird.Vy, v) : Math.Min(bird.Vy, v);
    }
    public static void FlipGravity(ref Bird bird, int grav)
    {
      bird.Grav = grav;
      bird.Vy = 0;
      // The hang ramps gravity back in from zero over 60 steps, which is 0.25 s.
      bird.Hang = HangSteps;
    }

    public static void PlanGlide(ref Bird bird, byte zone) { if ((zone & ZoneGlide) != 0 && bird.SwoopV <= 0) bird.Held = true; }
    public static void Integrate(ref Bird bird) { Integrate(ref bird, 0); }
    public static void Integrate(ref Bird bird, byte zone, float wire)
    {
      double prev = bird.Y;
      Integrate(ref bird, zone);
      // The wire is a floor the dove can come to rest on from above.
      double r = Radius(bird.Mini);
      if (!float.IsNaN(wire) && bird.Grav > 0 && bird.SwoopV <= 0)
      {
        double os = wire + r;
        // The dove lands only when it is moving down and crosses the wire from above in this step.
        // A dove rising from below passes through.
        if (bird.Vy <= 0 && prev >= os - 1e-6 && bird.Y < os) { bird.Y = os; bird.Vy = 0; }
      }
    }
    public static void Integrate(ref Bird bird, byte zone)
    {
      if (bird.SwoopV > 0)
      { bird.Vy = (bird.Held ? 1 : -1) * bird.Grav * bird.SwoopV; bird.Y += bird.Vy * Step; return; }
      double gm = Gm(in bird);
      double g = Gravity * gm;
      if ((zone & ZoneThermal) != 0) g *= ThermalLift;
      if (bird.Hang > 0)
      {
        // While Hang counts down, the effective gravity rises linearly from near zero up to full.
        g *= 1.0 - bird.Hang / (double)HangSteps;
        bird.Hang--;
      }
      double maxFall = MaxFall * gm / Tm(in bird);
      if ((zone & ZoneStoop) != 0) maxFall *= StoopFall;
      bird.Vy -= g * bird.Grav * Step;
      if (bird.Grav > 0) { if (bird.Vy < -maxFall) bird.Vy = -maxFall; }
      else if (bird.Vy > maxFall) bird.Vy = maxFall;
      if ((zone & ZoneGlide) != 0 && bird.Held)
      {
        double gl = GlideSink * gm / Tm(in bird);
        if (bird.Grav > 0) { if (bird.Vy < -gl) bird.Vy = -gl; }
        else if (bird.Vy > gl) bird.Vy = gl;
      }
      bird.Y += bird.Vy * Step;
    }

    public static void EnterSwoop(ref Bird bird, double beat, bool held) { bird.SwoopV = SwoopVelocity(beat); bird.Held = held; bird.Hang = 0; bird.Vy = (held ? 1 : -1) * bird.Grav * bird.SwoopV; }
    public static void ExitSwoop(ref Bird bird) { bird.SwoopV = 0; bird.Held = false; bird.Vy = 0; bird.Hang = HangSteps; }

    /// <summary>
    /// The dove covers 1.1 units in half a beat.
    /// </summary>
    public static double SwoopVelocity(double beat) { return 1.1 / (beat * 0.5); }
    public static int ToStep(double time) { return (int)Math.Round(time / Step); }
    public static double ToTime(int step) { return step * Step; }
  }
}
