/*
 * Cycles the local player's held item on a rebindable key. A coroutine loads the keymap, waits for
 * the simulation runner and builds the ordered held-item list for the player's class. Networked
 * play takes the class from the connection's assigned class in classes.json. Offline play takes it
 * from the runner and rebuilds the list whenever the offline class changes. Only after this setup
 * does Update react to the key; each press submits a SwitchHeldItemCommand with the next id, and
 * the simulation applies the change.
 */
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Held Item switch input: one key (design/keymap.json's
    /// bindings.heldItemSwitch.value, overridable per class in the local profile) cycles the
    /// local player's own currently-held item through his class's own Held Item list:
    /// an id already in the list advances to the next one with wraparound, and an id not
    /// in the list at all resets to index 0.
    /// </summary>
    public sealed class HeldItemInputController : MonoBehaviour
    {
        /// <summary>
        /// Waited on in LoadAndInit until it is assigned and ready.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Overwritten by the parsed keymap value before _ready is set.
        /// </summary>
        private KeyCode _key = KeyCode.Z;
        /// <summary>
        /// May stay empty, for example when the networked class is unknown; SubmitSwitch then does
        /// nothing.
        /// </summary>
        private List<string> _orderedHeldItemIds;
        /// <summary>
        /// Set only at the end of LoadAndInit, so any early yield break leaves the key inactive
        /// permanently.
        /// </summary>
        private bool _ready;

        private void Start()
        {
            StartCoroutine(LoadAndInit());
        }

        private IEnumerator LoadAndInit()
        {
            string json = null;
            string loadError = null;
            yield return DesignDataService.LoadText(relativePath: "design/keymap.json",
                                                    onSuccess: text => json = text,
                                                    onError: error => loadError = error);
            if (loadError != null)
            {
                Debug.LogError(loadError);
                yield break;
            }

            KeymapConfig keymap;
            try
            {
                keymap = DesignDataLoader.LoadKeymapConfig(json, "keymap.json");
            }
            catch (DesignDataException ex)
            {
                Debug.LogError($"HeldItemInputController: design data failed to load: {ex.Message}");
                yield break;
            }

            // Registers the keymap value as the profile default before it is parsed.
            LocalProfile.AddDefaults(new[] { new KeyValuePair<string, string>("heldItemSwitch", keymap.HeldItemSwitchKey) });
            // Parsing ignores case, so "z" and "Z" both give KeyCode.Z.
            if (!System.Enum.TryParse(keymap.HeldItemSwitchKey, true, out _key))
            {
                Debug.LogError($"HeldItemInputController: design/keymap.json's bindings.heldItemSwitch.value \"{keymap.HeldItemSwitchKey}\" isn't a valid UnityEngine.KeyCode name — edit the keymap to a name like \"Z\".");
                yield break;
            }

            // Polls once per frame; the held-item order needs the runner's networked flag and
            // class data.
            while (simulationRunner == null || !simulationRunner.IsReady)
            {
                yield return null;
            }

            _orderedHeldItemIds = new List<string>();
            if (simulationRunner.IsNetworked)
            {
                // AssignedClassId comes from the network connection, so parsing waits until it is
                // connected.
                while (simulationRunner.Network == null || !simulationRunner.Network.IsConnected)
                {
                    yield return null;
                }

                string classesJson = null;
                yield return DesignDataService.LoadText(relativePath: "design/classes.json",
                                                        onSuccess: text => classesJson = text,
                                                        onError: error => loadError = error);
                // loadError was null at this point, so a non-null value here comes from the
                // classes.json load.
                if (loadError != null)
                {
                    Debug.LogError(loadError);
                    yield break;
                }

                try
                {
                    IReadOnlyDictionary<string, ClassDefinition> classes = DesignDataLoader.LoadClasses(classesJson, "classes.json");
                    string classId = simulationRunner.Network.AssignedClassId;
                    ClassDefinition classDefinition;
                    if (!string.IsNullOrEmpty(classId) && classes.TryGetValue(classId, out classDefinition))
                    {
                        foreach (HeldItemDefinition heldItem in classDefinition.HeldItems)
                        {
                            _orderedHeldItemIds.Add(heldItem.Id);
                        }
                    }
                    else
                    {
                        // Setup still finishes with an empty order, so the key press is ignored
                        // instead of blocking.
                        Debug.LogError($"HeldItemInputController: no design/classes.json entry for this connection's own roster ClassId \"{classId}\" — the Held Item switch key will do nothing.");
                    }
                }
                catch (DesignDataException ex)
                {
                    Debug.LogError($"HeldItemInputController: design data failed to load: {ex.Message}");
                    yield break;
                }
            }
            else
            {
                // Builds the initial order, then follows class changes; the networked path never
                // rebuilds.
                RebuildOfflineOrder(simulationRunner.OfflineClassId);
                // Unsubscribed in OnDestroy so the runner does not keep calling into a destroyed
                // component.
                simulationRunner.OfflineClassChanged += RebuildOfflineOrder;
            }

            _ready = true;
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                simulationRunner.OfflineClassChanged -= RebuildOfflineOrder;
            }
        }

        private void RebuildOfflineOrder(string offlineClassId)
        {
            _orderedHeldItemIds = OfflineCycleOrder(simulationRunner.Classes, offlineClassId, simulationRunner.PlayerStats);
        }

        /// <summary>Cycle order for offline play: the held item ids of
        /// <paramref name="offlineClassId"/>'s own ClassDefinition when that class is found;
        /// otherwise <paramref name="fallback"/>'s own held item ids (or an empty list when
        /// there is no fallback).</summary>
        public static List<string> OfflineCycleOrder(IReadOnlyDictionary<string, ClassDefinition> classes, string offlineClassId, ArchetypeStats fallback)
        {
            List<string> order = new List<string>();
            ClassDefinition classDefinition;
            // A null class id or class table falls through to the fallback stats.
            if (offlineClassId != null && classes != null && classes.TryGetValue(offlineClassId, out classDefinition))
            {
                foreach (HeldItemDefinition heldItem in classDefinition.HeldItems)
                {
                    order.Add(heldItem.Id);
                }
                return order;
            }
            if (fallback != null)
            {
                foreach (HeldItemDefinition heldItem in fallback.HeldItems)
                {
                    order.Add(heldItem.Id);
                }
            }
            return order;
        }

        private void Update()
        {
            if (!_ready)
            {
                return;
            }
            // Key presses are ignored while a text field has focus.
            if (DebugUiKit.IsTypingInField())
            {
                return;
            }
            // The binding is looked up on every frame for the current class, with the parsed
            // keymap key passed in.
            if (Input.GetKeyDown(LocalProfile.KeyFor(LocalProfile.CurrentClassId, "heldItemSwitch", _key)))
            {
                SubmitSwitch();
            }
        }

        private void SubmitSwitch()
        {
            if (_orderedHeldItemIds == null || _orderedHeldItemIds.Count == 0)
            {
                return;
            }
            EntitySnapshot snapshot;
            // If the local entity has no snapshot yet, there is no current item to advance from,
            // so nothing is sent.
            if (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out snapshot))
            {
                return;
            }
            string nextId = NextHeldItemId(_orderedHeldItemIds, snapshot.CurrentHeldItemId);
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(simulationRunner.LocalEntityId, nextId));
        }

        /// <summary>Next held-item id in <paramref name="orderedIds"/>'s own order after
        /// <paramref name="currentId"/>, wrapping; an id absent from the order (or null)
        /// returns <paramref name="orderedIds"/>[0]. Null or empty order returns null.</summary>
        public static string NextHeldItemId(IReadOnlyList<string> orderedIds, string currentId)
        {
            if (orderedIds == null || orderedIds.Count == 0)
            {
                return null;
            }
            int currentIndex = -1;
            for (int i = 0; i < orderedIds.Count; i++)
            {
                // Uses ordinal string equality and stops at the first match, so with duplicate ids
                // the earliest one wins.
                if (orderedIds[i] == currentId)
                {
                    currentIndex = i;
                    break;
                }
            }
            // Example: with order [a, b, c], current c gives (2+1)%3 = 0, which is a. An unknown
            // or null current id gives index -1, which also selects a.
            int nextIndex = currentIndex < 0 ? 0 : (currentIndex + 1) % orderedIds.Count;
            return orderedIds[nextIndex];
        }
    }
}
