// Stand-in for Unity's Netcode for GameObjects package (Unity.Netcode): a single-process session. StartHost makes this
// process the server and its own client (id 0); StartClient has no server to reach here and fails as a transport does
// when nobody answers. Objects spawn in place, and RPC bodies run where they are called (nothing rewrites them).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong nextId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;
        public event Action OnServerStarted;
        public event Action OnTransportFailure;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        readonly Dictionary<ulong, NetworkClient> clients = new();
        readonly List<ulong> clientIds = new();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public NetworkClient LocalClient => clients.TryGetValue(LocalClientId, out var c) ? c : null;
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public NetworkSceneManager SceneManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        /// <summary>
        /// Plain seconds since Begin on the unscaled clock, with no ticks and no offset as in
        /// Unity's tick-based server time.
        /// </summary>
        public NetworkTime ServerTime => new(IsListening ? Time.unscaledTime - startTime : 0);

        float startTime;
        double connectDeadline = -1;   // a client's connection attempt gives up at this loop time

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        void Awake() { if (Singleton == null) Singleton = this; }
        void OnEnable() { if (Singleton == null) Singleton = this; }

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("Cannot start Host while an instance is already running"); return false; }
            Begin(true);
            OnServerStarted?.Invoke();
            Connect(ServerClientId, NetworkConfig.ConnectionData);
            return true;
        }

        /// No server runs in this process: the transport tries MaxConnectAttempts times, ConnectTimeoutMS each, then gives up.
        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("Cannot start Client while an instance is already running"); return false; }
            Begin(false);
            var transport = GetComponent<UnityTransport>();
            connectDeadline = Time.realtimeSinceStartup + (transport != null ? transport.MaxConnectAttempts * transport.ConnectTimeoutMS : 60000) / 1000.0;
            return true;
        }

        void Begin(bool server)
        {
            Singleton = this;
            IsServer = IsHost = server; IsClient = IsListening = true; IsConnectedClient = false;
            LocalClientId = ServerClientId; DisconnectReason = "";
            SceneManager = new NetworkSceneManager(this); SpawnManager = new NetworkSpawnManager();
            startTime = Time.unscaledTime;
        }

        // The server's side of a connection: approval, player object, connected callback.
        void Connect(ulong id, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload ?? new byte[0] }, response);
            // Pending is never read: the response counts as final as soon as the callback returns,
            // where Unity waits for a pending approval to be completed.
            if (!response.Approved) { DisconnectReason = response.Reason ?? ""; Shutdown(); return; }
            var client = new NetworkClient { ClientId = id };
            clients[id] = client; clientIds.Add(id);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                var go = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                client.PlayerObject = go.GetComponent<NetworkObject>();
                client.PlayerObject.SpawnFor(id);
            }
            if (id == LocalClientId) IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(id);
        }

        /// Stops at the next frame, as Unity does: spawned objects despawn, then OnClientStopped(wasHost).
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored here, since no messages are queued; the stop always
            // waits for the next Update.
            if (IsListening) ShutdownInProgress = true;
        }

        void Update()
        {
            if (connectDeadline >= 0 && Time.realtimeSinceStartup >= connectDeadline)
            {
                connectDeadline = -1;
                var t = GetComponent<UnityTransport>();
                DisconnectReason = "[Disconnect Event] No server answered at " + (t != null ? t.ConnectionData.Address + ":" + t.ConnectionData.Port : "the address")
                    + " after " + (t != null ? t.MaxConnectAttempts : 60) + " connection attempts.";
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
            }
            if (ShutdownInProgress) ShutdownNow();
            else SceneManager?.Tick();
        }

        void ShutdownNow()
        {
            bool wasHost = IsHost;
            foreach (var obj in SpawnManager.SpawnedObjects.Values.ToList())
                if (obj) obj.Despawn(obj.IsSceneObject != true);
            clients.Clear(); clientIds.Clear();
            IsServer = IsClient = IsHost = IsListening = IsConnectedClient = ShutdownInProgress = false;
            connectDeadline = -1; SceneManager = null;
            OnClientStopped?.Invoke(wasHost);
        }

        void OnDestroy()
        {
            if (IsListening) ShutdownNow();
            if (Singleton == this) Singleton = null;
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool? IsSceneObject { get; private set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        /// <summary>
        /// destroyWithScene is ignored here, while Unity uses it to destroy the object when its
        /// scene unloads; the owner is the server, as in Unity.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnFor(NetworkManager.ServerClientId);

        internal void SpawnFor(ulong owner)
        {
            var manager = NetworkManager;
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening: start a server or host before spawning objects.");
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned) throw new InvalidOperationException(name + " is already spawned.");
            NetworkObjectId = manager.SpawnManager.nextId++;
            // Every spawn is marked as not a scene object, even for an object placed in a scene,
            // which Unity would mark true; so ShutdownNow passes destroy as true for every spawned
            // object.
            OwnerClientId = owner; IsSceneObject = false; IsSpawned = true;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                try { behaviour.OnNetworkSpawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogError("Despawn: " + name + " is not spawned."); return; }
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        void Unspawn()
        {
            IsSpawned = false;
            var manager = NetworkManager;
            if (manager != null) manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                try { behaviour.OnNetworkDespawn(); } catch (Exception e) { Debug.LogException(e); }
        }

        // A spawned object destroyed without Despawn is despawned first, as Unity does on the server.
        void OnDestroy() { if (IsSpawned) Unspawn(); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsSpawned { get { var o = NetworkObject; return o != null && o.IsSpawned; } }
        public bool IsServer { get { var m = NetworkManager; return m != null && m.IsServer; } }
        public bool IsOwner { get { var o = NetworkObject; return o != null && o.IsSpawned && o.OwnerClientId == NetworkManager.LocalClientId; } }
        public ulong NetworkObjectId { get { var o = NetworkObject; return o != null ? o.NetworkObjectId : 0; } }
        public ulong OwnerClientId { get { var o = NetworkObject; return o != null ? o.OwnerClientId : 0; } }
        public RpcTarget RpcTarget => RpcTarget.Shared;
    }

    /// Loads and unloads floor scenes through the engine's SceneManager; the completion event comes on a later frame.
    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);
        public event SceneEventDelegate OnSceneEvent;
        public LoadSceneMode ClientSynchronizationMode { get; private set; } = LoadSceneMode.Single;

        readonly NetworkManager manager;
        readonly List<(int frame, Action run)> pending = new();
        internal NetworkSceneManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>
        /// The mode is only stored; no client synchronizes here, so nothing reads it.
        /// </summary>
        public void SetClientSynchronizationMode(LoadSceneMode mode) => ClientSynchronizationMode = mode;

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            // Nothing stops a second load or unload from being queued while this one waits, where
            // Unity returns SceneEventInProgress.
            if (!manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (!Application.CanStreamedLevelBeLoaded(sceneName)) return SceneEventProgressStatus.InvalidSceneName;
            Later(() =>
            {
                if (loadSceneMode == LoadSceneMode.Additive) UnityEngine.SceneManagement.SceneManager.LoadAdditive(sceneName);
                else UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
                // Only LoadEventCompleted is raised, while Unity raises Load and LoadComplete
                // before it.
                Raise(SceneEventType.LoadEventCompleted, sceneName);
            });
            return SceneEventProgressStatus.Started;
        }

        public SceneEventProgressStatus UnloadScene(Scene scene)
        {
            if (!manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            if (!scene.IsValid() || !scene.isLoaded) return SceneEventProgressStatus.SceneNotLoaded;
            Later(() =>
            {
                UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
                Raise(SceneEventType.UnloadEventCompleted, scene.name);
            });
            return SceneEventProgressStatus.Started;
        }

        void Later(Action run) => pending.Add((Time.frameCount, run));

        void Raise(SceneEventType type, string sceneName) => OnSceneEvent?.Invoke(new SceneEvent
        {
            SceneEventType = type, SceneName = sceneName, ClientId = NetworkManager.ServerClientId,
            ClientsThatCompleted = new List<ulong> { manager.LocalClientId }, ClientsThatTimedOut = new List<ulong>()
        });

        internal void Tick()
        {
            var due = pending.Where(p => p.frame < Time.frameCount).ToList();
            pending.RemoveAll(p => p.frame < Time.frameCount);
            foreach (var p in due) p.run();
        }
    }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public string SceneName;
        public ulong ClientId;
        public List<ulong> ClientsThatCompleted;
        public List<ulong> ClientsThatTimedOut;
    }

    public enum SceneEventType { Load, Unload, Synchronize, ReSynchronize, LoadEventCompleted, UnloadEventCompleted, LoadComplete, UnloadComplete, SynchronizeComplete }
    public enum SceneEventProgressStatus { None, Started, SceneNotLoaded, SceneEventInProgress, InvalidSceneName, ServerOnlyAction }
}
