using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Gives every remote PLAYER-kind entity (other players, in a live
    /// multiplayer session) its own world-space Warlock body so they're
    /// visible in-game at all.
    ///
    /// Reconciles against the simulation's entities every frame: spawns a
    /// body for any PLAYER-kind entity that isn't the local player (whose own
    /// marker is <see cref="PlayerVisualsController"/>'s concern) and doesn't
    /// already have one, destroys the body for any remote PLAYER entity that
    /// disappears from the simulation entirely, and keeps every remaining body
    /// on its render position with a viewer-relative team ring.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class RemotePlayerVisualsController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Bug fix (.scratch/net-skeleton): the camera rig every remote body's own WarlockCharacterRigController billboards/faces against — the SAME CameraRigController the local player's own rig already uses (there is only one camera). Assigned by the editor scene-builder script.")]
        public CameraRigController cameraRig;

        [Tooltip("Ticket 'Use the Warlock rig in the real game': the SAME built Warlock rig prefab set (WarlockRigPrefabSet) the local player's own WarlockCharacterRigController uses — assigned by the editor scene-builder script from the very same AssetDatabase load, so a remote body's rig is guaranteed identical to the local player's, never a second, possibly-drifted build.")]
        public WarlockRigPrefabSet warlockRigPrefabs;

        [Tooltip("Bug fix (.scratch/net-skeleton): Storm Gust ticket 08 art, the same sprites the local player's own HeldItemMarkerController already shows — a remote body gets its own HeldItemMarkerController instance (watchedEntityId set to that body's own id) so a remote Warlock's currently-held item reads exactly like the local player's own, since Held Item is visible to everyone (HeldItemMarkerController's own class doc comment). Assigned by the editor scene-builder script.")]
        public Sprite heldItemStaffAndShieldSprite;

        public Sprite heldItemTwoHandStaffSprite;

        /// <summary>Tracks which remote-player entity IDs currently have a
        /// body and what that body is — for the diff reconciliation below.
        /// Exposed for tests via <see cref="DebugBodies"/>.</summary>
        private readonly Dictionary<EntityId, RemoteBody> _bodies =
            new Dictionary<EntityId, RemoteBody>();

        private readonly List<EntityId> _toRemoveScratch = new List<EntityId>();
        private readonly HashSet<EntityId> _currentScratch = new HashSet<EntityId>();

        /// <summary>
        /// Last <see cref="SimulationRunner.Roster"/> snapshot whose
        /// class-skin Sprite Library Assets were pre-resolved through
        /// <see cref="WarlockCharacterRigController.PreloadRoster"/>.
        /// </summary>
        private object _preloadedRoster;

        internal IReadOnlyDictionary<EntityId, RemoteBody> DebugBodies => _bodies;

        /// <summary>
        /// The <see cref="WarlockCharacterRigController"/> driving the remote
        /// player body with this entity id, or <c>false</c> if there's no
        /// body/rig for that id (e.g. the entity simply doesn't exist).
        /// </summary>
        public bool TryGetRigController(EntityId id, out WarlockCharacterRigController controller)
        {
            if (_bodies.TryGetValue(id, out var body) && body.RigController != null)
            {
                controller = body.RigController;
                return true;
            }

            controller = null;
            return false;
        }

        private void LateUpdate()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            // Pre-resolve every class skin in the roster snapshot before the
            // remote bodies that need it spawn. Change-detected: re-checked
            // only when the snapshot itself changes, never every frame.
            var roster = simulationRunner.Roster;
            // Reference comparison, not content comparison: a new snapshot object triggers a
            // preload even if its contents match, and a mutated-in-place snapshot is not
            // re-preloaded.
            if (!ReferenceEquals(roster, _preloadedRoster))
            {
                _preloadedRoster = roster;
                // The null-conditional passes null class skins when no prefab set is assigned;
                // preloading runs before Reconcile so newly spawned bodies find their skins
                // already resolved.
                WarlockCharacterRigController.PreloadRoster(warlockRigPrefabs?.ClassSkins, roster);
            }

            // Built fresh every frame from the inspector fields, so reassigning a field takes
            // effect for bodies spawned after it, not for bodies already alive.
            var rigConfig = new RemoteBodyRigConfig
            {
                SimulationRunner = simulationRunner,
                CameraRig = cameraRig,
                WarlockRigPrefabs = warlockRigPrefabs,
                HeldItemStaffAndShieldSprite = heldItemStaffAndShieldSprite,
                HeldItemTwoHandStaffSprite = heldItemTwoHandStaffSprite,
            };

            // The scratch collections are owned by this component and reused each frame to avoid
            // per-frame allocation; Reconcile clears them itself.
            Reconcile(simulationRunner, transform, _bodies, rigConfig,
                _toRemoveScratch, _currentScratch);
        }

        /// <summary>
        /// The body-reconciliation tick, lifted out of <see cref="LateUpdate"/>
        /// so it runs against any <see cref="IRemotePlayerVisualsSource"/>
        /// with the caller's own scratch collections.
        /// </summary>
        internal static void Reconcile(IRemotePlayerVisualsSource source, Transform parent,
            Dictionary<EntityId, RemoteBody> bodies,
            RemoteBodyRigConfig rigConfig,
            List<EntityId> toRemoveScratch, HashSet<EntityId> currentScratch)
        {
            // Read once per tick; if the local id changes, a body created earlier for that id is
            // dropped on this pass because it no longer enters currentScratch.
            var localEntityId = source.LocalEntityId;

            // Reconcile against every entity currently in the simulation,
            // tracking which remote-player IDs are still present (Player-kind
            // only, never the local player).
            currentScratch.Clear();
            foreach (var snapshot in source.AllEntities)
            {
                // Only Player-kind entities other than the local one get a body; the local player
                // is never added, so it can't end up with two bodies.
                if (snapshot.Kind != EntityKind.Player || snapshot.Id.Equals(localEntityId))
                {
                    continue;
                }

                currentScratch.Add(snapshot.Id);
                // Spawn only on first sight; an existing body is never recreated, so Team stays at
                // its value from creation even if the snapshot's team later changes.
                if (!bodies.ContainsKey(snapshot.Id))
                {
                    bodies[snapshot.Id] = CreateBody(snapshot, parent, rigConfig);
                }
            }

            // Destroy bodies for any remote player that's gone from the
            // simulation.
            toRemoveScratch.Clear();
            // Ids are collected first and removed in a second loop because removing from a
            // Dictionary while enumerating its Keys throws.
            foreach (var id in bodies.Keys)
            {
                if (!currentScratch.Contains(id))
                {
                    toRemoveScratch.Add(id);
                }
            }

            foreach (var id in toRemoveScratch)
            {
                // Root can already be null if the GameObject was destroyed elsewhere (Unity's
                // overloaded null); the entry is still removed so the id can respawn.
                if (bodies[id].Root != null)
                {
                    DestroyBody(bodies[id].Root.gameObject);
                }
                bodies.Remove(id);
            }

            // Track each remaining remote player's world position from its
            // render position.
            foreach (var pair in bodies)
            {
                var id = pair.Key;
                var body = pair.Value;
                // A body whose GameObject was destroyed externally stays in the map until its
                // entity leaves the simulation; it is skipped here, not rebuilt.
                if (body.Root == null)
                {
                    continue;
                }

                // No render position this frame: the body keeps its last placement rather than
                // snapping to the origin.
                if (!source.TryGetRenderPosition(id, out var cell))
                {
                    continue;
                }

                float terrainHeight = source.SampleTerrainHeight(cell);
                // Lifted 0.1 above sampled terrain so the body doesn't z-fight or sink into the
                // ground mesh.
                body.Root.position = GridWorldMapping.CellPositionToWorld(cell, terrainHeight + 0.1f);

                // Team-relative color: recolors this remote body's own team
                // ring the way it reads for this client's viewer.
                var teamRole = Vfx.VfxViewerColorResolver.Resolve(body.Team, source.ViewerContext);
                body.TeamRing.color = Vfx.VfxTeamColorPalette.ForRoleAlways(teamRole);
            }
        }

        /// <summary>Destroy in Play mode; DestroyImmediate outside it (edit-mode
        /// contexts, where Destroy is not allowed).</summary>
        private static void DestroyBody(GameObject go)
        {
            if (Application.isPlaying)
            {
                // Object.Destroy is deferred to the end of the frame; the dictionary entry is
                // removed immediately regardless.
                Object.Destroy(go);
                return;
            }

            Object.DestroyImmediate(go);
        }

        private static RemoteBody CreateBody(
            EntitySnapshot snapshot,
            Transform parent,
            RemoteBodyRigConfig rigConfig)
        {
            // A null config yields a default one with every reference null, which takes the
            // marker-rig branch below.
            var config = rigConfig ?? new RemoteBodyRigConfig();

            // The remote body is a real Warlock character host — the same
            // factory the local player's own rig comes from — owned by this
            // remote entity.
            var go = CharacterVisualRigFactory.CreateWarlockCharacterHost(
                $"RemotePlayer_{snapshot.Id.Value}", Vector3.zero,
                config.WarlockRigPrefabs, config.SimulationRunner, config.CameraRig,
                snapshot.Id);
            // worldPositionStays false keeps the factory's local placement; the real world
            // position is set on the next position pass.
            go.transform.SetParent(parent, false);

            // Shadow behind its feet; the procedural grounding shadow is
            // suppressed when no built rig prefab set is assigned.
            bool suppressProceduralShadow = config.WarlockRigPrefabs == null;
            CharacterVisualRigFactory.AttachBlobShadow(
                go.transform, config.CameraRig, 1.1f, suppressProceduralShadow);

            var ring = CharacterVisualRigFactory.AttachTeamRing(go.transform, 1.05f, 0.05f);

            // The marker rig and the built rig get different overlays: the held-item marker for
            // the former, HP/SP bars for the latter, never both.
            if (config.WarlockRigPrefabs == null)
            {
                // Editor-built marker rig: a remote body gets its OWN
                // HeldItemMarkerController instance, watchedEntityId keyed to
                // that body's own entity, so a remote Warlock's currently-held
                // item reads exactly like the local player's own — Held Item
                // is visible to everyone.
                var remoteHeldItem = go.AddComponent<HeldItemMarkerController>();
                remoteHeldItem.simulationRunner = config.SimulationRunner;
                remoteHeldItem.cameraRig = config.CameraRig;
                remoteHeldItem.watchedEntityId = snapshot.Id;
                remoteHeldItem.staffAndShieldSprite = config.HeldItemStaffAndShieldSprite;
                remoteHeldItem.twoHandStaffSprite = config.HeldItemTwoHandStaffSprite;
            }
            else
            {
                // HP/SP display
                // bars over the built Warlock rig, watching this remote
                // entity.
                var remoteHp = go.AddComponent<HpBarController>();
                remoteHp.simulationRunner = config.SimulationRunner;
                remoteHp.cameraRig = config.CameraRig;
                remoteHp.watchedEntityId = snapshot.Id;

                var remoteSp = go.AddComponent<SpBarController>();
                remoteSp.simulationRunner = config.SimulationRunner;
                remoteSp.cameraRig = config.CameraRig;
                remoteSp.watchedEntityId = snapshot.Id;
                // SP bar sits lower and nearer the camera than the HP bar's defaults so the two
                // bars don't overlap.
                remoteSp.heightAboveGround = 0.1f;
                remoteSp.towardCameraCells = 0.6f;
            }

            return new RemoteBody
            {
                Root = go.transform, TeamRing = ring, Team = snapshot.Team,
                RigController = config.WarlockRigPrefabs != null
                    ? go.GetComponent<WarlockCharacterRigController>() : null,
            };
        }
    }
}
