using System;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Zalrotro.Server.Net.Transport;

/// <summary>Maps our transport-agnostic <see cref="DeliveryLane"/> to LiteNetLib's
/// <see cref="DeliveryMethod"/>. Lives beside the LiteNetLib transports because
/// the Simulated* transports compile regardless of LiteNetLib and must not
/// reference it.</summary>
internal static class DeliveryLaneMapping
{
    /// <summary>
    /// Only the two lanes are mapped; any other value throws instead of silently picking a delivery
    /// method.
    /// </summary>
    public static DeliveryMethod ToLiteNetLib(DeliveryLane lane) => lane switch
    {
        DeliveryLane.Unreliable => DeliveryMethod.Unreliable,
        DeliveryLane.ReliableOrdered => DeliveryMethod.ReliableOrdered,
        _ => throw new ArgumentOutOfRangeException(nameof(lane), lane, null),
    };
}

/// <summary>
/// Explicit inbound flooding bounds for the real transport, so that none of
/// LiteNetLib's limits is left at an invisible default. With LiteNetLib 2.1.5
/// only MaxIncomingFragments and MaxConnections take effect.
/// </summary>
public sealed class IngressLimits
{
    /// <summary>Per-message incoming fragment cap handed to LiteNetLib.</summary>
    public ushort MaxIncomingFragments { get; init; }

    /// <summary>LiteNetLib's own per-peer pending-events backstop,
    /// independent of the fragment count.</summary>
    public int MaxPendingEventsPerPeer { get; init; } = 256;

    /// <summary>Total queued receive events across all peers.</summary>
    public int MaxPendingEvents { get; init; } = 4096;

    /// <summary>Total queued receive bytes across all peers.</summary>
    public int MaxPendingBytes { get; init; } = 2_097_152;

    /// <summary>Per-poll event dispatch cap.</summary>
    public int MaxEventsPerPoll { get; init; } = 1024;

    /// <summary>Outgoing queue backstop per channel.</summary>
    public int MaxOutgoingQueuedPackets { get; init; } = 2048;

    /// <summary>Peer cap; also the connection cap enforced at the door.</summary>
    public int MaxConnections { get; init; } = 256;

    /// <summary>Half-open connect-request backlog.</summary>
    public int MaxPendingConnectionRequests { get; init; } = 64;
}

/// <summary>
/// Server-side UDP transport: wraps LiteNetLib's <see cref="NetManager"/>.
/// Unreliable by default. Remove this class and
/// <see cref="LiteNetLibClientTransport"/>, and LiteNetLib, to swap networking
/// libraries entirely.
/// </summary>
public sealed class LiteNetLibServerTransport : IServerTransport, INetEventListener
{
    public event Action<IServerConnectionRequest>? ConnectionRequested;
    public event Action<IServerConnection, byte[]>? DataReceived;
    public event Action<IServerConnection, string>? Disconnected;

    /// <summary>
    /// Keyed by NetPeer and touched only from LiteNetLib callbacks, which run inside PollEvents on
    /// the polling thread.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<NetPeer, LiteNetLibServerConnection> _connections = new();
    private readonly int _port;
    private readonly NetManager _netManager;

    // Counted, never silent, never a disconnect — the transport cannot
    // fragment a message on its own, so drop+count is the last backstop.
    private long _droppedOversizedSends;

    // The connection cap enforced at the door in OnConnectionRequest.
    private readonly int _maxConnections;

    // Requests refused at the door across every poll. Interlocked, because it
    // may be read from another thread than the one that polls.
    private long _refusedAtDoor;

    // Every peer-state flag, so the peer table is counted in full.
    private const ConnectionState AllPeerStates = (ConnectionState)byte.MaxValue;

    /// <summary>
    /// Connection requests refused at the door because the connection cap
    /// was reached (LiteNetLib 2.1.5 keeps no ingress counters of its own).
    /// </summary>
    public long RefusedAtDoor =>
        System.Threading.Interlocked.Read(ref _refusedAtDoor);

    /// <summary>Peer-table entries across every state — not only
    /// truly-live clients.</summary>
    public int PeerTableCount => _netManager.GetPeersCount(AllPeerStates);

    public int ConnectionCount => _connections.Count;

    public bool IPv6Enabled => _netManager.IPv6Enabled;

    public ushort MaxIncomingFragments => _netManager.MaxFragmentsCount;

    /// <summary>
    /// Gap between a disconnect request and the actual peer disconnect; converted into Stopwatch
    /// ticks in ScheduleDisconnect.
    /// </summary>
    private const long DisconnectDelayMs = 150;

    private readonly System.Net.IPAddress _bindAddress;

