using System;
using System.Collections.Generic;
using System.Text;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The saved prep builds of a <see cref="BuildsFile"/>, named per class. A save of a name the
    /// class already has replaces that build; every save moves the build to the end, so the file
    /// lists builds oldest save first and the last one of a class is its most recent.
    /// </summary>
    public static class SavedBuildBook
    {
        /// <summary>Matches the prep name prompt's field.</summary>
        public const int MaxNameLength = 24;

        /// <summary>The name as stored: control characters dropped, trimmed, at most 24 characters.</summary>
        public static string CleanName(string raw)
        {
            var sb = new StringBuilder();
            foreach (char c in raw ?? "")
            {
                if (!char.IsControl(c)) sb.Append(c);
            }
            string name = sb.ToString().Trim();
            return name.Length > MaxNameLength ? name.Substring(0, MaxNameLength).TrimEnd() : name;
        }

        /// <summary>The class's builds, oldest save first.</summary>
        public static List<SavedBuild> ForClass(BuildsFile file, string classId)
        {
            var list = new List<SavedBuild>();
            foreach (SavedBuild b in Builds(file))
            {
                if (b != null && b.classId == classId) list.Add(b);
            }
            return list;
        }

        public static SavedBuild Find(BuildsFile file, string classId, string name)
        {
            foreach (SavedBuild b in Builds(file))
            {
                if (b != null && b.classId == classId && b.name == name) return b;
            }
            return null;
        }

        /// <summary>The class's most recently saved build, or null.</summary>
        public static SavedBuild LastSaved(BuildsFile file, string classId)
        {
            List<SavedBuild> list = ForClass(file, classId);
            return list.Count > 0 ? list[list.Count - 1] : null;
        }

        /// <summary>Stores the build under its cleaned name; false when the name is empty.</summary>
        public static bool TrySave(BuildsFile file, SavedBuild build)
        {
            if (file == null || build == null) return false;
            build.name = CleanName(build.name);
            if (build.name.Length == 0) return false;
            var list = new List<SavedBuild>(Builds(file));
            list.RemoveAll(b => b != null && b.classId == build.classId && b.name == build.name);
            list.Add(build);
            file.builds = list.ToArray();
            return true;
        }

        public static bool Delete(BuildsFile file, string classId, string name)
        {
            if (file == null) return false;
            var list = new List<SavedBuild>(Builds(file));
            if (list.RemoveAll(b => b != null && b.classId == classId && b.name == name) == 0) return false;
            file.builds = list.ToArray();
            return true;
        }

        /// <summary>"Build 1", "Build 2", ...: the first such name the class does not use yet.</summary>
        public static string DefaultName(BuildsFile file, string classId, string baseName)
        {
            string stem = CleanName(baseName);
            for (int n = 1; ; n++)
            {
                string suffix = " " + n;
                // The number always fits: a long base name gives way to it.
                string name = (stem.Length + suffix.Length > MaxNameLength
                    ? stem.Substring(0, MaxNameLength - suffix.Length).TrimEnd() : stem) + suffix;
                if (Find(file, classId, name) == null) return name;
            }
        }

        private static SavedBuild[] Builds(BuildsFile file) => file?.builds ?? Array.Empty<SavedBuild>();
    }
}
