using System;
using System.Collections.Generic;

namespace Zalrotro.Server.Net.Transport;

/// <summary>
/// Minimal virtual clock, advanced by exact deltas — never wall time — so two
/// runs with the same seed and input produce identical outcomes.
/// </summary>
public sealed class VirtualClock
{
    public long NowMs { get; private set; }
    /// <summary>
    /// A negative delta moves time backwards; this method does not prevent it.
    /// </summary>
    public void Advance(long deltaMs) => NowMs += deltaMs;
}

/// <summary>Per-direction link characteristics for the simulated transport.</summary>
public readonly struct LinkConditions
{
    public readonly int LatencyMs;
    public readonly int JitterMs;
    public readonly double LossPercent;

    public static readonly LinkConditions Perfect = new(0, 0, 0);

    public LinkConditions(int latencyMs = 0, int jitterMs = 0, double lossPercent = 0)
    {
        LatencyMs = latencyMs;
        JitterMs = jitterMs;
        LossPercent = lossPercent;
    }
}

/// <summary>
/// One direction of a simulated link: a queue of packets, each tagged with an
/// absolute delivery time (in the caller's clock) computed at enqueue.
/// Draining returns only packets whose delivery time has passed, preserving
/// enqueue order among ready ones.
/// </summary>
internal sealed class SimulatedLink
{
    private readonly struct Pending
    {
        public readonly long DeliverAtMs;
        public readonly byte[] Data;
        public Pending(long deliverAtMs, byte[] data) { DeliverAtMs = deliverAtMs; Data = data; }
    }

    private readonly List<Pending> _pending = new();

    // bypassLoss: the packet is never dropped, only delayed.
    public void Enqueue(byte[] data, long nowMs, LinkConditions conditions, Random rng, bool bypassLoss)
    {
        // Loss is drawn before jitter, so a dropped packet uses one random draw and a delivered
        // one uses two; this keeps seeded runs reproducible only if the order of calls stays the
        // same.
        if (!bypassLoss && conditions.LossPercent > 0 && rng.NextDouble() * 100 < conditions.LossPercent)
            return;

        // The upper bound of Random.Next is exclusive, so the +1 makes the jitter symmetric: with
        // JitterMs 5 it falls in -5..5.
        var jitter = conditions.JitterMs > 0 ? rng.Next(-conditions.JitterMs, conditions.JitterMs + 1) : 0;
        // Negative totals clamp to zero delay: with latency 3 and jitter -5 the packet is due now,
        // never in the past.
        var deliverAt = nowMs + Math.Max(0, conditions.LatencyMs + jitter);
        _pending.Add(new Pending(deliverAt, data));
    }

    public List<byte[]>? DrainDeliverable(long nowMs)
    {
        // Null, not an empty list, means nothing is ready; every caller checks for null.
        if (_pending.Count == 0) return null;

        List<byte[]>? ready = null;
        // Ready packets are collected regardless of what is ahead of them, so a jittered late
        // packet never blocks a later one that is already due.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            if (_pending[i].DeliverAtMs <= nowMs)
            {
                (ready ??= new List<byte[]>()).Add(_pending[i].Data);
                _pending.RemoveAt(i);
            }
        }
        // Preserve enqueue order (we removed in reverse).
        ready?.Reverse();
        return ready;
    }
}

/// <summary>
/// Owns one loopback network: the server's transport plus any number of client
/// transports, all advanced by a single shared <see cref="VirtualClock"/>.
/// </summary>
public sealed class SimulatedNetwork
{
    public VirtualClock Clock { get; } = new();
    internal Random Rng { get; }

    private SimulatedServerTransport? _server;

    // One stable, reproducible stream by default; an override exists only for
    // additional statistical coverage.
    public SimulatedNetwork(int rngSeed = 0x3039) => Rng = new Random(rngSeed);

    public IServerTransport CreateServerTransport()
    {
        // A network holds at most one server; client requests are routed to it.
        if (_server is not null)
            throw new InvalidOperationException("SimulatedNetwork: only one server transport per network.");
        _server = new SimulatedServerTransport(this);
        return _server;
    }

    public IClientTransport CreateClientTransport(LinkConditions conditions) =>
        new SimulatedClientTransport(this, conditions);

    internal void SubmitConnectionRequest(
        SimulatedClientTransport client, byte[] data,
        SimulatedLink clientToServer, SimulatedLink serverToClient,
        LinkConditions conditions)
    {
        // With no server yet, the client sees the failure on its next PollEvents, not immediately.
        if (_server is null)
        {
            client.NotifyRejected("no server transport on this network");
            return;
        }

        _server.EnqueueConnectionRequest(client, data, clientToServer, serverToClient, conditions);
    }
}

