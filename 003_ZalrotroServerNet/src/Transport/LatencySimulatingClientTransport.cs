using System;

namespace Zalrotro.Server.Net.Transport;

/// <summary>
/// Decorator over another client transport that delays and drops traffic on the wall clock, while
/// connect, disconnect and dispose pass straight through.
/// </summary>
public sealed class LatencySimulatingClientTransport : IClientTransport, IDisposable
{
    public event Action? Connected;
    public event Action<string>? ConnectFailed;
    public event Action<byte[]>? DataReceived;
    public event Action<string>? Disconnected;

    private readonly IClientTransport _inner;
    private readonly LinkConditions _conditions;
    private readonly Random _rng;

    // Outbound classes are kept on independent FIFO cursors (loss +
    // latency per packet; reliable order by enqueue sequence), so
    // a long reliable latency can never starve the unreliable class.
    // Inbound shares one stream, forwarded in feed order.
    private readonly SimulatedLink _outbound = new();
    private readonly SimulatedLink _outboundReliable = new();
    private readonly SimulatedLink _inbound = new();

    public LatencySimulatingClientTransport(
        IClientTransport inner,
        LinkConditions conditions,
        int? rngSeed = null)
    {
        _inner = inner;
        _conditions = conditions;
        _rng = rngSeed is { } seed ? new Random(seed) : new Random();

        // Connection events are re-raised unchanged; only data goes through the simulated links.
        _inner.Connected += () => Connected?.Invoke();
        _inner.ConnectFailed += r => ConnectFailed?.Invoke(r);
        _inner.Disconnected += r => Disconnected?.Invoke(r);
        _inner.DataReceived += OnInnerDataReceived;
    }

    // Wall clock deliberately — NOT the simulation's VirtualClock:
    // paced delivery must map to wall-time frames.
    private static long NowMs => Environment.TickCount;

    private void OnInnerDataReceived(byte[] data)
    {
        // The first payload byte is the message-type discriminator:
        // hello ack (0), hello reject (1) and server notice (3) are latency-only;
        // every other type may be lost.
        var bypassLoss = data.Length != 0 && (data[0] == 0 || data[0] == 1 || data[0] == 3);
        // An empty payload has no discriminator, so it is subject to loss like any other unknown
        // type.
        _inbound.Enqueue(data, NowMs, _conditions, _rng, bypassLoss);
    }

    public void Connect(byte[] handshakePayload) => _inner.Connect(handshakePayload);
    public void Disconnect() => _inner.Disconnect();

    public void Send(byte[] data, DeliveryLane lane)
    {
        // Reliable sends queue on their own cursor, latency-only (no
        // jitter, no loss), so they never head-of-line-block the
        // unreliable cursor, which carries the full link conditions.
        if (lane == DeliveryLane.ReliableOrdered)
        {
            // Jitter is zeroed here, so every reliable packet gets the same fixed delay and
            // enqueue order is also delivery order.
            _outboundReliable.Enqueue(
                data, NowMs, new LinkConditions(_conditions.LatencyMs, 0, 0), _rng, bypassLoss: true);
        }
        else
        {
            _outbound.Enqueue(data, NowMs, _conditions, _rng, bypassLoss: false);
        }
    }

    public void PollEvents()
    {
        // Inner events are pumped first, so packets received this poll join the inbound queue
        // before it is drained against the same timestamp.
        _inner.PollEvents();
        // One timestamp serves all three drains, so packets enqueued at the same time with the
        // same delay leave together.
        var now = NowMs;
        var outList = _outbound.DrainDeliverable(now);
        if (outList != null)
            foreach (var blob in outList)
                _inner.Send(blob, DeliveryLane.Unreliable);
        // The unreliable cursor is drained before the reliable one, so within one poll the ready
        // unreliable packets reach the inner transport first.
        var outReliable = _outboundReliable.DrainDeliverable(now);
        if (outReliable != null)
            foreach (var blob in outReliable)
                _inner.Send(blob, DeliveryLane.ReliableOrdered);
        var inList = _inbound.DrainDeliverable(now);
        if (inList != null)
            foreach (var blob in inList)
                DataReceived?.Invoke(blob);
    }

    public void Dispose() => _inner.Dispose();
}
