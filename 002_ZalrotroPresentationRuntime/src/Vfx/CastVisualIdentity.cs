using System;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Identity of the cast visual currently standing on a transform. SkillCastPresenter rebuilds
    /// the visual when this changes -- a second cast can begin on the very frame the first one's
    /// Interrupted lands -- and CastVisualViewer uses it to keep the rebind button enabled only
    /// when a rebind would actually change what is drawn.
    /// </summary>
    public readonly struct CastVisualIdentity : IEquatable<CastVisualIdentity>
    {
        public readonly string SkillId;
        public readonly VfxViewerColorRole RimRole;
        public readonly VfxArtSet ArtSet;

        public CastVisualIdentity(string skillId, VfxViewerColorRole rimRole, VfxArtSet artSet)
        {
            SkillId = skillId;
            RimRole = rimRole;
            ArtSet = artSet;
        }

        /// <summary>
        /// String equality compares contents, so identities built from separate but equal skill ids
        /// still match.
        /// </summary>
        public bool Equals(CastVisualIdentity other) =>
            SkillId == other.SkillId && RimRole == other.RimRole && ArtSet == other.ArtSet;

        public override bool Equals(object obj) => obj is CastVisualIdentity other && Equals(other);

        public override int GetHashCode() =>
            (((SkillId != null ? SkillId.GetHashCode() : 0) * 397 ^ (int)RimRole) * 397) ^ (int)ArtSet;

        /// <summary>
        /// Any difference in skill, rim role or art set forces a rebuild; equal identities keep the
        /// current visual.
        /// </summary>
        public static bool NeedsRebuild(CastVisualIdentity current, CastVisualIdentity latest) =>
            !current.Equals(latest);
    }
}
