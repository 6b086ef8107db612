// Stand-in for Unity's Transport package (Unity.Networking.Transport, .Relay) and Netcode's UnityTransport
// (Unity.Netcode.Transports.UTP). There is no network here: UnityTransport holds its settings, which NetworkManager reads
// (a client gives up after MaxConnectAttempts × ConnectTimeoutMS); the driver binds nowhere and a relay link never forms.
using System;
using Unity.Jobs;
using Unity.Networking.Transport;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777 };
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;
        public bool UseWebSockets { get; set; }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) =>
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
    }
}

namespace Unity.Networking.Transport
{
    public struct NetworkSettings { }

    public struct NetworkEndpoint
    {
        public static NetworkEndpoint AnyIpv4 => default;
    }

    public struct NetworkDriver : IDisposable
    {
        bool created;
        public bool IsCreated => created;
        public static NetworkDriver Create(NetworkSettings settings) => new() { created = true };
        public int Bind(NetworkEndpoint endpoint) => 0;
        public JobHandle ScheduleUpdate() => default;
        public void Dispose() => created = false;
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData { }

    public enum RelayConnectionStatus { NotEstablished, Established, AllocationInvalid }

    public static class RelayExtensions
    {
        public static ref NetworkSettings WithRelayParameters(ref this NetworkSettings settings, ref RelayServerData serverData, int relayConnectionKeepAliveTimeMS = 9000) => ref settings;
        /// No relay server answers in this stand-in.
        public static RelayConnectionStatus GetRelayConnectionStatus(this NetworkDriver driver) => RelayConnectionStatus.NotEstablished;
    }
}
