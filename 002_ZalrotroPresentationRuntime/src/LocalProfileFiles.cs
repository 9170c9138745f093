using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    // The documents of the local profile, each written with JsonUtility into the profile
    // folder (LocalProfileStore). Field names are the file format: rename none of them.

    /// <summary>settings.json: this install's own settings.</summary>
    [Serializable]
    public sealed class SettingsFile
    {
        public int version = 1;
        public string nickname = "";
        public string testCode = "";
        /// <summary>Empty means "no saved address": the launch flag, release.json or the default decides.</summary>
        public string serverAddress = "";
        /// <summary>The per-install client key, 16 bytes as hex (ClientKeys).</summary>
        public string clientKey = "";
        public string lastPlayedClassId = "";
        /// <summary>The body picked per class; while an account is bound, that account's picks.</summary>
        public List<ClassSexPick> classSex = new List<ClassSexPick>();
        public bool fullscreen = true;
        /// <summary>Zero or less means "the live screen size".</summary>
        public int width;
        public int height;
        public float zoomSensitivity = 1f;
        public float volumeMaster = 1f;
        public float volumeSfx = 1f;
        public float volumeUi = 1f;
        public bool muteInBackground;
        public bool teamColourRims = true;
        public bool reducedMotion;

        /// <summary>Remembers the body picked for a class, replacing an earlier pick.</summary>
        public void RememberSex(string classId, CharacterSex sex)
        {
            classId = classId ?? "";
            if (classSex == null) classSex = new List<ClassSexPick>();
            foreach (ClassSexPick pick in classSex)
            {
                if (pick != null && pick.classId == classId)
                {
                    pick.sex = sex;
                    return;
                }
            }
            classSex.Add(new ClassSexPick { classId = classId, sex = sex });
        }

        /// <summary>
        /// The remembered body for a class when it differs from <paramref name="current"/>;
        /// null when nothing is remembered or the remembered body is the current one.
        /// </summary>
        public CharacterSex? WantedSex(string classId, CharacterSex current)
        {
            if (classSex == null) return null;
            foreach (ClassSexPick pick in classSex)
            {
                if (pick != null && pick.classId == (classId ?? ""))
                {
                    return pick.sex != current ? pick.sex : (CharacterSex?)null;
                }
            }
            return null;
        }
    }

    /// <summary>One remembered body pick.</summary>
    [Serializable]
    public sealed class ClassSexPick
    {
        public string classId = "";
        public CharacterSex sex;
    }

    /// <summary>keybindings.json: the key overrides, per class; defaults are never stored.</summary>
    [Serializable]
    public sealed class KeybindingsFile
    {
        public int version = 1;
        public ClassKeyOverrides[] classes = new ClassKeyOverrides[0];
    }

    [Serializable]
    public sealed class ClassKeyOverrides
    {
        public string classId = "";
        public KeyOverride[] overrides = new KeyOverride[0];
    }

    /// <summary>One action bound to a KeyCode name, e.g. { "cover", "J" }.</summary>
    [Serializable]
    public sealed class KeyOverride
    {
        public string actionId = "";
        public string key = "";
    }

    /// <summary>builds.json: the prep builds the player saved, oldest save first.</summary>
    [Serializable]
    public sealed class BuildsFile
    {
        public int version = 1;
        public SavedBuild[] builds = new SavedBuild[0];
    }

    /// <summary>One saved prep build: stats, held item and potions, named per class.</summary>
    [Serializable]
    public sealed class SavedBuild
    {
        public string classId = "";
        public string name = "";
        public int str;
        public int agi;
        public int vit;
        public int intStat;
        public int dex;
        public string heldItemId = "";
        public int hpPotions;
        public int spPotions;
    }
}