    public LiteNetLibServerTransport(int port, IngressLimits? limits = null, System.Net.IPAddress? bindAddress = null)
    {
        _port = port;
        _bindAddress = bindAddress ?? System.Net.IPAddress.Any;
        // Defaults are the explicit IngressLimits bounds; callers override
        // only when they own a reason to.
        limits ??= new IngressLimits();
        // Kept for the door check, which counts registered connections.
        _maxConnections = limits.MaxConnections;

        _netManager = new NetManager(this)
        {
            AutoRecycle = true,
            // Watchdog visibility: the server hitch watchdog samples
            // PacketsSent/PacketsReceived so "Logic wedged while the socket
            // keeps running" is observable, not inferred.
            EnableStatistics = true,
            IPv6Enabled = false,
            // LiteNetLib 2.1.5 has one fragment cap for both directions and no
            // pending-event, byte, poll, outgoing-queue, peer or backlog limits;
            // the peer cap is the door check in OnConnectionRequest. A zero
            // ingress cap would also stop the server's own fragmented sends, so
            // it leaves LiteNetLib's cap in place.
            MaxFragmentsCount = limits.MaxIncomingFragments > 0 ? limits.MaxIncomingFragments : ushort.MaxValue,
        };
    }

    public void Start()
    {
        // NetManager.Start returns false (never throws) if binding fails —
        // e.g. the port is already in use. Surfacing that here beats running
        // with a manager that's silently dead and reporting "bound" anyway.
        if (!_netManager.Start(_bindAddress, System.Net.IPAddress.IPv6Any, _port))
            throw new InvalidOperationException($"LiteNetLibServerTransport: failed to bind UDP port {_port}.");
    }

    /// <summary>LiteNetLib's own UDP-datagram send/receive counters — the
    /// watchdog's proof of life for the socket.</summary>
    public long PacketsSent => _netManager.Statistics.PacketsSent;
    public long PacketsReceived => _netManager.Statistics.PacketsReceived;

    /// <summary>Sends the transport dropped because one message was too
    /// large for LiteNetLib to send. A nonzero value is a bug to find, not
    /// a client to kick.</summary>
    public long DroppedOversizedSends => System.Threading.Interlocked.Read(ref _droppedOversizedSends);

    internal void RecordDroppedOversizedSend() =>
        System.Threading.Interlocked.Increment(ref _droppedOversizedSends);

    /// <summary>
    /// Can be called from any thread; the peer is only recorded here under the lock and
    /// disconnected later by PollEvents.
    /// </summary>
    internal void ScheduleDisconnect(NetPeer peer)
    {
        // Milliseconds to ticks: at a frequency of 10,000,000 ticks per second, 150 ms is
        // 1,500,000 ticks past now.
        var due = System.Diagnostics.Stopwatch.GetTimestamp()
                  + DisconnectDelayMs * System.Diagnostics.Stopwatch.Frequency / 1000;
        lock (_pendingDisconnects) _pendingDisconnects.Add((peer, due));
    }

    private readonly System.Collections.Generic.List<(NetPeer peer, long dueAt)> _pendingDisconnects = new();

    public void PollEvents()
    {
        _netManager.PollEvents();
        // Deferred disconnects (see ScheduleDisconnect): each peer is
        // disconnected here, on the polling thread, once its delay is over.
        if (_pendingDisconnects.Count == 0) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        System.Collections.Generic.List<NetPeer>? due = null;
        lock (_pendingDisconnects)
        {
            // Walks backwards so RemoveAt does not shift the entries still to be visited.
            for (var i = _pendingDisconnects.Count - 1; i >= 0; i--)
                if (_pendingDisconnects[i].dueAt <= now)
                {
                    (due ??= new System.Collections.Generic.List<NetPeer>()).Add(_pendingDisconnects[i].peer);
                    _pendingDisconnects.RemoveAt(i);
                }
        }
        if (due is null) return;
        // Disconnect is called outside the lock, so LiteNetLib callbacks it may raise can schedule
        // new disconnects without deadlocking.
        foreach (var peer in due) peer.Disconnect();
    }

    /// <summary>Refuses every request while the connection cap is reached,
    /// counting each refusal; otherwise hands the request to the caller.</summary>
    void INetEventListener.OnConnectionRequest(ConnectionRequest request)
    {
        // Refusal comes before the caller sees the request, so a flood never reaches the handshake
        // handler.
        if (_connections.Count >= _maxConnections)
        {
            System.Threading.Interlocked.Increment(ref _refusedAtDoor);
            // RejectForce answers without a reliable reject exchange, keeping the work for each
            // refused request small.
            request.RejectForce();
            return;
        }

        ConnectionRequested?.Invoke(new LiteNetLibConnectionRequest(this, request));
    }

