using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Which room occupants changed between two snapshots. Only snapshots of the
    /// same room (same code) are compared; anything else counts as no change.</summary>
    public static class RoomPresenceDiff {
        /// <summary>Fills <paramref name="joined"/>/<paramref name="left"/> with how many player
        /// ids (excluding the local player) appear in only one of the snapshots' seats.</summary>
        public static void Compute(RoomStateData previous, RoomStateData current, int selfPlayerId,
                                   out int joined, out int left) {
            joined = 0;
            left = 0;
            // A null snapshot or a change of room code gives 0 and 0, so a room switch does not
            // register as mass joins and leaves.
            if (previous == null || current == null || previous.Code != current.Code) return;
            // Teams and spectators are merged into one set, so a move between team and spectators
            // counts as neither a join nor a leave.
            var before = Members(previous);
            var after = Members(current);
            foreach (var id in after) {
                // The local player is never counted, so its own arrival or departure is silent.
                if (id != selfPlayerId && !before.Contains(id)) joined++;
            }
            foreach (var id in before) {
                if (id != selfPlayerId && !after.Contains(id)) left++;
            }
        }

        static HashSet<int> Members(RoomStateData room) {
            var ids = new HashSet<int>();
            Add(ids, room.TeamA);
            Add(ids, room.TeamB);
            Add(ids, room.Spectators);
            return ids;
        }

        static void Add(HashSet<int> set, System.Collections.Generic.IReadOnlyList<RoomMember> list) {
            if (list == null) return;
            foreach (var member in list) {
                // Null members are skipped. A player id listed twice counts once.
                if (member != null) set.Add(member.PlayerId);
            }
        }
    }
}
