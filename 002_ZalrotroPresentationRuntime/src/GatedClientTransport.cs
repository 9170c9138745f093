using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Transport;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Admission wrapper for a single gameplay attempt (dev-launch.md §2, spec §6).
    /// Buffers inner data while closed; Open() replays FIFO then passes through. The gate itself
    /// never raises Connected or ConnectFailed. A disposed gate ignores later inner callbacks
    /// (bounded/idempotent lifecycle).</summary>
    public sealed class GatedClientTransport : IClientTransport, IDisposable
    {
        private readonly IClientTransport _inner;
        private bool _open;
        private bool _disposed;
        private readonly Queue<byte[]> _held = new Queue<byte[]>();

        public GatedClientTransport(IClientTransport inner)
        {
            // Subscriptions are made once here and removed only in Dispose. Connected and
            // ConnectFailed from the inner transport are never forwarded.
            _inner = inner;
            _inner.DataReceived += OnInnerData;
            _inner.Disconnected += OnInnerDisconnected;
        }

        public int HeldCount => _held.Count;
        public bool IsOpen => _open;

        public event Action Connected;
        public event Action<string> ConnectFailed;
        public event Action<byte[]> DataReceived;
        public event Action<string> Disconnected;

        /// <summary>Admission success: replay buffered payloads in order, then pass-through.
        /// Idempotent; does nothing once disposed.</summary>
        public void Open()
        {
            if (_open || _disposed) return;
            // The flag is set before the replay loop, so data raised by a handler during replay
            // goes straight through instead of being queued behind it.
            _open = true;
            while (_held.Count > 0)
                DataReceived?.Invoke(_held.Dequeue());
        }

        private void OnInnerData(byte[] data)
        {
            // Guards against callbacks arriving after Dispose from an event invocation already in
            // progress.
            if (_disposed) return;
            if (_open) DataReceived?.Invoke(data);
            else _held.Enqueue(data); // held reference, never copied
        }

        private void OnInnerDisconnected(string reason)
        {
            // Disconnects pass through even while closed, so a rejected admission still reaches
            // subscribers.
            if (!_disposed) Disconnected?.Invoke(reason);
        }

        public void Connect(byte[] handshakePayload)
        {
            // handshakePayload deliberately unused (no reconnect support in 3a;
            // the caller retains the hello for its own replay).
        }

        public void PollEvents() => _inner.PollEvents();

        /// <summary>
        /// Sending is not gated, so outgoing traffic flows before admission.
        /// </summary>
        public void Send(byte[] data, DeliveryLane lane) => _inner.Send(data, lane);

        public void Disconnect()
        {
            // The inner transport is always disconnected, even after Dispose.
            _inner.Disconnect();
        }

        /// <summary>Stops relaying inner callbacks to this gate and clears per-connection buffers.
        /// Does not Disconnect the inner transport; a later inner Disconnected (e.g. an admission
        /// failure path that reuses the same inner) finds no subscribers and cannot reach
        /// gameplay/session code. Idempotent; safe with no further inner activity.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _inner.DataReceived -= OnInnerData;
            _inner.Disconnected -= OnInnerDisconnected;
            // Held payloads are dropped and never replayed, and Open after Dispose does nothing.
            _held.Clear();
        }
    }
}
