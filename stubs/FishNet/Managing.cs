// Stand-in for FishNet (networking): InstanceFinder, NetworkManager and the small managers around it
// (transport port, prefab ids, ticks, collider rollback), and the transport's state types.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;

namespace FishNet
{
    /// <summary>Finds the process's one NetworkManager (set by its Awake) and its managers.</summary>
    public static class InstanceFinder
    {
        static NetworkManager _networkManager;
        public static NetworkManager NetworkManager
        {
            // Null until a NetworkManager's Awake sets it here; FishNet's InstanceFinder looks one
            // up itself when none is cached.
            get => _networkManager == null ? null : _networkManager;
            internal set => _networkManager = value;
        }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TransportManager TransportManager => NetworkManager?.TransportManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public static bool IsClientStarted => ClientManager != null && ClientManager.Started;
    }
}

namespace FishNet.Managing
{
    /// <summary>The scene's network object: one process is its server, its client or both (host).</summary>
    public class NetworkManager : MonoBehaviour
    {
        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TransportManager TransportManager { get; private set; }
        public TimeManager TimeManager { get; private set; }
        public FishNet.Component.ColliderRollback.RollbackManager RollbackManager { get; private set; }
        public FishNet.Managing.Object.PrefabObjects SpawnablePrefabs { get; private set; }

        private void Awake()
        {
            TransportManager = new TransportManager();
            TimeManager = new TimeManager();
            RollbackManager = new FishNet.Component.ColliderRollback.RollbackManager();
            SpawnablePrefabs = new FishNet.Managing.Object.PrefabObjects();
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            InstanceFinder.NetworkManager = this;
            EngineLoop.Quitting += CloseSockets;
        }

        private void OnDestroy()
        {
            EngineLoop.Quitting -= CloseSockets;
            CloseSockets();
            if (ReferenceEquals(InstanceFinder.NetworkManager, this)) InstanceFinder.NetworkManager = null;
        }

        private void CloseSockets()
        {
            ServerManager?.CloseSockets();
            ClientManager?.CloseSockets();
        }
    }
}

namespace FishNet.Managing.Transporting
{
    public class TransportManager
    {
        public FishNet.Transporting.Transport Transport { get; } = new FishNet.Transporting.Transport();
    }
}

namespace FishNet.Managing.Object
{
    /// <summary>The spawnable prefabs: each gets an id (its index here) stored on its NetworkObject.</summary>
    public class PrefabObjects
    {
        readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        public void AddObject(NetworkObject networkObject, bool asServer = true, bool asClient = true)
        {
            if (networkObject == null || _prefabs.Contains(networkObject)) return;
            networkObject.PrefabId = _prefabs.Count;
            _prefabs.Add(networkObject);
        }

        public NetworkObject GetObject(int prefabId) =>
            prefabId >= 0 && prefabId < _prefabs.Count ? _prefabs[prefabId] : null;
    }
}

namespace FishNet.Managing.Timing
{
    /// <summary>Ticks follow the loop's time at TickRate per second; loopback has no latency.</summary>
    public class TimeManager
    {
        /// <summary>
        /// Fixed at 60 here; FishNet's TimeManager takes its tick rate from a setting.
        /// </summary>
        public ushort TickRate { get; } = 60;
        /// <summary>
        /// Derived from Time.time, e.g. 2.5 s gives tick 150, rather than counted by FishNet's own
        /// tick loop.
        /// </summary>
        public uint Tick => (uint)(Time.time * TickRate);
        public EstimatedTick LastPacketTick { get; }
        public TimeManager() { LastPacketTick = new EstimatedTick(this); }
        public PreciseTick GetPreciseTick(uint tick) => new PreciseTick(tick);
    }

    public class EstimatedTick
    {
        readonly TimeManager _timeManager;
        internal EstimatedTick(TimeManager timeManager) { _timeManager = timeManager; }
        /// <summary>
        /// Always the local tick here, so no latency is modeled; FishNet estimates this tick from
        /// received packets.
        /// </summary>
        public uint Value() => _timeManager.Tick;
    }

    public struct PreciseTick
    {
        public uint Tick;
        public PreciseTick(uint tick) { Tick = tick; }
    }
}

namespace FishNet.Component.ColliderRollback
{
    public enum RollbackPhysicsType { Physics }

    /// <summary>Nothing to undo: on loopback the server already sees what the client saw.</summary>
    public class RollbackManager
    {
        /// <summary>
        /// Empty in this stub, like Return; FishNet's RollbackManager moves rollback colliders back
        /// to where they were at the given tick, and Return restores them.
        /// </summary>
        public void Rollback(Scene scene, Vector3 origin, Vector3 normalizedDirection, float distance,
            FishNet.Managing.Timing.PreciseTick pt, RollbackPhysicsType physicsType, bool asOwnerAndClientHost = false) { }
        public void Return() { }
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    /// <summary>The TCP transport's settings: the port servers listen on and clients connect to.</summary>
    public class Transport
    {
        ushort _port = 7770;
        public void SetPort(ushort port) => _port = port;
        public ushort GetPort() => _port;
    }

    /// <summary>
    /// Only Reliable exists here; FishNet's Channel also has Unreliable.
    /// </summary>
    public enum Channel { Reliable }
    public enum LocalConnectionState { Stopped, Starting, Started }
    public enum RemoteConnectionState { Stopped, Started }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public ServerConnectionStateArgs(LocalConnectionState state) { ConnectionState = state; }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public ClientConnectionStateArgs(LocalConnectionState state) { ConnectionState = state; }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public RemoteConnectionStateArgs(RemoteConnectionState state) { ConnectionState = state; }
    }
}