    internal LiteNetLibServerConnection Accept(ConnectionRequest request)
    {
        // Accept already sends a reliable accept packet; the connection is
        // registered here, synchronously.
        var peer = request.Accept();
        var connection = new LiteNetLibServerConnection(peer, this);
        _connections[peer] = connection;
        return connection;
    }

    void INetEventListener.OnPeerConnected(NetPeer peer)
    {
        // The accepting peer was already registered in Accept() above, since
        // OnConnectionRequest's handler is expected to call Accept/Reject
        // synchronously and observe the resulting connection object directly
        // rather than needing a callback here.
    }

    void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        // Peers that never made it through Accept are not in the table, so their disconnects raise
        // no event.
        if (_connections.Remove(peer, out var connection))
        {
            // Only the exact leave-marker bytes mean a clean leave; any
            // other payload is ignored.
            var leave = disconnectInfo.AdditionalData is { AvailableBytes: 2 } data &&
                        data.GetRemainingBytes().AsSpan().SequenceEqual(LeaveMatchSignal.Marker);
            Disconnected?.Invoke(connection,
                leave ? LeaveMatchSignal.Reason : disconnectInfo.Reason.ToString());
        }
    }

    /// <summary>Runs inside <c>PollEvents</c>, so <see cref="DataReceived"/>
    /// subscribers are invoked on the polling thread.</summary>
    void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        // Data from peers that are not registered is discarded, but the reader is still recycled.
        if (_connections.TryGetValue(peer, out var connection))
            DataReceived?.Invoke(connection, reader.GetRemainingBytes());
        reader.Recycle();
    }

    void INetEventListener.OnNetworkError(System.Net.IPEndPoint endPoint, SocketError socketError) { }
    void INetEventListener.OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    public void Dispose() => _netManager.Stop();
}

/// <summary>
/// A pending, unanswered connection request handed to the caller to accept
/// or reject.
/// </summary>
internal sealed class LiteNetLibConnectionRequest : IServerConnectionRequest
{
    private readonly LiteNetLibServerTransport _transport;
    private readonly ConnectionRequest _request;
    private readonly byte[] _data;

    public LiteNetLibConnectionRequest(LiteNetLibServerTransport transport, ConnectionRequest request)
    {
        _transport = transport;
        _request = request;
        // The handshake payload arrives with the request itself, not as a
        // follow-up packet.
        _data = request.Data.GetRemainingBytes();
    }

    public byte[] Data => _data;

    public IServerConnection Accept() => _transport.Accept(_request);

    public void Reject(string reason)
    {
        // LiteNetLib's Reject(rejectData) serializes an arbitrary byte buffer
        // into the rejection packet, which the client can recover via
        // DisconnectInfo.AdditionalData. Any versioned protocol going over
        // this transport should agree on what shape `rejectData` takes
        // before using it instead of — or alongside — this generic reason.
        _request.RejectForce();
    }
}

/// <summary>A server-side per-client connection, wrapping LiteNetLib's NetPeer.</summary>
public sealed class LiteNetLibServerConnection : IServerConnection, IConnectionRtt
{
    private readonly NetPeer _peer;
    private readonly LiteNetLibServerTransport _transport;

    public LiteNetLibServerConnection(NetPeer peer, LiteNetLibServerTransport transport)
    {
        _peer = peer;
        _transport = transport;
    }

    // NetPeer's own string representation.
    public string RemoteId => _peer.ToString() ?? "unknown";

    /// <summary>LiteNetLib's per-peer round-trip time.</summary>
    public int RoundTripMs => _peer.RoundTripTime;

    public void Send(byte[] data, DeliveryLane lane)
    {
        var method = DeliveryLaneMapping.ToLiteNetLib(lane);
        // An unreliable message larger than one datagram cannot go out
        // unreliable; send it reliable (unordered) so LiteNetLib can
        // fragment it.
        if (method == DeliveryMethod.Unreliable &&
            data.Length > _peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable))
            method = DeliveryMethod.ReliableUnordered;
        try
        {
            // Every send uses channel 0, so ordering is shared across all reliable-ordered traffic
            // on this peer.
            _peer.Send(data, channelNumber: 0, method);
        }
        catch (LiteNetLib.TooBigPacketException)
        {
            // Counted drop, NOT a disconnect — the sender is the server, so a
            // kick would punish the wrong party.
            _transport.RecordDroppedOversizedSend();
        }
    }

    public void Disconnect(string reason)
        // Deferred to a later PollEvents
        // (see LiteNetLibServerTransport.ScheduleDisconnect).
        => _transport.ScheduleDisconnect(_peer);
}

