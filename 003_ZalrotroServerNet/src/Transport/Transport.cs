/*
 * Abstracts a network transport behind client-side and server-side interfaces that each pair
 * PollEvents with their events. On the server, ConnectionRequested hands over a request carrying
 * the handshake bytes. The handler answers it with Accept, which returns the IServerConnection
 * used for Send and Disconnect, or with Reject.
 */
using System;

namespace Zalrotro.Server.Net.Transport
{
    /// <summary>
    /// Unreliable is zero, so a DeliveryLane left at its default value is unreliable.
    /// </summary>
    public enum DeliveryLane
    {
        Unreliable = 0,
        ReliableOrdered = 1,
    }

    public interface IClientTransport : IDisposable
    {
        void Connect(byte[] handshakePayload);
        void PollEvents();
        void Send(byte[] data, DeliveryLane lane);
        void Disconnect();

        event Action Connected;
        event Action<string> ConnectFailed;
        event Action<byte[]> DataReceived;
        event Action<string> Disconnected;
    }

    public interface IConnectionRtt
    {
        int RoundTripMs { get; }
    }

    public interface IServerConnection
    {
        string RemoteId { get; }
        void Send(byte[] data, DeliveryLane lane);
        void Disconnect(string reason);
    }

    public interface IServerConnectionRequest
    {
        byte[] Data { get; }
        IServerConnection Accept();
        void Reject(string reason);
    }

    public interface IServerTransport : IDisposable
    {
        void Start();
        void PollEvents();

        event Action<IServerConnectionRequest> ConnectionRequested;
        event Action<IServerConnection, byte[]> DataReceived;
        event Action<IServerConnection, string> Disconnected;
    }
}
