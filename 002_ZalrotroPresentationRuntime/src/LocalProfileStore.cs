using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One folder of profile documents, each a JsonUtility file: the install's own profile
    /// folder, or an account's folder inside it. A missing or unreadable document loads as
    /// its defaults; every write replaces the file atomically.
    /// </summary>
    public sealed class LocalProfileStore
    {
        public const string SettingsFileName = "settings.json";
        public const string KeybindingsFileName = "keybindings.json";
        public const string BuildsFileName = "builds.json";
        public const string ClassSexFileName = "classsex.json";

        public string Directory { get; }

        public LocalProfileStore(string directory)
        {
            Directory = directory;
        }

        public string PathOf(string fileName) => Path.Combine(Directory, fileName);

        /// <summary>Writes a temp file beside the target, then swaps it in, so a crash never leaves half a file.</summary>
        public void WriteAtomic(string fileName, string text)
        {
            System.IO.Directory.CreateDirectory(Directory);
            string path = PathOf(fileName);
            string temp = path + ".tmp";
            File.WriteAllText(temp, text);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>Null when the file is missing, unreadable or not a document of this type.</summary>
        private T Read<T>(string fileName) where T : class
        {
            try
            {
                string path = PathOf(fileName);
                return File.Exists(path) ? JsonUtility.FromJson<T>(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Null when no settings were ever stored here.</summary>
        public SettingsFile LoadSettings()
        {
            SettingsFile s = Read<SettingsFile>(SettingsFileName);
            if (s != null && s.classSex == null) s.classSex = new List<ClassSexPick>();
            return s;
        }

        public void SaveSettings(SettingsFile settings)
        {
            WriteAtomic(SettingsFileName, JsonUtility.ToJson(settings, true));
        }

        public KeybindingsFile LoadKeybindings()
        {
            KeybindingsFile k = Read<KeybindingsFile>(KeybindingsFileName) ?? new KeybindingsFile();
            k.classes = k.classes ?? new ClassKeyOverrides[0];
            foreach (ClassKeyOverrides c in k.classes)
            {
                if (c != null) c.overrides = c.overrides ?? new KeyOverride[0];
            }
            return k;
        }

        public void SaveKeybindings(KeybindingsFile file)
        {
            WriteAtomic(KeybindingsFileName, JsonUtility.ToJson(file, true));
        }

        public BuildsFile LoadBuilds()
        {
            BuildsFile b = Read<BuildsFile>(BuildsFileName) ?? new BuildsFile();
            b.builds = b.builds ?? new SavedBuild[0];
            return b;
        }

        public void SaveBuilds(BuildsFile file)
        {
            WriteAtomic(BuildsFileName, JsonUtility.ToJson(file, true));
        }

        public List<ClassSexPick> LoadClassSex()
        {
            ClassSexFile f = Read<ClassSexFile>(ClassSexFileName);
            return f?.picks ?? new List<ClassSexPick>();
        }

        public void SaveClassSex(List<ClassSexPick> picks)
        {
            WriteAtomic(ClassSexFileName, JsonUtility.ToJson(
                new ClassSexFile { picks = picks ?? new List<ClassSexPick>() }, true));
        }

        /// <summary>classsex.json: a wrapper, since JsonUtility cannot write a bare list.</summary>
        [Serializable]
        private sealed class ClassSexFile
        {
            public int version = 1;
            public List<ClassSexPick> picks = new List<ClassSexPick>();
        }
    }
}
