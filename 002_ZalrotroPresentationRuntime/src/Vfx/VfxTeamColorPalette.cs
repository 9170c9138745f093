using UnityEngine;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The four semantic VFX colors.</summary>
    public enum VfxViewerColorRole
    {
        Ours,
        Theirs,
        SpectatorTeamA,
        SpectatorTeamB,
    }

    /// <summary>
    /// Four palette slots of flat VFX colors, each at alpha 0.9; the viewer's role picks one.
    /// </summary>
    public static class VfxTeamColorPalette
    {
        /// <summary>
        /// All four defaults share alpha 0.9, so only ForRole's toggle makes a palette color
        /// transparent.
        /// </summary>
        public static readonly Color DefaultOurs = new Color(0.10f, 0.85f, 0.80f, 0.9f);
        public static readonly Color DefaultTheirs = new Color(1f, 0.28f, 0.25f, 0.9f);
        public static readonly Color DefaultSpectatorTeamA = new Color(1f, 0.82f, 0.20f, 0.9f);
        public static readonly Color DefaultSpectatorTeamB = new Color(0.65f, 0.32f, 1f, 0.9f);

        /// <summary>
        /// These are mutable statics shared by every caller. ResetToDefaults restores them.
        /// </summary>
        public static Color Ours = DefaultOurs;
        public static Color Theirs = DefaultTheirs;
        public static Color SpectatorTeamA = DefaultSpectatorTeamA;
        public static Color SpectatorTeamB = DefaultSpectatorTeamB;

        /// <summary>
        /// Off makes every <see cref="ForRole"/> color fully transparent.
        /// </summary>
        public static bool EffectRimsOn = true;

        /// <summary>Palette color for a role, with alpha zeroed while <see cref="EffectRimsOn"/> is off.</summary>
        public static Color ForRole(VfxViewerColorRole role)
        {
            Color color = ForRoleAlways(role);
            if (!EffectRimsOn)
            {
                color.a = 0f;
            }

            return color;
        }

        /// <summary>Palette color WITHOUT the effect-rims toggle applied — for dev material probes that must render their own color.</summary>
        public static Color ForRoleAlways(VfxViewerColorRole role)
        {
            switch (role)
            {
                case VfxViewerColorRole.Ours:
                    return Ours;
                case VfxViewerColorRole.Theirs:
                    return Theirs;
                case VfxViewerColorRole.SpectatorTeamA:
                    return SpectatorTeamA;
                // Any role not listed above falls to SpectatorTeamB.
                default:
                    return SpectatorTeamB;
            }
        }

        /// <summary>Restores the default colors and turns the effect rims back on.</summary>
        public static void ResetToDefaults()
        {
            Ours = DefaultOurs;
            Theirs = DefaultTheirs;
            SpectatorTeamA = DefaultSpectatorTeamA;
            SpectatorTeamB = DefaultSpectatorTeamB;
            EffectRimsOn = true;
        }
    }

    public static class VfxViewerColorResolver
    {
        /// <summary>
        /// Spectators see each team in its own spectator color; players see their own team as Ours and the
        /// other as Theirs.
        /// </summary>
        public static VfxViewerColorRole Resolve(Team ownerTeam, bool viewerIsSpectator, Team viewerTeam)
        {
            if (viewerIsSpectator)
            {
                // A spectator sees anything that is not Team A in the Team B color.
                return ownerTeam == Team.A ? VfxViewerColorRole.SpectatorTeamA : VfxViewerColorRole.SpectatorTeamB;
            }

            return ownerTeam == viewerTeam ? VfxViewerColorRole.Ours : VfxViewerColorRole.Theirs;
        }

        public static VfxViewerColorRole Resolve(Team ownerTeam, IVfxViewerContext viewer)
        {
            // Throws on a null viewer, since its properties are read directly.
            return Resolve(ownerTeam, viewer.IsSpectator, viewer.ViewerTeam);
        }
    }
}
