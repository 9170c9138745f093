using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation.GroundEffects;
using Zalrotro.Simulation.Statuses;
using Zalrotro.Simulation.Systems;

namespace Zalrotro.Simulation
{
    /// <summary>
    /// Desync dump of the state a <see cref="WorldState"/> snapshot does not carry: the RNG draw
    /// count and digest, pending ground activity and the escalating-chance ladders.
    /// </summary>
    internal static class LatentStateProbe
    {
        internal static string Describe(WorldContext ctx, GroundEffectSystem ground, StatusSystem statuses)
        {
            var lines = new List<string>();
            lines.Add("tick " + ctx.Tick.ToString(CultureInfo.InvariantCulture));
            if (ctx.Rng is DrawGuardRandom rng)
            {
                lines.Add("rng draws=" + rng.DrawCount.ToString(CultureInfo.InvariantCulture)
                    + " digest=" + rng.DrawDigest.ToString("x16", CultureInfo.InvariantCulture));
            }

            lines.Add("ground effects=" + ground.QueryAllActiveGroundEffects(null).Count.ToString(CultureInfo.InvariantCulture)
                + " cinderActivity=" + ground.HasCinderActivity());
            statuses.AppendLatentState(lines);
            return string.Join("\n", lines);
        }
    }
}
