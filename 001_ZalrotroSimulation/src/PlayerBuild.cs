namespace Zalrotro.Simulation
{
    // The five gross main stats (design doc §9.1). Carries no class, no level: the
    // Novice level-10 budget applies to every character.
    public readonly struct PlayerBuild
    {
        // Novice level-10 budget (design §9.1.4) — total spent points must exactly equal 40.
        public const int PointsBudget = 40;

        public readonly int Str;
        public readonly int Agi;
        public readonly int Vit;
        public readonly int IntStat;
        public readonly int Dex;

        // Doc §9.1 technical fallback: all five gross stats at exactly 1.
        public static readonly PlayerBuild Fallback = new PlayerBuild(1, 1, 1, 1, 1);

        public PlayerBuild(int str, int agi, int vit, int intStat, int dex)
        {
            Str = str;
            Agi = agi;
            Vit = vit;
            IntStat = intStat;
            Dex = dex;
        }

        /// <summary>
        /// The -5 removes the five free base points, since every stat starts at 1. Fallback
        /// (1,1,1,1,1) spends 0, and a valid build spends exactly PointsBudget; for example,
        /// 9+9+9+9+9 = 45, and 45 - 5 = 40.
        /// </summary>
        public int PointsSpent => Str + Agi + Vit + IntStat + Dex - 5;
    }
}