/// <summary>A client's pending connection attempt, before the server has Accepted or Rejected it.</summary>
internal sealed class PendingSimulatedRequest
{
    public readonly SimulatedClientTransport Client;
    public readonly byte[] Data;
    public readonly SimulatedLink ClientToServer;
    public readonly SimulatedLink ServerToClient;
    public readonly LinkConditions Conditions;

    public PendingSimulatedRequest(
        SimulatedClientTransport client, byte[] data,
        SimulatedLink clientToServer, SimulatedLink serverToClient,
        LinkConditions conditions)
    {
        Client = client; Data = data;
        ClientToServer = clientToServer; ServerToClient = serverToClient;
        Conditions = conditions;
    }
}

public sealed class SimulatedServerTransport : IServerTransport
{
    public event Action<IServerConnectionRequest>? ConnectionRequested;
    public event Action<IServerConnection, byte[]>? DataReceived;
    public event Action<IServerConnection, string>? Disconnected;

    private readonly SimulatedNetwork _network;
    private readonly List<PendingSimulatedRequest> _pendingRequests = new();
    private readonly List<SimulatedServerConnection> _connections = new();
    private int _nextConnectionId = 1;

    internal SimulatedServerTransport(SimulatedNetwork network) => _network = network;

    public void Start() { /* nothing to bind to in-process */ }

    internal void EnqueueConnectionRequest(
        SimulatedClientTransport client, byte[] data,
        SimulatedLink clientToServer, SimulatedLink serverToClient,
        LinkConditions conditions)
    {
        _pendingRequests.Add(new PendingSimulatedRequest(client, data, clientToServer, serverToClient, conditions));
    }

    /// <summary>
    /// Connected is queued on the client and only raised on that client's next PollEvents.
    /// </summary>
    internal SimulatedServerConnection Accept(PendingSimulatedRequest request)
    {
        var connection = new SimulatedServerConnection(
            this, $"sim-{_nextConnectionId++}", request.ClientToServer, request.ServerToClient,
            request.Conditions, _network);

        _connections.Add(connection);
        connection.Client = request.Client;
        request.Client.NotifyAccepted(connection);
        return connection;
    }

    internal void RemoveConnection(SimulatedServerConnection connection, string reason)
    {
        // Remove guards against a double disconnect raising the event twice.
        if (_connections.Remove(connection))
            Disconnected?.Invoke(connection, reason);
    }

    public void PollEvents()
    {
        if (_pendingRequests.Count > 0)
        {
            // The list is copied before the handlers run, so a request queued from inside a
            // handler waits until the next poll.
            var snapshot = _pendingRequests.ToArray();
            _pendingRequests.Clear();
            foreach (var request in snapshot)
                ConnectionRequested?.Invoke(new SimulatedConnectionRequest(this, request));
        }

        // The connection list is copied, so a handler may disconnect or accept connections while
        // the loop runs.
        foreach (var connection in _connections.ToArray())
        {
            var ready = connection.Inbound.DrainDeliverable(_network.Clock.NowMs);
            if (ready is not null)
                foreach (var data in ready)
                    DataReceived?.Invoke(connection, data);
        }
    }

    public void Dispose()
    {
    }
}

internal sealed class SimulatedConnectionRequest : IServerConnectionRequest
{
    private readonly SimulatedServerTransport _transport;
    private readonly PendingSimulatedRequest _request;

    public SimulatedConnectionRequest(SimulatedServerTransport transport, PendingSimulatedRequest request)
    {
        _transport = transport;
        _request = request;
    }

    public byte[] Data => _request.Data;
    public IServerConnection Accept() => _transport.Accept(_request);
    public void Reject(string reason) => _request.Client.NotifyRejected(reason);
}

public sealed class SimulatedServerConnection : IServerConnection, IConnectionRtt
{
    private readonly SimulatedServerTransport _transport;
    // Server->client link; reliable sends bypass loss, unreliable ones may
    // be dropped.
    private readonly SimulatedLink _outbound;
    private readonly LinkConditions _conditions;
    private readonly SimulatedNetwork _network;
    private readonly Random _rttRng;

    /// <summary>Observer for every datagram a server connection sends, keyed
    /// by its <see cref="RemoteId"/>. Null unless a test sets it.</summary>
    public static Action<string, byte[]>? SendObserver;

    internal SimulatedLink Inbound { get; }
    internal SimulatedClientTransport? Client { get; set; }
    public string RemoteId { get; }

    /// <summary>Simulated round trip: twice the one-way latency plus a
    /// doubled jitter draw, clamped at zero — the deterministic-test analog
    /// of LiteNetLib's NetPeer.RoundTripTime.</summary>
    public int RoundTripMs
    {
        get
        {
            var jitter = _conditions.JitterMs > 0
                ? _rttRng.Next(-_conditions.JitterMs, _conditions.JitterMs + 1) * 2
                : 0;
            return Math.Max(0, 2 * _conditions.LatencyMs + jitter);
        }
    }

