using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>When the accept countdown of a found match started.</summary>
    public static class MatchFoundTimer
    {
        /// <summary>
        /// The same Found object keeps its start time; a different one (a new offer) starts the
        /// countdown at <paramref name="now"/>. Objects are compared by reference, because the
        /// lobby client replaces the object for every offer.
        /// </summary>
        public static float StartFor(MatchFoundData shown, MatchFoundData current, float startedAt, float now)
        {
            return ReferenceEquals(shown, current) ? startedAt : now;
        }
    }
}
