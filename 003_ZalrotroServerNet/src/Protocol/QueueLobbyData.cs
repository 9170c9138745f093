/*
 * Two init-only holders, one for queue progress and one for a found match, both set through object
 * initializers. They contain plain ints, a bool and a QueueState with no validation, so any range
 * rules belong to the code that fills or reads them.
 */
using Zalrotro.Simulation;

namespace Zalrotro.Server.Net.Protocol
{
    // Wire messages for the queue/match lifecycle.

    public sealed class QueueStatusData
    {
        public QueueState State { get; init; }
        public int HumansFound { get; init; }
        public int Online { get; init; }
        public int Searching { get; init; }
    }

    public sealed class MatchFoundData
    {
        public int CandidateId { get; init; }
        public int Humans { get; init; }
        public int Bots { get; init; }
        public bool Rated { get; init; }
        public int TimeoutSeconds { get; init; }
        public int Accepted { get; init; }
    }
}
