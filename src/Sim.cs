namespace Renrovia
{
    public enum Shape { Glow, Disc, Square, Ring, Diamond, Streak, Triangle, Sparkle }

    public enum PartyMode { Coop, FlockFight, LastWing, Duet, Relay }

    /// <summary>
    /// Members are numbered by position, so inserting one before Bolt changes the values that
    /// follow.
    /// </summary>
    public enum EntKind
    {
        Gate, Saw, Orb, Ring, GravityPortal, SizePortal, SpeedPortal,
        Note, Coin, Checkpoint, Finish, SwoopPortal
        , Bolt
        , Essentia, Flock, Drop, Spike
    }

    public struct Bird
    {
        public double Y, Vy;
        // Gravity's sign and scale belong to the bird, not the world.
        public int Grav;            // +1 flaps up, -1 flaps down
        public bool Mini;
        public double G;            // per-bird gravity scale
        /// <summary>
        /// The size change lands when this count runs out.
        /// </summary>
        public int Hang;            // frames before the size change lands
        /// <summary>
        /// Multiplies the forward clock, so 1 leaves forward speed unchanged.
        /// </summary>
        public double SwoopV;       // horizontal launch, multiplied into the forward clock
        public bool Held;           // flap button down; a swoop launches from a hold
        public double Slow;
    }
    public enum SimEventType
    {
        Flap, Orb, Ring, Gravity, Size, Speed, GatePass, Note, NoteMissed,
        Coin, Checkpoint, Finish, Death, NearMiss, Swoop
    }

    /// <summary>
    /// X and Y are floats here even though Bird stores Y as a double.
    /// </summary>
    public struct SimEvent
    {
        public SimEventType Type;
        public int Ent;
        public int Step;
        public float X, Y;
    }

    /// <summary>
    /// CoinsBefore and CoinsAfter let the coins gained be shown as their difference.
    /// </summary>
    public struct ClearInfo
    {
        public bool FirstClear;
        public bool NewBestAccuracy;
        public bool NewGrade;
        public string Grade;
        public float Accuracy;
        public int CoinsBefore, CoinsAfter, Clears;
        public bool NewBestDoves;
        public int BestDoves;
        public bool Clean;
        public bool FirstCleanClear;
    }

    public interface IBoardBackend { void Submit(string board, int score, int[] details); }

    public interface IAchievementBackend
    {
        bool Ready { get; }
        void Unlock(string apiName);
        void SetStat(string apiName, int value);
        void Store();
    }
}
