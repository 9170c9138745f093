/*
 * Groups a match roster into one chip per team, each with a colour slot, an alive count and a
 * total count. A four-entry palette maps any colour slot, negative ones included, to one of its
 * entries.
 */
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public static class PartyPalette
    {
        public static readonly string[] Hex = { "#E69F00", "#009E73", "#F0E442", "#CC79A7" };

        /// <summary>
        /// The double modulo wraps any integer into the range 0–3. For -1: -1 % 4 = -1, plus 4
        /// gives 3, and 3 % 4 = 3, so Hex[3] is used. For 5 the result is 1.
        /// </summary>
        public static string HexFor(int partyIndex)
        {
            return Hex[((partyIndex % Hex.Length) + Hex.Length) % Hex.Length];
        }
    }

    public readonly struct PartyChip
    {
        public readonly Team Team;
        public readonly int ColourIndex;
        public readonly int Alive;
        public readonly int Total;

        public PartyChip(Team team, int colourIndex, int alive, int total)
        {
            Team = team;
            ColourIndex = colourIndex;
            Alive = alive;
            Total = total;
        }
    }

    public static class PartyChipsModel
    {
        /// <summary>
        /// The output list is cleared first, so an empty roster leaves it empty. The sorted
        /// dictionary orders chips by the team's numeric value, and ColourIndex is the chip's
        /// position in that order, not the team value. For example, teams 2, 0, 2 with one member
        /// dead yield a team-0 chip at index 0 and a team-2 chip at index 1.
        /// </summary>
        public static void Compute(IReadOnlyList<MatchRosterEntry> roster, List<PartyChip> output)
        {
            output.Clear();
            var tally = new SortedDictionary<int, (int Alive, int Total)>();
            for (int i = 0; i < roster.Count; i++)
            {
                MatchRosterEntry entry = roster[i];
                int key = (int)entry.Team;
                tally.TryGetValue(key, out (int Alive, int Total) count);
                tally[key] = (count.Alive + (entry.Alive ? 1 : 0), count.Total + 1);
            }

            int index = 0;
            foreach (KeyValuePair<int, (int Alive, int Total)> group in tally)
                output.Add(new PartyChip((Team)group.Key, index++, group.Value.Alive, group.Value.Total));
        }
    }
}