    internal SimulatedServerConnection(
        SimulatedServerTransport transport, string remoteId,
        SimulatedLink inbound, SimulatedLink outbound,
        LinkConditions conditions, SimulatedNetwork network)
    {
        _transport = transport;
        RemoteId = remoteId;
        Inbound = inbound;
        _outbound = outbound;
        _conditions = conditions;
        _network = network;
        // Deterministic per-connection jitter source: seeded from the
        // stable connection id, so it is stable across runs.
        var seed = 0x5EED;
        // The hash is built with unchecked arithmetic instead of string.GetHashCode, which is
        // randomized per process, so the seed is the same on every run.
        foreach (var ch in remoteId) seed = unchecked(seed * 31 + ch);
        _rttRng = new Random(seed);
    }

    public void Send(byte[] data, DeliveryLane lane)
    {
        var observer = SendObserver;
        if (observer is not null) observer(RemoteId, data);
        // Both directions draw from the network's shared Rng, so changing the order of sends
        // changes every later loss and jitter outcome.
        _outbound.Enqueue(data, _network.Clock.NowMs, _conditions, _network.Rng,
            bypassLoss: lane == DeliveryLane.ReliableOrdered);
    }

    public void Disconnect(string reason)
    {
        _transport.RemoveConnection(this, reason);
        Client?.NotifyServerDisconnected(this, reason);
    }
}

public sealed class SimulatedClientTransport : IClientTransport
{
    public event Action? Connected;
    public event Action<string>? ConnectFailed;
    /// <summary>Raised from within PollEvents.</summary>
    public event Action<byte[]>? DataReceived;
    public event Action<string>? Disconnected;

    private readonly SimulatedNetwork _network;
    private readonly LinkConditions _conditions;
    private SimulatedLink? _outbound;   // client->server, created on Connect
    private SimulatedLink? _inbound;    // server->client, created on Connect
    private bool _pendingConnected;
    private string? _pendingRejectReason;
    private string? _pendingDisconnectReason;
    private SimulatedServerConnection? _serverConnection;

    internal SimulatedClientTransport(SimulatedNetwork network, LinkConditions conditions)
    {
        _network = network;
        _conditions = conditions;
    }

    /// <summary>
    /// Each Connect replaces both links, so packets still queued on an earlier link are abandoned.
    /// </summary>
    public void Connect(byte[] handshakePayload)
    {
        _outbound = new SimulatedLink();
        _inbound = new SimulatedLink();
        _network.SubmitConnectionRequest(this, handshakePayload, _outbound, _inbound, _conditions);
    }

    internal void NotifyAccepted(SimulatedServerConnection serverConnection)
    {
        _serverConnection = serverConnection;
        _pendingConnected = true;
    }

    internal void NotifyRejected(string reason) => _pendingRejectReason = reason;

    internal void NotifyServerDisconnected(SimulatedServerConnection connection, string reason)
    {
        if (_serverConnection != connection) return;
        _serverConnection = null;
        _pendingDisconnectReason = reason;
    }

    public void PollEvents()
    {
        if (_pendingConnected)
        {
            _pendingConnected = false;
            Connected?.Invoke();
        }

        // Connect is reported before a reject; if both are pending in the same poll, both events
        // are raised.
        if (_pendingRejectReason is not null)
        {
            var reason = _pendingRejectReason;
            _pendingRejectReason = null;
            ConnectFailed?.Invoke(reason);
        }

        var inbound = _inbound;
        if (inbound is null) return;

        var ready = inbound.DrainDeliverable(_network.Clock.NowMs);
        if (ready is not null)
            foreach (var data in ready)
                DataReceived?.Invoke(data);

        if (_pendingDisconnectReason is not null)
        {
            var disconnectReason = _pendingDisconnectReason;
            _pendingDisconnectReason = null;
            Disconnected?.Invoke(disconnectReason);
        }
    }

    public void Send(byte[] data, DeliveryLane lane)
        // Reliable = bypass loss (latency still applies) — a test-only
        // approximation of the real transport's delivery lanes.
        => _outbound?.Enqueue(data, _network.Clock.NowMs, _conditions, _network.Rng,
            bypassLoss: lane == DeliveryLane.ReliableOrdered);

    /// <summary>Clean leave over the simulated transport (test-only): the
    /// server sees the departure immediately and is never force-timed-out.</summary>
    public void LeaveMatch()
    {
        var connection = _serverConnection;
        _serverConnection = null;
        connection?.Disconnect(LeaveMatchSignal.Reason);
    }

    public void Disconnect()
    {
        // The server raises its Disconnected event straight away; this client raises none of its
        // own.
        var connection = _serverConnection;
        _serverConnection = null;
        connection?.Disconnect("client disconnected");
    }

    // No socket to close; an intentional no-op.
    public void Dispose()
    {
    }
}
