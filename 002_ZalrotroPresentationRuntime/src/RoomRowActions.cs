/*
 * Decides how one room appears as a row in the lobby list: which action its button offers, the
 * button label, the status, map and mode text, and whether the "free slots only" filter keeps it.
 * Choose weighs the spectator count against RoomStateData.MaxSpectators and the player count
 * against the capacity the room reports itself.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    // What a lobby-list row's Join button does for one room. A waiting room
    // with a free player slot is Join, never Spectate.
    public static class RoomRowActions
    {
        public const int MaxPlayers = 10;
        public static int Capacity(RoomListEntry room) => room.Capacity;

        public static string ModeText(RoomMode mode)
        {
            // Any mode other than PartyPlay or FreeForAll is labelled standard.
            return mode == RoomMode.PartyPlay ? Loc.T("room.mode.partyPlay")
                 : mode == RoomMode.FreeForAll ? Loc.T("room.mode.freeForAll")
                 : Loc.T("room.mode.standard");
        }

        /// <summary>
        /// Example: an InMatch room whose spectators are already at the maximum gives Full. A
        /// non-InMatch room with 4 of 6 players gives Join whatever its spectator count. With 6 of
        /// 6 players and a spectator seat free, it gives Spectate.
        /// </summary>
        public static RoomRowAction Choose(RoomListEntry room)
        {
            bool watchable = room.Spectators < RoomStateData.MaxSpectators;
            if (room.Status == RoomStatusKind.InMatch)
                return watchable ? RoomRowAction.Watch : RoomRowAction.Full;
            if (room.Players < Capacity(room)) return RoomRowAction.Join;
            return watchable ? RoomRowAction.Spectate : RoomRowAction.Full;
        }

        /// <summary>
        /// This is stricter than Choose: it requires Waiting explicitly, not merely "not InMatch".
        /// </summary>
        public static bool HasFreeSlot(RoomListEntry room) =>
            room.Status == RoomStatusKind.Waiting && room.Players < Capacity(room);

        public static string LabelKey(RoomRowAction action)
        {
            // Full, and any value not listed, get the full label.
            switch (action)
            {
                case RoomRowAction.Join: return "lobby.row.join";
                case RoomRowAction.Spectate: return "lobby.row.spectate";
                case RoomRowAction.Watch: return "lobby.row.watch";
                default: return "lobby.row.full";
            }
        }

        public static string Label(RoomRowAction action) => Loc.T(LabelKey(action));

        // A waiting room never shows a fabricated round.
        public static string StatusText(RoomListEntry room)
        {
            // Every status except InMatch reads as waiting, so the round and scores are read only
            // for a room in a match.
            if (room.Status != RoomStatusKind.InMatch) return Loc.T("lobby.status.waiting");
            return Loc.T("lobby.status.inMatch",
                ("round", room.Round), ("a", room.ScoreA), ("b", room.ScoreB));
        }

        // An unknown or out-of-range id is never presented as Warden's Cross.
        public static string MapText(RoomMap map)
        {
            switch (map)
            {
                case RoomMap.WardensCross: return Loc.T("lobby.map.wardensCross");
                case RoomMap.CrownfallIsles: return Loc.T("lobby.map.crownfallIsles");
                case RoomMap.RuinedTown: return Loc.T("lobby.map.ruinedTown");
                // Any other id, including an out-of-range one, reads as random.
                default: return Loc.T("lobby.map.random");
            }
        }

        public static List<RoomListEntry> Filter(IReadOnlyList<RoomListEntry> rooms, bool onlyFreeSlots)
        {
            // A null list yields an empty one. Otherwise the result is always a new list, so the
            // caller can change it without touching the input.
            if (rooms == null) return new List<RoomListEntry>();
            return rooms.Where(r => !onlyFreeSlots || HasFreeSlot(r)).ToList();
        }
    }
}
