/*
 * Builds one unit's Berserk glow as a tree of sprite layers under a single root GameObject, then
 * drives every layer from the pure timing functions in BerserkAuraPhases. Callers construct it,
 * call Advance with each frame's delta, and call Apply to place, tint or hide each layer; Apply
 * consumes the delta that Advance stored, so Advance must come first. Three clocks run side by
 * side: _age drives the lasting card, wisps and embers, _introAge drives the entry swirl, burst
 * and shards and can be replayed, and _burnAge drives the burnout and stays at -1 until a
 * burned-out end starts it. The envelope supplies the fade level, and Finished waits for both the
 * envelope and any burnout to complete.
 */
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// View-only Berserk Status glow: red_swirl + berserk_burst + dark_shard (entry) -> red card + red_wisp_0/1 +
    /// a faint guard ring + rising embers from 0.45 s, with red card afterimages while the unit moves. Never sim
    /// state (CLAUDE.md).
    ///
    /// One appearance in (<see cref="TemplarAuraEnvelope" />), disengage out, EXCEPT that a burned-out disengage
    /// FINISHES with a smoke puff + falling embers at the unit's position. Any other end keeps the plain out-fade.
    /// </summary>
    public sealed class BerserkAuraVisual
    {
        private readonly GameObject _root;
        private readonly WarlockVfxLayer _swirlBack;
        private readonly WarlockVfxLayer _swirlFront;
        private readonly WarlockVfxLayer _burst;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _rim;
        private readonly WarlockVfxLayer _smoke;
        private readonly UnitAuraCard _card;
        /// <summary>
        /// Each array is sized from its phase count, and every loop below runs to the array's
        /// Length, so changing a count in BerserkAuraPhases resizes the layers and the loops
        /// together.
        /// </summary>
        private readonly WarlockVfxLayer[] _shards = new WarlockVfxLayer[BerserkAuraPhases.ShardCount];
        private readonly WarlockVfxLayer[] _wisps = new WarlockVfxLayer[BerserkAuraPhases.WispCount];
        private readonly WarlockVfxLayer[] _embers = new WarlockVfxLayer[BerserkAuraPhases.EmberCount];
        private readonly WarlockVfxLayer[] _burnEmbers = new WarlockVfxLayer[BerserkAuraPhases.BurnEmberCount];
        private readonly SpriteRenderer[] _afterimages = new SpriteRenderer[BerserkAuraPhases.AfterimagePool];
        /// <summary>
        /// Holds one age per afterimage renderer at the same index; -1 marks a free slot and any
        /// value of 0 or more marks a live afterimage.
        /// </summary>
        private readonly float[] _afterimageAge = new float[BerserkAuraPhases.AfterimagePool];
        /// <summary>
        /// Belongs to this instance only, so each unit judges its own movement.
        /// </summary>
        private readonly BerserkAuraPhases.MoveTracker _tracker = new BerserkAuraPhases.MoveTracker();
        private float _age;
        private float _introAge;
        /// <summary>
        /// Adds up the deltas from Advance until the next Apply hands them to the move tracker, so
        /// several Advance calls between two Apply calls still count as elapsed time.
        /// </summary>
        private float _pendingDt;
        /// <summary>
        /// A value of -1 means no burnout is running; BeginEnd sets it to 0 to start one.
        /// </summary>
        private float _burnAge = -1f;

        public TemplarAuraEnvelope Envelope { get; }

        public bool Ending
        {
            get { return Envelope.Ending; }
        }

        public bool BurnedOut { get; private set; }

        public bool Finished
        {
            // With a burnout, the view stays alive until the 0.6 s smoke and ember run has played,
            // even after the envelope has finished; otherwise it follows the envelope alone.
            get { return Envelope.Finished && (!BurnedOut || _burnAge >= BerserkAuraPhases.BurnSeconds); }
        }

        public GameObject Root
        {
            get { return _root; }
        }

        public float Age
        {
            get { return _age; }
        }

        public bool IsMoving
        {
            get { return _tracker.IsMoving; }
        }

        /// <summary>
        /// Each Apply overwrites these values with what it just drew. StampCount is different: it
        /// only ever grows.
        /// </summary>
        public float LastSwirlAlpha { get; private set; }
        public float LastBurstAlpha { get; private set; }
        public float LastBurstSizeCells { get; private set; }
        public float LastCardAlpha { get; private set; }
        public float LastRingAlpha { get; private set; }
        public float LastSmokeAlpha { get; private set; }
        public int LastShardCount { get; private set; }
        public int LastWispCount { get; private set; }
        public int LastEmberCount { get; private set; }
        public int LastBurnEmberCount { get; private set; }
        public int AfterimageCount { get; private set; }
        public int StampCount { get; private set; }

        public BerserkAuraVisual(Transform parent, EntityId id, bool startFull)
        {
            // Passes the lasting delay (0.25 s), fade-in (0.2 s) and fade-out (0.3 s) lengths,
            // plus whether to start at full level.
            Envelope = new TemplarAuraEnvelope(BerserkAuraPhases.LastingDelay, BerserkAuraPhases.LastingFadeIn,
                BerserkAuraPhases.FadeOutSeconds, startFull);
            _root = new GameObject("BerserkAura_" + id.Value);
            _root.transform.SetParent(parent, false);
            Transform root = _root.transform;
            const string folder = "berserk";

            _swirlBack = WarlockVfxLayer.Create("RedSwirl", root, folder, "red_swirl.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, -1, 0f);
            _swirlFront = WarlockVfxLayer.Create("RedSwirlFront", root, folder, "red_swirl.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            _burst = WarlockVfxLayer.Create("BerserkBurst", root, folder, "berserk_burst.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, -1, 0f);

            for (int i = 0; i < _shards.Length; i++)
            {
                // Sampled at 0.11 s because ShardFor returns an empty shard outside 0.1 to 0.45 s,
                // which would always report Front as false. Front depends only on the slot angle
                // 22.5 + 45 × slot. Slots 5 and 6 (247.5° and 292.5°, sine about -0.92) are below
                // -0.8, so they sort in front at 5; all other slots sort at -1.
                bool front = BerserkAuraPhases.ShardFor(i, 0.11f).Front;
                string file = BerserkAuraPhases.ShardSprite(i) == 0 ? "dark_shard_0.png" : "dark_shard_1.png";
                _shards[i] = WarlockVfxLayer.Create("DarkShard_" + i, root, folder, file,
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, front ? 5 : -1, 0f);
            }

            _card = new UnitAuraCard(root, "BerserkCard", BerserkAuraPhases.CardColor);

            for (int i = 0; i < _wisps.Length; i++)
            {
                _wisps[i] = WarlockVfxLayer.Create("RedWisp_" + i, root, folder,
                    i == 0 ? "red_wisp_0.png" : "red_wisp_1.png", WarlockVfxLayer.Blend.AlphaOnTop, false, true, -1, 0f);
            }

            for (int i = 0; i < _embers.Length; i++)
            {
                _embers[i] = WarlockVfxLayer.Create("Ember_" + i, root, folder, "ember.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            }

            _ring = WarlockVfxLayer.Create("GuardRing", root, "templar", "guard_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -5, 0f);
            // Uses the same art as the ring but sorts one step beneath it; Apply draws it 7%
            // larger in the team colour, so it shows as a rim.
            _rim = WarlockVfxLayer.Create("GuardRingRim", root, "templar", "guard_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -6, 0f);

            for (int i = 0; i < _afterimages.Length; i++)
            {
                // Each afterimage reuses the card's glow sprite in the card colour. It starts
                // disabled and is only shown once a stamp claims its slot.
                SpriteRenderer afterimage = GroundFootprintMarker.CreateUnrotatedWithSprite("Afterimage_" + i, root,
                    UnitAuraCard.GlowSprite(), BerserkAuraPhases.CardColor,
                    VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Alpha));
                afterimage.sortingOrder = -1;
                afterimage.enabled = false;
                _afterimages[i] = afterimage;
                _afterimageAge[i] = -1f;
            }

            _smoke = WarlockVfxLayer.Create("SmokePuff", root, folder, "smoke_puff.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);

            for (int i = 0; i < _burnEmbers.Length; i++)
            {
                _burnEmbers[i] = WarlockVfxLayer.Create("BurnEmber_" + i, root, folder, "ember.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5, 0f);
            }

            // Starting at full level skips the entry, which is a reason and not a step-by-step
            // account of these lines.
            if (startFull)
            {
                // Already running: skip the entry swirl/burst.
                _age = Envelope.Age;
                // 1.45 s is past every intro window (the swirl ends at 0.15 s and the burst and
                // shards at 0.45 s), so none of them draws.
                _introAge = 1.45f;
            }
        }

        public void Advance(float dt)
        {
            _age += dt;
            _introAge += dt;
            _pendingDt += dt;
            // The burnout clock only runs once BeginEnd has started it at 0.
            if (_burnAge >= 0f) _burnAge += dt;
            // Afterimages expire here as well as in Apply, so their slots free up after 0.3 s even
            // in frames where Apply is not called.
            for (int i = 0; i < _afterimageAge.Length; i++)
            {
                if (_afterimageAge[i] < 0f) continue;
                _afterimageAge[i] += dt;
                if (_afterimageAge[i] >= BerserkAuraPhases.AfterimageSeconds)
                {
                    _afterimageAge[i] = -1f;
                    _afterimages[i].enabled = false;
                }
            }
            Envelope.Advance(dt);
        }

        public void BeginEnd(bool burnedOut)
        {
            // Only the first BeginEnd decides whether this is a burnout; later calls while ending
            // cannot start or cancel the smoke. Envelope.BeginEnd is still called every time.
            if (!Envelope.Ending)
            {
                BurnedOut = burnedOut;
                _burnAge = burnedOut ? 0f : -1f;
            }
            Envelope.BeginEnd();
        }

        /// <summary>
        /// Clears the burnout and restarts the envelope, but leaves _age, _introAge and any live
        /// afterimages as they are.
        /// </summary>
        public void Restart()
        {
            Envelope.Restart();
            BurnedOut = false;
            _burnAge = -1f;
        }

        public void ReplayIntro()
        {
            // Rewinds only the entry clock; the lasting clock and envelope keep running.
            _introAge = 0f;
        }

        public void Apply(IVfxEventSource source, EntityId id, Quaternion camRotation, Team team, IVfxViewerContext viewer)
        {
            float level = Envelope.Level;
            // While the aura is not ending, the entry effects ignore the envelope's fade-in and
            // play at full strength. Once it is ending, they fade out with the envelope.
            float introLevel = Envelope.Ending ? level : 1f;
            Vector3 ground = TemplarAuraAnchor.GroundOf(source, id);
            Vector3 up = camRotation * Vector3.up;
            Vector3 right = camRotation * Vector3.right;
            // Swirl, burst, shards and smoke share this anchor, 1.1 cells up along the camera's up
            // axis.
            Vector3 centre = ground + up * 1.1f;

            // Swirl.
            LastSwirlAlpha = BerserkAuraPhases.SwirlAlpha(_introAge) * introLevel;
            if (LastSwirlAlpha > 0f)
            {
                // The size is divided by the content fill so the visible art spans the intended
                // cells. For example, at an intro age of 0 the scale is 0.8, so 2 × 0.8 / 0.898 ≈
                // 1.78.
                float size = BerserkAuraPhases.SwirlSizeCells * BerserkAuraPhases.SwirlScale(_introAge) /
                             BerserkAuraPhases.SwirlContent;
                float roll = BerserkAuraPhases.SwirlRoll(_introAge);
                _swirlBack.PlaceBillboard(centre, camRotation, size, size, LastSwirlAlpha, roll);
                // Both swirl layers share one size and one roll. The front copy, sorted at 5
                // against the back's -1, gets 40% of the alpha.
                _swirlFront.PlaceBillboard(centre, camRotation, size, size,
                    LastSwirlAlpha * BerserkAuraPhases.SwirlFrontShare, roll);
            }
            else
            {
                _swirlBack.Hide();
                _swirlFront.Hide();
            }

            // Burst.
            LastBurstAlpha = BerserkAuraPhases.BurstAlpha(_introAge) * introLevel;
            // The size is computed even when the burst is hidden, so LastBurstSizeCells always
            // reports the current value.
            LastBurstSizeCells = BerserkAuraPhases.BurstSizeCells(_introAge);
            if (LastBurstAlpha > 0f)
            {
                float size = LastBurstSizeCells / BerserkAuraPhases.BurstContent;
                _burst.PlaceBillboard(centre, camRotation, size, size, LastBurstAlpha, 0f);
            }
            else
            {
                _burst.Hide();
            }

            // Shards.
            LastShardCount = 0;
            for (int i = 0; i < _shards.Length; i++)
            {
                BerserkAuraPhases.Shard shard = BerserkAuraPhases.ShardFor(i, _introAge);
                float alpha = shard.Active ? shard.Alpha * introLevel : 0f;
                if (alpha <= 0f)
                {
                    _shards[i].Hide();
                    continue;
                }
                // Maps each shard's 2D direction onto the camera's right and up axes, so the
                // shards spread in the screen plane.
                Vector3 position = centre + (right * shard.Dir.x + up * shard.Dir.y) * shard.DistanceCells;
                float size = shard.SizeCells / BerserkAuraPhases.ShardContent;
                _shards[i].PlaceBillboard(position, camRotation, size, size, alpha, shard.RollDegrees);
                LastShardCount++;
            }

            // Card.
            LastCardAlpha = BerserkAuraPhases.CardAlpha(_age) * level;
            Color cardColor = BerserkAuraPhases.CardColor;
            _card.Place(source, id, camRotation, new Color(cardColor.r, cardColor.g, cardColor.b, LastCardAlpha), true);

            // Wisps.
            LastWispCount = 0;
            for (int i = 0; i < _wisps.Length; i++)
            {
                BerserkAuraPhases.Wisp wisp = BerserkAuraPhases.WispFor(i, _age, id);
                // Wisp alpha from WispFor is at least 0.55, so the Hide branch below is reached
                // only when level is 0.
                float alpha = wisp.Alpha * level;
                if (alpha <= 0f)
                {
                    _wisps[i].Hide();
                    continue;
                }
                float width = BerserkAuraPhases.WispWidthCells / BerserkAuraPhases.WispContentWidth;
                float height = BerserkAuraPhases.WispHeightCells * wisp.Scale / BerserkAuraPhases.WispContentHeight;
                // Wisps stand on the ground point, 0.55 cells to the left or right along the
                // camera's right axis.
                _wisps[i].PlaceBillboardFitted(ground + right * (wisp.Side * BerserkAuraPhases.WispSideCells), camRotation,
                    width, height, alpha, 0f);
                LastWispCount++;
            }

            // Rising embers.
            LastEmberCount = 0;
            for (int i = 0; i < _embers.Length; i++)
            {
                BerserkAuraPhases.Ember ember = BerserkAuraPhases.EmberFor(i, _age, id);
                float alpha = ember.Active ? ember.Alpha * level : 0f;
                if (alpha <= 0f)
                {
                    _embers[i].Hide();
                    continue;
                }
                float size = BerserkAuraPhases.EmberSizeCells / BerserkAuraPhases.EmberContent;
                // Each ember starts 0.5 cells above the ground and rises up to 1.5 cells more over
                // its 1.2 s life.
                _embers[i].PlaceBillboard(ground + right * ember.SideCells + up * (0.5f + ember.RiseCells), camRotation,
                    size, size, alpha, 0f);
                LastEmberCount++;
            }

            // Guard ring + team rim.
            LastRingAlpha = BerserkAuraPhases.RingAlpha * level;
            float ringSize = 1.4227642f;
            Vector3 ringLift = Vector3.up * 0.045f;
            // The ring is placed and tinted even at zero alpha; only the rim is hidden when the
            // level is 0.
            _ring.PlaceFlat(ground + ringLift, ringSize, LastRingAlpha, 0f);
            TemplarAuraAnchor.Tint(_ring, BerserkAuraPhases.RingTint);
            if (LastRingAlpha > 0f)
            {
                Color teamColor = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(team, viewer));
                // The rim sits 0.005 below the ring and is 1.07 times its size. Its renderer
                // colour is set only when the layer is not procedural.
                _rim.PlaceFlat(ground + ringLift - Vector3.up * 0.005f, ringSize * 1.07f, LastRingAlpha, 0f);
                if (!_rim.Procedural)
                {
                    _rim.Renderer.color = new Color(teamColor.r, teamColor.g, teamColor.b, teamColor.a * LastRingAlpha);
                }
            }
            else
            {
                _rim.Hide();
            }

            // Afterimages.
            Vec2 unitPosition;
            // Falls back from the render position to the snapshot position, and then to the
            // default Vec2, so the tracker always receives a point.
            if (!source.TryGetRenderPosition(id, out unitPosition))
            {
                EntitySnapshot snapshot;
                unitPosition = source.TryGetEntitySnapshot(id, out snapshot) ? snapshot.Position : default(Vec2);
            }
            // Feeds the tracker all the time gathered since the last Apply, then clears it.
            bool stamp = _tracker.Step(unitPosition.X, unitPosition.Y, _pendingDt);
            _pendingDt = 0f;
            // Step has already restarted its 0.07 s cooldown when it returns true, so a stamp
            // blocked here (aura ending, before 0.45 s, or card disabled) still uses up that
            // interval.
            if (stamp && !Envelope.Ending && _age >= BerserkAuraPhases.LastingStart && _card.Renderer.enabled)
            {
                StampAfterimage();
            }

            AfterimageCount = 0;
            for (int i = 0; i < _afterimages.Length; i++)
            {
                if (_afterimageAge[i] < 0f) continue;
                // Alpha falls linearly from 0.35 to 0 over 0.3 s. For example, at an age of 0.15 s
                // it is 0.175.
                float alpha = BerserkAuraPhases.AfterimageAlpha(_afterimageAge[i]);
                if (alpha <= 0f)
                {
                    _afterimageAge[i] = -1f;
                    _afterimages[i].enabled = false;
                    continue;
                }
                Color color = BerserkAuraPhases.CardColor;
                _afterimages[i].color = new Color(color.r, color.g, color.b, alpha);
                _afterimages[i].enabled = true;
                AfterimageCount++;
            }

            // Burnout smoke.
            LastSmokeAlpha = BurnedOut ? BerserkAuraPhases.SmokeAlpha(_burnAge) : 0f;
            if (LastSmokeAlpha > 0f)
            {
                float size = BerserkAuraPhases.BurnSmokeCells * BerserkAuraPhases.SmokeScale(_burnAge) /
                             BerserkAuraPhases.BurnSmokeContent;
                _smoke.PlaceBillboard(centre, camRotation, size, size, LastSmokeAlpha, 0f);
            }
            else
            {
                _smoke.Hide();
            }

            // Burnout falling embers.
            LastBurnEmberCount = 0;
            for (int i = 0; i < _burnEmbers.Length; i++)
            {
                // Without a burnout, the default struct is inactive, so every burn ember is
                // hidden.
                BerserkAuraPhases.BurnEmber ember = BurnedOut
                    ? BerserkAuraPhases.BurnEmberFor(i, _burnAge, id)
                    : default(BerserkAuraPhases.BurnEmber);
                if (!ember.Active || ember.Alpha <= 0f)
                {
                    _burnEmbers[i].Hide();
                    continue;
                }
                // Burn embers reuse ember.png, so they share its content fill.
                float size = BerserkAuraPhases.BurnEmberSizeCells / BerserkAuraPhases.EmberContent;
                // Each ember starts StartUpCells up (1 + 0.15 × slot, so slot 3 starts at 1.45)
                // and falls 0.9 × progress², which makes the fall speed up.
                _burnEmbers[i].PlaceBillboard(ground + right * ember.SideCells + up * (ember.StartUpCells - ember.DropCells),
                    camRotation, size, size, ember.Alpha, 0f);
                LastBurnEmberCount++;
            }
        }

        private void StampAfterimage()
        {
            // Picks the first free slot, stopping at once. If no slot is free, it picks the live
            // slot with the largest age. For example, with ages 0.1, 0.25 and 0.05 it reuses the
            // slot aged 0.25. Starting oldest at -1 lets any live age win.
            int slot = 0;
            float oldest = -1f;
            for (int i = 0; i < _afterimageAge.Length; i++)
            {
                if (_afterimageAge[i] < 0f)
                {
                    slot = i;
                    oldest = float.MaxValue;
                    break;
                }
                if (_afterimageAge[i] > oldest)
                {
                    oldest = _afterimageAge[i];
                    slot = i;
                }
            }

            Transform cardTransform = _card.Renderer.transform;
            Transform target = _afterimages[slot].transform;
            // Copies the card's world pose, so the afterimage stays where the card was this frame
            // while the card moves on.
            target.position = cardTransform.position;
            target.rotation = cardTransform.rotation;
            target.localScale = cardTransform.localScale;
            _afterimageAge[slot] = 0f;
            _afterimages[slot].enabled = true;
            StampCount++;
        }

        public void Destroy()
        {
            // Outside play mode Unity does not allow Object.Destroy, so edit-mode teardown uses
            // DestroyImmediate instead.
            if (_root == null) return;
            if (Application.isPlaying)
            {
                Object.Destroy(_root);
                return;
            }
            Object.DestroyImmediate(_root);
        }
    }
}
