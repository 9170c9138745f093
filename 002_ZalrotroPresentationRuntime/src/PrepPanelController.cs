using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Prep-time Build/Loadout control surface: a class cycler, five stat
    /// steppers under a fixed point budget, HP/SP potion steppers, and
    /// Submit Build / Submit Loadout buttons that send the matching commands
    /// for the local entity.
    /// </summary>
    /// <remarks>
    /// When <see cref="startCollapsedForGallery"/> is set, every control sits
    /// under a "PrepPanelBody" group that starts inactive behind a
    /// Show/Hide toggle, so gallery captures show the panel's title without
    /// its expanded body.
    /// </remarks>
    public sealed class PrepPanelController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.")]
        public Transform uiRoot;

        /// <summary>
        /// False (the default) keeps every control directly under the panel
        /// root in normal live play; true routes every control (class cycler,
        /// stat +/-, budget readout, submit-build/loadout buttons) under a
        /// "PrepPanelBody" layout group that starts INACTIVE, with a
        /// "Show"/"Hide" toggle button to expand it.
        /// </summary>
        public bool startCollapsedForGallery;

        private GameObject _body;
        private Text _collapseButtonText;

        /// <summary>
        /// Exposed for Editor tests (PrepPanelControllerTests) to verify the
        /// toggle targets the right GameObject without live interaction.
        /// </summary>
        public GameObject PanelRoot { get; private set; }

        public const int TotalBudget = 40;
        public const int StatMin = 1;
        public const int StatMax = 20;
        private const int MaxLoadoutStepperValue = 999;
        private static readonly string[] StatLabels = { "STR", "AGI", "VIT", "INT", "DEX" };

        /// <summary>
        /// Classes the class cycler steps through, in order.
        /// </summary>
        private static readonly string[] ClassCycleOrder =
            { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };

        /// <summary>
        /// Every stat starts at the minimum of 1, which spends zero points of the 40-point budget.
        /// </summary>
        private readonly int[] _stats = { 1, 1, 1, 1, 1 };
        private Text[] _statTexts;
        private Text _budgetText;
        private int _hpPotions;
        private int _spPotions;
        private Text _hpText;
        private Text _spText;
        private int _classIndex;
        private Button _classButton;
        private Text _classButtonText;
        private bool _modeKnown;

        private void Awake()
        {
            BuildHierarchy();
        }

        private void Update()
        {
            // Once the mode is known this runs once and is never re-checked.
            if (_modeKnown || simulationRunner == null)
            {
                return;
            }

            // Build/Loadout submission needs no dev mode — the +/-/Submit UI
            // is always visible. Only the class cycler stays runner-local (a
            // command the server would reject), so hide that one button for
            // networked runners once they're known.
            if (!simulationRunner.IsReady)
            {
                return;
            }

            if (simulationRunner.IsNetworked)
            {
                _classButton.gameObject.SetActive(false);
            }

            _modeKnown = true;
        }

        private void BuildHierarchy()
        {
            var panel = DebugUiKit.CreatePanel(
                "PrepPanel", uiRoot, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(12, 0), 260);
            PanelRoot = panel;
            // DebugPanelGate's handling of the panel is defined elsewhere; the panel root is
            // handed to it right after creation.
            DebugPanelGate.Attach(panel);

            DebugUiKit.CreateLabel(panel.transform, "Prep (placeholder)", 16, FontStyle.Bold);

            // In gallery mode everything below except this title moves
            // beneath an inactive "PrepPanelBody" group behind a Show/Hide
            // toggle; otherwise the controls are parented directly under the
            // panel.
            var box = panel.transform;
            if (startCollapsedForGallery)
            {
                // The toggle is created before the body so it sits above it in the vertical
                // layout.
                DebugUiKit.CreateWideButton(panel.transform, "Show", out _collapseButtonText).onClick.AddListener(ToggleCollapsed);

                _body = new GameObject(
                    "PrepPanelBody",
                    typeof(RectTransform),
                    typeof(VerticalLayoutGroup),
                    typeof(LayoutElement));
                _body.transform.SetParent(panel.transform, false);
                var bodyLayout = _body.GetComponent<VerticalLayoutGroup>();
                bodyLayout.spacing = 4;
                bodyLayout.childAlignment = TextAnchor.UpperLeft;
                bodyLayout.childControlWidth = true;
                bodyLayout.childForceExpandWidth = true;
                bodyLayout.childControlHeight = true;
                bodyLayout.childForceExpandHeight = false;
                box = _body.transform;
                // Starts inactive; ToggleCollapsed is only wired when this branch ran, so _body is
                // never null there.
                _body.SetActive(false);
            }

            _classButton = DebugUiKit.CreateWideButton(box, ClassButtonLabel(), out _classButtonText);
            _classButton.onClick.AddListener(CycleClass);

            _statTexts = new Text[StatLabels.Length];
            for (var i = 0; i < StatLabels.Length; i++)
            {
                // Copy the loop index so each button's lambda captures its own stat, not the final
                // value of i.
                var index = i;
                var row = DebugUiKit.CreateRow(box, 24);
                _statTexts[i] = DebugUiKit.CreateLabel(row.transform, FormatStat(index));
                _statTexts[i].gameObject.AddComponent<LayoutElement>().preferredWidth = 160;
                DebugUiKit.CreateSmallButton(row.transform, "-").onClick.AddListener(() => AdjustStat(index, -1));
                DebugUiKit.CreateSmallButton(row.transform, "+").onClick.AddListener(() => AdjustStat(index, 1));
            }

            _budgetText = DebugUiKit.CreateLabel(box, "", 12);
            var buildButton = DebugUiKit.CreateWideButton(box, "Submit Build", out _);
            buildButton.onClick.AddListener(SubmitBuild);

            var hpRow = DebugUiKit.CreateRow(box, 24);
            _hpText = DebugUiKit.CreateLabel(hpRow.transform, "");
            _hpText.gameObject.AddComponent<LayoutElement>().preferredWidth = 160;
            // ref to the field inside the lambda works because the lambda captures this, so the
            // field itself is updated.
            DebugUiKit.CreateSmallButton(hpRow.transform, "-").onClick.AddListener(() => AdjustLoadout(ref _hpPotions, -1));
            DebugUiKit.CreateSmallButton(hpRow.transform, "+").onClick.AddListener(() => AdjustLoadout(ref _hpPotions, 1));

            var spRow = DebugUiKit.CreateRow(box, 24);
            _spText = DebugUiKit.CreateLabel(spRow.transform, "");
            _spText.gameObject.AddComponent<LayoutElement>().preferredWidth = 160;
            DebugUiKit.CreateSmallButton(spRow.transform, "-").onClick.AddListener(() => AdjustLoadout(ref _spPotions, -1));
            DebugUiKit.CreateSmallButton(spRow.transform, "+").onClick.AddListener(() => AdjustLoadout(ref _spPotions, 1));

            var loadoutButton = DebugUiKit.CreateWideButton(box, "Submit Loadout", out _);
            loadoutButton.onClick.AddListener(SubmitLoadout);

            RefreshLabels();
        }

        private void ToggleCollapsed()
        {
            var expanded = !_body.activeSelf;
            _body.SetActive(expanded);
            _collapseButtonText.text = expanded ? "Hide" : "Show";
        }

        /// <summary>
        /// Direct entry point a scripted test can drive without simulated
        /// input events — advances the panel's class picker by exactly one
        /// step, same as a tap on the class button.
        /// </summary>
        public void DebugCycleClass()
        {
            CycleClass();
        }

        /// <summary>
        /// Reflects the panel's own pick only; on networked runners it stays at Warlock because
        /// cycling is blocked.
        /// </summary>
        public string CurrentClassId => ClassCycleOrder[_classIndex];

        private string ClassButtonLabel()
        {
            return $"Class: {ClassCycleOrder[_classIndex]} (tap to switch)";
        }

        private void CycleClass()
        {
            // Networked runners hide this button entirely; this guard also
            // keeps debug shortcut input from submitting the runner-local
            // command the server would reject.
            if (simulationRunner == null || simulationRunner.IsNetworked)
            {
                return;
            }

            // The panel tracks its own chosen class and submits the same
            // class to the sim immediately.
            _classIndex = (_classIndex + 1) % ClassCycleOrder.Length;
            _classButtonText.text = ClassButtonLabel();
            simulationRunner.SubmitCommand(new SetClassCommand(
                simulationRunner.LocalEntityId,
                ClassCycleOrder[_classIndex]));
        }

        private void AdjustStat(int index, int delta)
        {
            if (!PrepPanelMath.TryAdjustStat(_stats, index, delta, StatMin, StatMax, TotalBudget, out var next))
            {
                return;
            }

            _stats[index] = next;
            RefreshLabels();
        }

        private void AdjustLoadout(ref int count, int delta)
        {
            // Potions have no shared budget, only a 0 to 999 range per type.
            count = Mathf.Clamp(count + delta, 0, MaxLoadoutStepperValue);
            RefreshLabels();
        }

        private void SubmitBuild()
        {
            if (simulationRunner == null)
            {
                return;
            }

            // Stat order STR, AGI, VIT, INT, DEX must match PlayerBuild's constructor parameter
            // order.
            var build = new PlayerBuild(_stats[0], _stats[1], _stats[2], _stats[3], _stats[4]);
            simulationRunner.SubmitCommand(new SubmitBuildCommand(simulationRunner.LocalEntityId, build));
        }

        private void SubmitLoadout()
        {
            if (simulationRunner == null)
            {
                return;
            }

            // Counts are sent as-is; the sim decides whether a loadout is accepted.
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(
                simulationRunner.LocalEntityId, _hpPotions, _spPotions));
        }

        private void RefreshLabels()
        {
            for (var i = 0; i < StatLabels.Length; i++)
            {
                _statTexts[i].text = FormatStat(i);
            }

            var spent = PrepPanelMath.PointsSpent(_stats);
            _budgetText.text = $"Points: {spent}/{TotalBudget}";
            _hpText.text = $"HP potions: {_hpPotions}";
            _spText.text = $"SP potions: {_spPotions}";
        }

        /// <summary>
        /// Displays a stat as "LABEL: value" (e.g. "STR: 1").
        /// </summary>
        private string FormatStat(int index)
        {
            return $"{StatLabels[index]}: {_stats[index]}";
        }
    }

    /// <summary>
    /// Edit-mode-testable stat arithmetic for the prep panel: a per-stat
    /// bound clamp plus a cap at the 40-point budget. Points per stat are
    /// (value - 1), so a clamped-and-under-budget adjustment always submits
    /// a build within budget.
    /// </summary>
    public static class PrepPanelMath
    {
        /// <summary>
        /// Total points spent: each stat costs (value - 1), so the default
        /// five-stat-min-1 build spends zero.
        /// </summary>
        public static int PointsSpent(int[] stats)
        {
            var spent = 0;
            foreach (var value in stats)
            {
                // A stat of 1 costs nothing, so five stats at 20 would cost 95, well over the 40
                // budget.
                spent += value - 1;
            }

            return spent;
        }

        /// <summary>
        /// Applies a +/- adjustment to one stat, returning false (leaving
        /// <paramref name="newValue"/> equal to the current value) when the
        /// adjustment is a no-op at a per-stat bound or would push the
        /// whole build's spent points past <paramref name="totalBudget"/>.
        /// </summary>
        public static bool TryAdjustStat(
            int[] stats, int index, int delta, int min, int max, int totalBudget, out int newValue)
        {
            var current = stats[index];
            var candidate = Mathf.Clamp(current + delta, min, max);
            // Clamping at a bound makes the candidate equal the current value, which counts as a
            // no-op rejection, not a success.
            if (candidate == current)
            {
                newValue = current;
                return false;
            }

            var spentWithCandidate = 0;
            for (var i = 0; i < stats.Length; i++)
            {
                // Recomputes the total with the candidate in place: with STR 20 (19 spent), AGI 20
                // (19), VIT 3 (2), raising VIT to 4 makes 41 and is refused.
                spentWithCandidate += (i == index ? candidate : stats[i]) - 1;
            }

            if (spentWithCandidate > totalBudget)
            {
                newValue = current;
                return false;
            }

            newValue = candidate;
            return true;
        }
    }
}