/// <summary>
/// The clean-leave disconnect signal: the reason reported to the server and
/// the exact payload the client sends.
/// </summary>
public static class LeaveMatchSignal
{
    public const string Reason = "LeaveMatch";

    /// <summary>Exactly "LM" — the only disconnect payload a clean leave
    /// sends, and the exact bytes the server matches on.</summary>
    public static readonly byte[] Marker = { (byte)'L', (byte)'M' };
}

/// <summary>
/// Client-mode UDP transport: wraps LiteNetLib's <see cref="NetManager"/>.
/// Unreliable by default.
/// </summary>
public sealed class LiteNetLibClientTransport : IClientTransport, INetEventListener, IConnectionRtt
{
    public event Action? Connected;
    public event Action<string>? ConnectFailed;
    /// <summary>Raised from within PollEvents.</summary>
    public event Action<byte[]>? DataReceived;
    public event Action<string>? Disconnected;

    private readonly string _address;
    private readonly int _port;
    private readonly NetManager _netManager;
    private NetPeer? _peer;

    public LiteNetLibClientTransport(string address, int port, int simulatedRoundTripMs = 0)
    {
        _address = address;
        _port = port;
        _netManager = new NetManager(this)
        {
            AutoRecycle = true,
            EnableStatistics = true,
        };

        if (simulatedRoundTripMs > 0)
        {
            // Same-machine testing only: inject artificial latency so
            // LiteNetLib's own built-in RTT tracking (NetPeer.Ping, etc.)
            // itself perceives a real round trip — real loopback is otherwise
            // too fast to exercise anything latency-motivated. Not involved in
            // this class's own wire shape or the deterministic core simulation.
            _netManager.SimulateLatency = true;
            // Max is min plus one so the configured value is a near-constant delay and not a
            // range.
            _netManager.SimulationMinLatency = simulatedRoundTripMs;
            _netManager.SimulationMaxLatency = simulatedRoundTripMs + 1;
        }

        // Started without a port, so the client binds any free local port.
        _netManager.Start();
    }

    /// <summary>LiteNetLib's own UDP-datagram send/receive counters.</summary>
    public long PacketsSent => _netManager.Statistics.PacketsSent;
    public long PacketsReceived => _netManager.Statistics.PacketsReceived;

    public void Connect(byte[] handshakePayload)
    {
        // Passing the handshake payload as connectionData is what lets the
        // server's OnConnectionRequest see it.
        var writer = new NetDataWriter();
        // NetDataWriter.Put(byte[]) writes the array as raw bytes with no length prefix, so the
        // server reads them back with GetRemainingBytes.
        writer.Put(handshakePayload);
        _peer = _netManager.Connect(_address, _port, writer);
    }

    public void PollEvents() => _netManager.PollEvents();

    /// <summary>
    /// Sends made before Connect are dropped silently, because _peer is still null.
    /// </summary>
    public void Send(byte[] data, DeliveryLane lane) =>
        _peer?.Send(data, channelNumber: 0, DeliveryLaneMapping.ToLiteNetLib(lane));

    public void Disconnect() => _peer?.Disconnect();

    /// <summary>End-of-match disconnect: sends the exact
    /// <see cref="LeaveMatchSignal.Marker"/> bytes, which the server reports
    /// as <see cref="LeaveMatchSignal.Reason"/>, so a clean leave can be told
    /// apart from a dropped connection.</summary>
    public void LeaveMatch() =>
        _peer?.Disconnect(LeaveMatchSignal.Marker);

    void INetEventListener.OnPeerConnected(NetPeer peer) => Connected?.Invoke();

    void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        => Disconnected?.Invoke(disconnectInfo.Reason.ToString());

    void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        DataReceived?.Invoke(reader.GetRemainingBytes());
        reader.Recycle();
    }

    void INetEventListener.OnConnectionRequest(ConnectionRequest request) =>
        request.RejectForce();  // clients never accept inbound connections here

    /// <summary>
    /// Any socket error is reported as a connect failure, including errors that happen after the
    /// connection is established.
    /// </summary>
    void INetEventListener.OnNetworkError(System.Net.IPEndPoint endPoint, SocketError socketError) =>
        ConnectFailed?.Invoke(socketError.ToString());

    void INetEventListener.OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    public int Ping => _peer?.Ping ?? 0;

    /// <summary>LiteNetLib's own native RTT; 0 before connecting.</summary>
    public int RoundTripMs => _peer?.RoundTripTime ?? 0;

    public void Dispose() => _netManager.Stop();
}
