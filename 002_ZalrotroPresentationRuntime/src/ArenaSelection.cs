/*
 * Maps each arena to its scene paths, design-data path and display name, and decides which arena
 * is active. The active arena is read lazily from the process command line on first access, unless
 * a caller sets it first. Gallery scenes can instead take their arena from the loaded scene path
 * when no explicit choice exists. Command-line flags, URL text and scene paths each resolve to an
 * arena, and all fall back to WardensCross when nothing matches.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime {
    public static class ArenaSelection {
        public const string WardensCrossScenePath = "Assets/Scenes/WalkingSkeleton.unity";
        public const string SandboxScenePath = "Assets/Scenes/WalkingSkeletonSandbox.unity";
        public const string CrownfallIslesScenePath = "Assets/Scenes/WalkingSkeletonCrownfallIsles.unity";
        public const string RuinedTownScenePath = "Assets/Scenes/WalkingSkeletonRuinedTown.unity";
        public const string GallerySandboxScenePath = "Assets/Scenes/VfxGallery.unity";
        public const string GalleryWardensCrossScenePath = "Assets/Scenes/VfxGalleryWardensCross.unity";
        public const string GalleryCrownfallIslesScenePath = "Assets/Scenes/VfxGalleryCrownfallIsles.unity";
        public const string GalleryRuinedTownScenePath = "Assets/Scenes/VfxGalleryRuinedTown.unity";
        public const string SkillLabScenePath = "Assets/Scenes/SkillLab.unity";

        public static bool IsSkillLabScenePath(string scenePath) {
            return scenePath == SkillLabScenePath;
        }

        const string SandboxFlag = "--arena=sandbox";
        const string WardensCrossFlag = "--arena=wardens-cross";
        const string CrownfallIslesFlag = "--arena=crownfall-isles";
        const string SandboxUrlParam = "arena=sandbox";
        const string WardensCrossUrlParam = "arena=wardens-cross";
        const string CrownfallIslesUrlParam = "arena=crownfall-isles";
        const string RuinedTownFlag = "--arena=ruined-town";
        const string RuinedTownUrlParam = "arena=ruined-town";
        /// <summary>
        /// Sets the cycle order that Next follows: WardensCross, Sandbox, CrownfallIsles,
        /// RuinedTown, then back to WardensCross.
        /// </summary>
        public static readonly ArenaId[] All = {
            ArenaId.WardensCross,
            ArenaId.Sandbox,
            ArenaId.CrownfallIsles,
            ArenaId.RuinedTown,
        };

        /// <summary>
        /// Stays null until the first read or set. After that, the command line is never parsed
        /// again, and only the setter replaces the value.
        /// </summary>
        static ArenaId? _current;
        /// <summary>
        /// True only when a launch flag matched or the setter ran; a defaulted WardensCross leaves
        /// it false.
        /// </summary>
        static bool _explicitChoice;
        public static ArenaId Current {
            get {
                if (!_current.HasValue) {
                    // With no matching flag, this stores WardensCross and marks the choice as
                    // implicit.
                    _explicitChoice = TryResolveFromLaunchArgs(out ArenaId resolved);
                    _current = resolved;
                }
                return _current.Value;
            }
            set {
                _current = value;
                _explicitChoice = true;
            }
        }
        /// <summary>
        /// Reading Current first forces the lazy launch-argument resolution, so a flag on the
        /// command line is seen before the field is read.
        /// </summary>
        public static bool IsExplicitChoice { get { _ = Current; return _explicitChoice; } }
        public static ArenaId EffectiveFor(string activeScenePath) {
            // Outside gallery scenes, or after an explicit pick, the chosen arena wins. For
            // example, VfxGalleryRuinedTown opened with no flag yields RuinedTown instead of the
            // default WardensCross.
            if (!IsGalleryScenePath(activeScenePath) || IsExplicitChoice) return Current;
            return ResolveFromScenePath(activeScenePath);
        }

        /// <summary>
        /// Unlike ScenePath, an unlisted id falls back to the sandbox gallery, not WardensCross.
        /// </summary>
        public static string GalleryScenePath(ArenaId id) {
            switch (id) {
                case ArenaId.WardensCross: return GalleryWardensCrossScenePath;
                case ArenaId.CrownfallIsles: return GalleryCrownfallIslesScenePath;
                case ArenaId.RuinedTown: return GalleryRuinedTownScenePath;
                default: return GallerySandboxScenePath;
            }
        }

        public static bool IsGalleryScenePath(string scenePath) {
            return scenePath == GallerySandboxScenePath || scenePath == GalleryWardensCrossScenePath
                || scenePath == GalleryCrownfallIslesScenePath || scenePath == GalleryRuinedTownScenePath;
        }

        public static string ScenePathFrom(string activeScenePath, ArenaId id) {
            // Only Sandbox keeps the skill lab. Any other arena picked from the skill lab goes to
            // that arena's plain scene, because the skill lab is not a gallery path.
            if (IsSkillLabScenePath(activeScenePath) && id == ArenaId.Sandbox) return SkillLabScenePath;
            if (IsGalleryScenePath(activeScenePath)) return GalleryScenePath(id);
            return ScenePath(id);
        }

        public static string DesignDataRelativePath(ArenaId id) {
            // Passes the same kebab-case strings that the launch flags use.
            return ArenaCatalog.DesignDataRelativePath(ArenaIdToString(id));
        }

        static string ArenaIdToString(ArenaId id) {
            switch (id) {
                case ArenaId.Sandbox: return "sandbox";
                case ArenaId.CrownfallIsles: return "crownfall-isles";
                case ArenaId.RuinedTown: return "ruined-town";
                default: return "wardens-cross";
            }
        }

        public static string RuntimeDesignDataPath(ArenaId id) => "design/" + DesignDataRelativePath(id);

        public static string ScenePath(ArenaId id) {
            switch (id) {
                case ArenaId.Sandbox: return SandboxScenePath;
                case ArenaId.CrownfallIsles: return CrownfallIslesScenePath;
                case ArenaId.RuinedTown: return RuinedTownScenePath;
                default: return WardensCrossScenePath;
            }
        }

        public static string DisplayName(ArenaId id) {
            switch (id) {
                case ArenaId.Sandbox: return "sandbox";
                case ArenaId.CrownfallIsles: return "crownfall-isles";
                case ArenaId.RuinedTown: return "ruined-town";
                default: return "wardens-cross";
            }
        }

        public static ArenaId Next(ArenaId id) {
            // IndexOf gives -1 for an id not in All, so (-1 + 1) % 4 = 0 wraps to WardensCross.
            // RuinedTown at index 3 also gives (3 + 1) % 4 = 0.
            int index = System.Array.IndexOf(All, id);
            return All[(index + 1) % All.Length];
        }

        static bool TryResolveFromLaunchArgs(out ArenaId id) {
            return TryResolveFromArgs(System.Environment.GetCommandLineArgs(), out id);
        }

        public static bool TryResolveFromArgs(IEnumerable<string> args, out ArenaId id) {
            // Arguments are checked in order and the first exact match wins, so "--arena=sandbox
            // --arena=ruined-town" resolves to Sandbox. Case or spelling variants such as
            // "--arena=Sandbox" are ignored.
            foreach (string arg in args) {
                if (arg == SandboxFlag) { id = ArenaId.Sandbox; return true; }
                if (arg == WardensCrossFlag) { id = ArenaId.WardensCross; return true; }
                if (arg == CrownfallIslesFlag) { id = ArenaId.CrownfallIsles; return true; }
                if (arg == RuinedTownFlag) { id = ArenaId.RuinedTown; return true; }
            }
            id = ArenaId.WardensCross;
            return false;
        }

        public static ArenaId ResolveFromArgs(IEnumerable<string> args) {
            foreach (string arg in args) {
                if (arg == SandboxFlag) return ArenaId.Sandbox;
                if (arg == WardensCrossFlag) return ArenaId.WardensCross;
                if (arg == CrownfallIslesFlag) return ArenaId.CrownfallIsles;
                if (arg == RuinedTownFlag) return ArenaId.RuinedTown;
            }
            return ArenaId.WardensCross;
        }

        public static ArenaId ResolveFromUrl(string url) {
            if (url == null) url = string.Empty;
            // The substring tests run in this fixed order, not in URL order, so a URL holding both
            // arena=ruined-town and arena=sandbox resolves to Sandbox. Null or unmatched text
            // gives WardensCross.
            if (url.Contains(SandboxUrlParam)) return ArenaId.Sandbox;
            if (url.Contains(WardensCrossUrlParam)) return ArenaId.WardensCross;
            if (url.Contains(CrownfallIslesUrlParam)) return ArenaId.CrownfallIsles;
            if (url.Contains(RuinedTownUrlParam)) return ArenaId.RuinedTown;
            return ArenaId.WardensCross;
        }

        public static ArenaId ResolveFromScenePath(string scenePath) {
            // The skill lab counts as Sandbox, which agrees with ScenePathFrom keeping Sandbox in
            // the skill lab. Unknown or null paths give WardensCross.
            if (scenePath == SandboxScenePath || scenePath == GallerySandboxScenePath
                || scenePath == SkillLabScenePath) return ArenaId.Sandbox;
            if (scenePath == CrownfallIslesScenePath || scenePath == GalleryCrownfallIslesScenePath)
                return ArenaId.CrownfallIsles;
            if (scenePath == RuinedTownScenePath || scenePath == GalleryRuinedTownScenePath)
                return ArenaId.RuinedTown;
            return ArenaId.WardensCross;
        }
    }
}
