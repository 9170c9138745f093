/*
 * Holds visual-effect data as two string-keyed maps, one for skills and one for shared visuals,
 * each mapping to a VfxSheetEntry. An entry is a flat record of strings and string lists, set once
 * in its constructor and read-only afterwards. Neither constructor validates its arguments, so
 * null maps, null lists and null strings are all stored as given.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class VfxSheet
    {
        /// <summary>
        /// Both maps use the same entry type, so each lookup must go to the right map; the two maps
        /// are independent of each other.
        /// </summary>
        public readonly IReadOnlyDictionary<string, VfxSheetEntry> Skills;
        public readonly IReadOnlyDictionary<string, VfxSheetEntry> SharedVisuals;

        public VfxSheet(
            IReadOnlyDictionary<string, VfxSheetEntry> skills,
            IReadOnlyDictionary<string, VfxSheetEntry> sharedVisuals)
        {
            Skills = skills;
            SharedVisuals = sharedVisuals;
        }
    }

    public sealed class VfxSheetEntry
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly string RoName;
        /// <summary>
        /// Lists are held by reference as IReadOnlyList, and the entry itself offers no way to
        /// change them.
        /// </summary>
        public readonly IReadOnlyList<string> Classes;
        public readonly IReadOnlyList<string> Templates;
        public readonly string RoExtractionFolder;
        public readonly IReadOnlyList<string> RoEffectIds;
        public readonly string ArtStatus;
        public readonly string Telegraph;
        public readonly string CastVisual;
        public readonly string HitVisual;
        public readonly string StatusVisual;
        public readonly IReadOnlyList<string> BuffVisibilityLevels;
        public readonly string ViewerScope;
        public readonly string CastElement;
        public readonly string CastKind;

        /// <summary>
        /// Every parameter except castElement and castKind is required and positional. Those two
        /// default to null, so entries built without them report null for CastElement and CastKind.
        /// </summary>
        public VfxSheetEntry(
            string id,
            string displayName,
            string roName,
            IReadOnlyList<string> classes,
            IReadOnlyList<string> templates,
            string roExtractionFolder,
            IReadOnlyList<string> roEffectIds,
            string artStatus,
            string telegraph,
            string castVisual,
            string hitVisual,
            string statusVisual,
            IReadOnlyList<string> buffVisibilityLevels,
            string viewerScope,
            string castElement = null,
            string castKind = null)
        {
            Id = id;
            DisplayName = displayName;
            RoName = roName;
            Classes = classes;
            Templates = templates;
            RoExtractionFolder = roExtractionFolder;
            RoEffectIds = roEffectIds;
            ArtStatus = artStatus;
            Telegraph = telegraph;
            CastVisual = castVisual;
            HitVisual = hitVisual;
            StatusVisual = statusVisual;
            BuffVisibilityLevels = buffVisibilityLevels;
            ViewerScope = viewerScope;
            CastElement = castElement;
            CastKind = castKind;
        }
    }
}
