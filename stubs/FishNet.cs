// Stand-in for FishNet (networking) and FishySteamworks (its Steam transport), as the game's Il2Cpp
// interop names them. No sockets: the managers hold the state that the game and the mod set, and the
// Steam server socket only records how it was started.
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Authenticating;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Managing.Transporting;
using Il2CppFishNet.Transporting;
using Il2CppFishySteamworks.Server;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static TransportManager TransportManager => NetworkManager?.TransportManager;
        public static bool IsServer => NetworkManager?.IsServer == true;
        public static bool IsClient => NetworkManager?.IsClient == true;
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager;
        public TransportManager TransportManager;
        public bool IsServer, IsClient;
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        public Authenticator Authenticator;
    }
}

namespace Il2CppFishNet.Managing.Transporting
{
    public class TransportManager : MonoBehaviour
    {
        public Transport Transport;
    }
}

namespace Il2CppFishNet.Managing.Object
{
    /// <summary>Only imported by src/; a namespace needs a type for its `using` to compile.</summary>
    public class ManagedObjects { }
}

namespace Il2CppFishNet.Serializing
{
    /// <summary>Only imported by src/; a namespace needs a type for its `using` to compile.</summary>
    public class Reader { }
}

namespace Il2CppFishNet.Authenticating
{
    public abstract class Authenticator : MonoBehaviour { }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServerInitialized => InstanceFinder.IsServer;
        public bool IsClientInitialized => InstanceFinder.IsClient;
    }
}

namespace Il2CppFishNet.Transporting
{
    public enum LocalConnectionState { Stopped, Starting, Started, Stopping }
    public enum RemoteConnectionState { Stopped, Started }
    public enum IPAddressType { IPv4, IPv6 }

    public struct ClientConnectionStateArgs { public LocalConnectionState ConnectionState; }
    public struct RemoteConnectionStateArgs { public RemoteConnectionState ConnectionState; }

    public abstract class Transport : MonoBehaviour { }
}

namespace Il2CppFishNet.Transporting.Multipass
{
    public class Multipass : Transport
    {
        public List<Transport> Transports = [];
        public T GetTransport<T>() where T : Transport => Transports.OfType<T>().FirstOrDefault();
    }
}

namespace Il2CppFishySteamworks
{
    public class FishySteamworks : Transport
    {
        public string ServerBindAddress;
        public int MaximumClients = 4;
        public readonly ServerSocket Server = new();

        /// <summary>
        /// The client state is always Stopped in this stub, because it has no client side, unlike
        /// FishNet transports, which report the client connection's state.
        /// </summary>
        public LocalConnectionState GetConnectionState(bool server) => server ? Server.State : LocalConnectionState.Stopped;
        public void SetServerBindAddress(string address, IPAddressType addressType) => ServerBindAddress = address;
        public void SetMaximumClients(int value) => MaximumClients = value;
        /// <summary>
        /// A false argument starts nothing and returns false in this stub, unlike FishNet
        /// transports, where it starts the client connection.
        /// </summary>
        public bool StartConnection(bool server) => server && Server.StartConnection(ServerBindAddress, 7770, MaximumClients, true);
    }
}

namespace Il2CppFishySteamworks.Server
{
    public class ServerSocket
    {
        public LocalConnectionState State;
        public int MaximumClients;

        public bool StartConnection(string address, ushort port, int maximumClients, bool peerToPeer)
        {
            if (State != LocalConnectionState.Stopped) return false;
            MaximumClients = maximumClients;
            State = LocalConnectionState.Started;
            return true;
        }
    }
}
