/*
 * Editor-assigned values that CreateWarlockCharacterHost copies field by field onto a new
 * WarlockCharacterRigController; passing a null set leaves that controller's own defaults
 * untouched.
 */
using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The editor-assigned prefab/skin vocabulary handed to
    /// <see cref="CharacterVisualRigFactory.CreateWarlockCharacterHost"/>.
    /// </summary>
    [Serializable]
    public sealed class WarlockRigPrefabSet
    {
        public GameObject[] UnarmedPrefabs;
        public GameObject[] OneHandShieldPrefabs;
        public GameObject[] TwoHandPrefabs;
        /// <summary>
        /// Assigned directly to the controller's walkClipLengthSeconds with no range check here.
        /// </summary>
        public float WalkClipLengthSeconds;
        public KeyposeClassSkin[] ClassSkins;
        public string LegacyRigResource;
    }
}
