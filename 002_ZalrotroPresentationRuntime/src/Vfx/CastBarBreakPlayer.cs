using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Holds B-Mode break visuals that must outlive the static frame they were spawned from:
    /// ordinary bar visuals are destroyed before the next frame, while a finish can land on the
    /// same frame as the cast's Complete. Play() snapshots the world position and last displayed
    /// progress so the cap can fall from exactly where the bar vanished; Advance drives gravity,
    /// drives entry start delays, and destroys a break when it reports Finished. One player owns
    /// the breaks of every caster that shares its parent transform.
    /// </summary>
    public sealed class CastBarBreakPlayer
    {
        private readonly Transform _parent;
        private readonly List<Entry> _entries = new List<Entry>();

        public CastBarBreakPlayer(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>Snapshots still owned by the player, including entries waiting for their delay.</summary>
        public int Count => _entries.Count;

        /// <summary>
        /// Breaks whose visual object already exists. Delayed entries are pending, so a focused simulation
        /// tick can freeze exactly the same population on every rerun instead of racing EditorApplication.isPaused.
        /// </summary>
        public int PlayingCount
        {
            get
            {
                int count = 0;
                foreach (Entry entry in _entries)
                {
                    if (entry.Visual != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>True while any break owned by this player still belongs to the cast's target.</summary>
        public bool IsActiveFor(EntityId target)
        {
            foreach (Entry entry in _entries)
            {
                if (entry.Target.Equals(target))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Snapshots <paramref name="barWorld"/> and <paramref name="lastProgress"/>: a kept bar
        /// rebuilds every frame, so reading either at delay expiry would chase the live
        /// bar/target.
        /// </summary>
        public void Play(EntityId target, float lastProgress, Vector3 barWorld, float delaySeconds = 0f)
        {
            // Any earlier break for the same target is destroyed first, so a target never owns
            // more than one entry and a repeat Play restarts rather than stacks.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].Target.Equals(target))
                {
                    _entries[i].Visual?.Destroy();
                    _entries.RemoveAt(i);
                }
            }
            _entries.Add(new Entry
            {
                Target = target,
                BarWorld = barWorld,
                Progress = lastProgress,
                Delay = Mathf.Max(0f, delaySeconds),
            });
        }

        /// <summary>Advances every break by display-space <paramref name="dt"/>; a done break is destroyed.</summary>
        public void Advance(float dt, Quaternion cam)
        {
            // Walks backwards because finished entries are removed in place; a forward index would
            // skip the entry after each removal.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                if (entry.Visual == null)
                {
                    entry.Delay -= dt;
                    // Written as a negated comparison so a NaN delay also counts as expired and
                    // spawns rather than waiting forever.
                    if (!(entry.Delay > 0f))
                    {
                        // The visual is built from the snapshot taken in Play, never from the live
                        // bar, so a delayed break still starts where the bar was.
                        entry.Visual = new CastBarBreakVisual(_parent, entry.BarWorld, entry.Progress, cam);
                    }
                    // A freshly spawned visual is not advanced on its spawn tick; its first
                    // Advance comes on the next call.
                    continue;
                }

                entry.Visual.Advance(dt, cam);
                if (entry.Visual.Finished)
                {
                    entry.Visual.Destroy();
                    _entries.RemoveAt(i);
                }
            }
        }

        public void Clear()
        {
            // Pending entries have no visual yet, hence the null-conditional destroy.
            foreach (Entry entry in _entries)
            {
                entry.Visual?.Destroy();
            }
            _entries.Clear();
        }

        private sealed class Entry
        {
            public EntityId Target;
            public Vector3 BarWorld;
            public float Progress;
            public float Delay;
            public CastBarBreakVisual Visual;
        }
    }
}
