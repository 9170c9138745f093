using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Play-mode character look switching: pressing the look key (default C; rebindable via
    /// design/keymap.json) cycles the local character's visual skin between
    /// <see cref="StarMageDirectionalSpriteAnimator"/> and, when assigned,
    /// <see cref="RoDirectionalSpriteAnimator"/>, with an on-screen name popup.
    /// <para>
    /// <b>Classification:</b> Presentation.Runtime, Unity-API component. Reads ONLY the
    /// <see cref="KeymapConfig"/> (via <see cref="DesignDataLoader"/>) — no new data file, no
    /// gameplay rule, no simulation/networking change.
    /// </para>
    /// <para>
    /// Only the selected look's animator stays enabled; the others are disabled. Without an
    /// assigned <see cref="roAnimator"/> the Star Mage is the only look.
    /// </para>
    /// </summary>
    public sealed class CharacterLookController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script. The player GameObject's own Transform, for the look-name popup's spawn position.")]
        public Transform playerTransform;

        [Tooltip("Assigned by the editor scene-builder script. Used so the look-name popup billboards like every other floating text.")]
        public CameraRigController cameraRig;

        [Tooltip("Assigned by the editor scene-builder script. Always present (the default look, ticket 19).")]
        public StarMageDirectionalSpriteAnimator starMageAnimator;

        [Tooltip("Assigned by the editor scene-builder script ONLY in the local-only RO build; left null everywhere else (see class doc comment).")]
        public RoDirectionalSpriteAnimator roAnimator;

        [Tooltip("Rig debug scene only (SceneBuilder useWarlockRigDebug): also turned toward click targets.")]
        public WarlockRigDebugController warlockRig;

        [Tooltip("Height above the ground (world units = Cells) the look-name popup spawns at — above SkillFeedbackController's own popup height so the two never overlap if a look switch happens right after a rejected skill.")]
        public float labelSpawnHeight = 2.4f;

        private static readonly Color LabelColor = new Color(0.85f, 0.95f, 1f);

        private KeyCode _key = KeyCode.C;

        private string[] _lookNames;
        private Behaviour[] _lookAnimators;
        private int _currentIndex;
        private bool _ready;

        /// <summary>
        /// Builds the look list in Start; the Star Mage is always index 0 and the RO look is
        /// appended only when roAnimator is assigned.
        /// </summary>
        private void Start()
        {
            var names = new List<string> { "Star Mage" };
            var animators = new List<Behaviour> { starMageAnimator };

            if (roAnimator != null)
            {
                names.Add("RO High Wizard");
                animators.Add(roAnimator);
            }

            _lookNames = names.ToArray();
            _lookAnimators = animators.ToArray();

            // Applies the default look before the keymap loads so only one animator is enabled
            // from the first frame.
            ApplyLook(0, announce: false);
            StartCoroutine(LoadAndInit());
        }

        private IEnumerator LoadAndInit()
        {
            string json = null, loadError = null;
            // On a load error the key stays unbound and _ready stays false, so the look key never
            // cycles.
            yield return DesignDataService.LoadText("design/keymap.json", t => json = t, e => loadError = e);
            if (loadError != null)
            {
                Debug.LogError(loadError);
                yield break;
            }

            KeymapConfig keymap;
            try
            {
                keymap = DesignDataLoader.LoadKeymapConfig(json, "keymap.json");
            }
            catch (DesignDataException ex)
            {
                Debug.LogError("CharacterLookController: design data failed to load: " + ex.Message);
                yield break;
            }

            // Case-insensitive KeyCode name match; on failure _key may be left as the parsed
            // default, but _ready stays false so it is unused.
            if (!Enum.TryParse(keymap.CharacterLookKey, true, out _key))
            {
                Debug.LogError($"CharacterLookController: design/keymap.json's bindings.characterLook.value \"{keymap.CharacterLookKey}\" isn't a valid UnityEngine.KeyCode name — edit the keymap to a name like \"C\".");
                yield break;
            }

            _ready = true;
        }

        private void Update()
        {
            // Ignores input until the keymap has loaded and parsed successfully.
            if (!_ready)
            {
                return;
            }

            if (Input.GetKeyDown(_key))
            {
                CycleLook();
            }
        }

        public void CycleLook()
        {
            if (_lookAnimators == null || _lookAnimators.Length == 0)
            {
                return;
            }

            // With a single look there is nothing to cycle to, so only the popup is shown.
            if (_lookAnimators.Length == 1)
            {
                ShowLabel("Only one look");
                return;
            }

            ApplyLook(NextLookIndex(_currentIndex, _lookAnimators.Length), announce: true);
        }

        /// <summary>
        /// The VFX Gallery's path for setting a specific look without the normal key-press
        /// cycle: applies <paramref name="lookName"/>'s animator set immediately (no announce
        /// popup). Does nothing before <c>Start</c>; logs a warning for a look this build
        /// doesn't have.
        /// </summary>
        public void SelectLookByName(string lookName)
        {
            // Null until Start runs; calls before then are ignored.
            if (_lookNames == null)
            {
                return;
            }

            for (int i = 0; i < _lookNames.Length; i++)
            {
                if (_lookNames[i] == lookName)
                {
                    ApplyLook(i, announce: false);
                    return;
                }
            }

            Debug.LogWarning($"CharacterLookController: look '{lookName}' isn't available in this build.");
        }

        private void ApplyLook(int index, bool announce)
        {
            for (int i = 0; i < _lookAnimators.Length; i++)
            {
                // Null animator entries are skipped; a missing Star Mage leaves no look visibly
                // enabled.
                if (_lookAnimators[i] != null)
                {
                    _lookAnimators[i].enabled = i == index;
                }
            }

            _currentIndex = index;

            if (announce)
            {
                ShowLabel(_lookNames[index]);
            }
        }

        /// <summary>
        /// Instantly turns every assigned look animator, and the rig debug controller if any,
        /// toward <paramref name="targetCell"/>.
        /// </summary>
        public void FaceTowardCellInstantly(Cell targetCell)
        {
            // Faces every assigned animator, including disabled ones, so switching looks keeps the
            // same heading.
            starMageAnimator?.FaceTowardCell(targetCell);

            roAnimator?.FaceTowardCell(targetCell);

            if (warlockRig != null)
            {
                warlockRig.FaceTowardCell(targetCell);
            }
        }

        private void ShowLabel(string lookName)
        {
            // No player transform means no popup; the look switch itself still happens.
            if (playerTransform == null)
            {
                return;
            }

            Vector3 worldPosition = playerTransform.position + Vector3.up * labelSpawnHeight;
            FloatingDamageNumber.SpawnText(lookName, LabelColor, worldPosition, cameraRig);
        }

        /// <summary>
        /// <c>index = (index + 1) % count</c>, guarding <paramref name="count"/> <c>&lt;= 0</c>
        /// — pure, directly unit-testable.
        /// </summary>
        public static int NextLookIndex(int currentIndex, int count)
        {
            // From index 1 with count 2 this returns 0, wrapping back to the Star Mage.
            return count <= 0 ? 0 : (currentIndex + 1) % count;
        }
    }
}
