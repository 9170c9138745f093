/*
 * Allowed returns a clone, so callers cannot alter the shared arrays, while IsAllowed searches
 * them directly. FreeForAll adds RuinedTown, and every other mode uses the standard list.
 */
using System;

namespace Zalrotro.Server.Net.Protocol
{
    public static class RoomMapRules
    {
        private static readonly RoomMap[] Standard = { RoomMap.WardensCross, RoomMap.CrownfallIsles, RoomMap.Random };
        private static readonly RoomMap[] Ffa = { RoomMap.WardensCross, RoomMap.CrownfallIsles, RoomMap.RuinedTown, RoomMap.Random };

        public static RoomMap[] Allowed(RoomMode mode) => (RoomMap[])(mode == RoomMode.FreeForAll ? Ffa : Standard).Clone();
        public static bool IsAllowed(RoomMode mode, RoomMap map) => Array.IndexOf(mode == RoomMode.FreeForAll ? Ffa : Standard, map) >= 0;
    }
}
