using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Owns the Closed Test's three UI Toolkit layers: three UIDocuments, each bound
    /// to ONE shared PanelSettings. A single PanelSettings means a single ScaleMode
    /// and one pixels-per-unit target — exactly what A.0.1 requires, so the whole
    /// interface shrinks/grows together instead of each layer picking its own
    /// reference resolution.
    ///
    /// The documents are plain siblings drawn in a fixed order (SortingOrder), not
    /// nested, so the overlays, confirmations and tooltips always draw above the Hud layer.
    ///
    /// This component only owns the documents; the top bar, skill bar, panels and
    /// toasts live on their own UI controllers added by Tools/Build Closed Test Scene.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ClosedTestUiRoot : MonoBehaviour
    {
        /// <summary>All three layers sort ABOVE the 3D camera, whatever the world draws.</summary>
        public const int HudSortingOrder = 0;

        public const int OverlaySortingOrder = 10;

        public const int MenuSortingOrder = 20;

        [Tooltip("Assigned by the editor scene-builder script. One PanelSettings shared by the three documents.")]
        public PanelSettings panelSettings;

        [Tooltip("Assigned by the editor scene-builder script. Assets/Presentation/UI/Theme.uss.")]
        public StyleSheet themeSheet;

        [Tooltip("Assigned by the editor scene-builder script. Assets/Presentation/UI/Localization/en.json.")]
        public TextAsset localizationJson;

        [Tooltip("Assigned by the editor scene-builder script. The UI sounds in " +
                 "Assets/Audio/UI (A3), registered by name with UiSound.")]
        public AudioClip[] uiSoundClips;

        public static ClosedTestUiRoot Instance { get; private set; }

        public UIDocument HudDocument { get; private set; }

        public UIDocument OverlayDocument { get; private set; }

        public UIDocument MenuDocument { get; private set; }

        public VisualElement HudRoot => HudDocument != null ? HudDocument.rootVisualElement : null;

        public VisualElement OverlayRoot => OverlayDocument != null ? OverlayDocument.rootVisualElement : null;

        public VisualElement MenuRoot => MenuDocument != null ? MenuDocument.rootVisualElement : null;

        private Vector2Int _fitSize;

        private readonly System.Collections.Generic.List<VisualElement> _registeredRoots =
            new System.Collections.Generic.List<VisualElement>();

        /// <summary>
        /// The PanelSettings match for a screen size: 1 matches the height, 0 the width.
        /// Screens at 16:9 or wider match the height; everything narrower (every portrait
        /// phone included) matches the width, so 1080x2400 keeps its width-bound size.
        /// </summary>
        public static float MatchFor(int width, int height)
        {
            // 16:9 or wider: match the height.
            if (height > 0 && width * 9 >= height * 16) return 1f;
            return 0f;
        }

        private void ApplyFit()
        {
            if (panelSettings == null) return;
            // Screen.width/height are in DEVICE PIXELS, the same units as Screen.safeArea.
            // The match is re-applied only when the size changes.
            if (_fitSize.x == Screen.width && _fitSize.y == Screen.height) return;
            _fitSize = new Vector2Int(Screen.width, Screen.height);
            panelSettings.match = MatchFor(Screen.width, Screen.height);
        }

        private void Update()
        {
            ApplyFit();
        }

        private void Awake()
        {
            Instance = this;
            // One theme sheet, one scale reference, applied to every document as it is
            // created.
            //
            // The PanelSettings is ours, never the shared asset: a per-root copy lets
            // this script assert the fit every time the size actually changes without
            // touching the asset.
            if (panelSettings != null)
            {
                // Every write to match after this goes to the copy, so the project asset never
                // changes during play; OnDestroy destroys the copy.
                panelSettings = _panelCopy = Instantiate(panelSettings);
            }
            ApplyFit();
            if (localizationJson != null)
            {
                Loc.LoadFromJson(localizationJson.text);
            }
            // Registered BEFORE any document exists, so no AudioSource can bind
            // the clips on a frame where the table is still empty.
            UiSound.RegisterClips(uiSoundClips);
            HudDocument = CreateLayer("HudLayer", HudSortingOrder);
            OverlayDocument = CreateLayer("OverlayLayer", OverlaySortingOrder);
            MenuDocument = CreateLayer("MenuLayer", MenuSortingOrder);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_panelCopy != null)
            {
                // DestroyImmediate is used outside play mode because Destroy is not allowed there.
                if (Application.isPlaying) Destroy(_panelCopy);
                else DestroyImmediate(_panelCopy);
            }
            // Every root registered with UiToolkitFocus in CreateLayer is unregistered here, so no
            // stale roots stay behind after this component is gone.
            foreach (var root in _registeredRoots)
            {
                UiToolkitFocus.Unregister(root);
            }
            _registeredRoots.Clear();
        }

        private PanelSettings _panelCopy;

        private UIDocument CreateLayer(string name, int sortingOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var document = go.AddComponent<UIDocument>();
            // All three layers get the same copied PanelSettings, so a match change rescales every
            // layer at once.
            document.panelSettings = panelSettings;
            document.sortingOrder = sortingOrder;
            var root = document.rootVisualElement;
            root.name = name;
            root.AddToClassList("ct-layer");
            // The layer is a full-screen dead zone: no empty area of the document may eat
            // the click meant for the world behind it. Every interactive element is a
            // descendant and stays pickable itself, so no live hit target changes.
            root.pickingMode = PickingMode.Ignore;
            if (themeSheet != null) root.styleSheets.Add(themeSheet);
            UiToolkitFocus.Register(root);
            _registeredRoots.Add(root);
            PressFeedback.Attach(root);
            // OUTSIDE PressFeedback's gate on purpose: the sound must play for a
            // PRESSED control even while it is disabled.
            root.RegisterCallback<PointerDownEvent>(UiSoundClassifier.OnPointerDown, TrickleDown.TrickleDown);
            return document;
        }
    }
}
