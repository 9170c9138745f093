/*
 * Builds a text panel under uiRoot once in Awake and rewrites its text every frame from
 * simulationRunner.Network. The panel stays hidden while the runner is missing or not networked.
 * Status, ping, the last applied tick and the buffer's render tick and size are formatted into one
 * reused builder.
 */
using System.Text;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Development aid for networking: a small on-screen readout of the connection status, ping,
    /// server tick, render tick and interpolation buffer.
    /// </summary>
    public sealed class NetworkReadoutController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.")]
        public Transform uiRoot;

        private GameObject _panel;
        private Text _text;
        private readonly StringBuilder _builder = new(160);

        /// <summary>
        /// Building in Awake matters because Update dereferences _panel from the first frame.
        /// </summary>
        private void Awake()
        {
            BuildHierarchy();
        }

        private void BuildHierarchy()
        {
            _panel = DebugUiKit.CreatePanel(
                "NetworkReadout",
                uiRoot,
                new Vector2(0, 0),
                new Vector2(0, 0),
                new Vector2(12f, 12f),
                260f);
            DebugPanelGate.Attach(_panel);

            DebugUiKit.CreateLabel(_panel.transform, "Network", 16, FontStyle.Bold);
            _text = DebugUiKit.CreateLabel(_panel.transform, "", 14, FontStyle.Normal);

            // The panel starts hidden; Update shows it only once a networked runner with a Network
            // is present.
            _panel.SetActive(false);
        }

        private void Update()
        {
            // The activeSelf checks keep SetActive from being called every frame when nothing
            // changed.
            if (simulationRunner == null || !simulationRunner.IsNetworked || simulationRunner.Network == null)
            {
                if (_panel.activeSelf)
                {
                    _panel.SetActive(false);
                }
                return;
            }

            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);
            }

            var network = simulationRunner.Network;
            // A rejection is shown ahead of the connected state, even if the connection is still
            // up.
            string status = network.WasRejected
                ? $"REJECTED ({network.RejectReason})"
                : network.IsConnected ? "connected" : "connecting...";

            // One builder with capacity 160 is reused across frames; only the final ToString
            // allocates.
            _builder.Clear();
            _builder.Append("Status: ").Append(status).Append('\n');
            _builder.Append("Ping: ").Append(network.PingMs).Append(" ms\n");
            _builder.Append("Server tick: ").Append(network.LastAppliedTick).Append('\n');
            // The render tick is fractional and shown to one decimal, so 1234.56 prints as
            // "1234.6".
            _builder.Append("Render tick: ").Append(network.Buffer.CurrentRenderTick.ToString("0.0")).Append('\n');
            // BufferSeconds is converted to whole milliseconds, so 0.1 prints as "100 ms".
            _builder.Append("Buffer: ").Append((network.Buffer.BufferSeconds * 1000.0).ToString("0"))
                .Append(" ms (").Append(network.Buffer.BufferedTickCount).Append(" ticks)");

            _text.text = _builder.ToString();
        }
    }
}
