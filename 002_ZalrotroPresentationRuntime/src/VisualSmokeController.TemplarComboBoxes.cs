/*
 * Records named entities in call order, each paired with its own list of string-keyed integer
 * arrays.
 */
using UnityEngine;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        private sealed class TemplarComboBoxes
        {
            public readonly System.Collections.Generic.List<(string Name, EntityId Id, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>> Shots)> Units = new();
            /// <summary>
            /// Does not check for duplicates, so tracking the same id twice adds a second entry
            /// with its own empty Shots list.
            /// </summary>
            public void Track(string name, EntityId id) { Units.Add((name, id, new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>>())); }
        }
    }
}
