// Stand-in for FishNet (networking): NetworkConnection, NetworkObject, NetworkBehaviour, the RPC
// attributes, and the RPC router that the weaver's prologue (see stubs/Weaver) calls into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using FishNet.Component.ColliderRollback;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;

namespace FishNet.Connection
{
    /// <summary>A client as the server knows it (ids 0, 1, 2... in connect order), or this client's own.</summary>
    public class NetworkConnection
    {
        public int ClientId { get; }
        internal Link Link;   // the socket of a remote client, on the server; null for a host's own client
        public NetworkConnection(int clientId) { ClientId = clientId; }

        /// <summary>The first spawned object this connection owns (the server's table where the server runs).</summary>
        public NetworkObject FirstObject
        {
            get
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null) return null;
                var objects = nm.ServerManager.Started ? nm.ServerManager.Objects.Values : nm.ClientManager.Objects;
                return objects.FirstOrDefault(o => o != null && o.OwnerId == ClientId);
            }
        }

        /// <summary>The connection a received id stands for: the server's entry, this client's own, or a new one.</summary>
        internal static NetworkConnection Resolve(int id)
        {
            var nm = InstanceFinder.NetworkManager;
            if (nm != null && nm.ServerManager.Started && nm.ServerManager.Clients.TryGetValue(id, out var c)) return c;
            var own = nm?.ClientManager.Connection;
            return own != null && own.ClientId == id ? own : new NetworkConnection(id);
        }
    }
}

namespace FishNet.Object
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ObserversRpcAttribute : Attribute { public bool ExcludeOwner; }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { }

    /// <summary>Marks server-only methods; the stand-in does not guard them.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }

    /// <summary>The networked identity of a spawned hierarchy.</summary>
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Set on the prefab by SpawnablePrefabs.AddObject; public so that clones carry it.</summary>
        public int PrefabId = -1;

        public int ObjectId { get; internal set; } = -1;
        public NetworkConnection Owner { get; internal set; }
        public int OwnerId => Owner == null ? -1 : Owner.ClientId;
        public bool IsServerInitialized { get; internal set; }
        public bool IsClientInitialized { get; internal set; }
        internal bool Sent;   // the server has sent its spawn to the clients (so changes go out too)

        NetworkBehaviour[] _behaviours;
        internal NetworkBehaviour[] Behaviours => _behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true);

        /// <summary>True where this process's started client owns the object.</summary>
        public bool IsOwner
        {
            get
            {
                var c = InstanceFinder.ClientManager;
                return OwnerId >= 0 && c != null && c.Started && c.Connection != null && c.Connection.ClientId == OwnerId;
            }
        }

        public void SetParent(NetworkObject parent) => transform.SetParent(parent == null ? null : parent.transform);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _networkObject;
        SyncBase[] _syncs;

        // Scripts override Awake without calling base: nothing here depends on it.
        public virtual void Awake() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsServerOnlyInitialized => IsServerInitialized && !IsClientInitialized;
        public bool IsServerStarted => InstanceFinder.IsServerStarted;
        public int OwnerId => NetworkObject != null ? NetworkObject.OwnerId : -1;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : null;
        public ServerManager ServerManager => InstanceFinder.ServerManager;
        public ClientManager ClientManager => InstanceFinder.ClientManager;
        public TimeManager TimeManager => InstanceFinder.TimeManager;
        public RollbackManager RollbackManager => InstanceFinder.NetworkManager?.RollbackManager;

        /// <summary>This behaviour's SyncVar/SyncList fields, bound to (behaviour index, field index).</summary>
        internal SyncBase[] Syncs
        {
            get
            {
                if (_syncs != null) return _syncs;
                _syncs = Rpc.SyncFields(GetType()).Select(f => (SyncBase)f.GetValue(this)).ToArray();
                for (int i = 0; i < _syncs.Length; i++) _syncs[i]?.Bind(this, BehaviourIndex, i);
                return _syncs;
            }
        }

        internal int BehaviourIndex => NetworkObject != null ? Array.IndexOf(NetworkObject.Behaviours, this) : -1;

        /// <summary>
        /// Called by the woven start of each RPC method: true when the stand-in runs the body now,
        /// otherwise the call is routed (sent, run elsewhere or dropped) and the body is skipped.
        /// </summary>
        public bool RpcPrologue(string methodName, object[] args)
        {
            if (Rpc.Running) { Rpc.Running = false; return true; }
            Rpc.Route(this, methodName, args);
            return false;
        }
    }

    /// <summary>Where each kind of RPC runs: the rules of DESIGN.md, Network, RPCs.</summary>
    internal static class Rpc
    {
        internal static bool Running;
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static FieldInfo[] SyncFields(Type type)
        {
            if (Fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                list.InsertRange(0, t.GetFields(Declared).Where(f => typeof(SyncBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken));
            return Fields[type] = list.ToArray();
        }

        static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(Declared).FirstOrDefault(x => x.Name == name && x.GetCustomAttributes().Any(a =>
                    a is ServerRpcAttribute || a is ObserversRpcAttribute || a is TargetRpcAttribute));
            return Methods[(type, name)] = m;
        }

        /// <summary>Runs the body: the prologue sees Running and lets it through.</summary>
        static void Run(NetworkBehaviour b, MethodInfo m, object[] args)
        {
            Running = true;
            try { m.Invoke(b, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            finally { Running = false; }
        }

        static byte[] Message(NetworkObject nob, NetworkBehaviour b, string name, object[] args) =>
            Wire.Pack(Msg.Rpc, nob.ObjectId, b.BehaviourIndex, name, args.Length, args);

        internal static void Route(NetworkBehaviour b, string name, object[] args)
        {
            var m = Find(b.GetType(), name);
            var nob = b.NetworkObject;
            var nm = InstanceFinder.NetworkManager;
            if (m == null || nob == null || nm == null) { Debug.LogWarning($"[Network] RPC {name} dropped: no network object or manager"); return; }
            var server = nm.ServerManager;
            var client = nm.ClientManager;
            bool hostClient = client.Started && client.IsHost;

            if (m.GetCustomAttribute<ServerRpcAttribute>() != null)
            {
                if (!client.Started) return;   // only a client calls the server
                if (hostClient) { if (nob.IsServerInitialized) ServerRun(b, m, args, client.Connection); }
                else if (nob.IsClientInitialized) client.Send(Message(nob, b, name, args));
            }
            else if (m.GetCustomAttribute<ObserversRpcAttribute>() is ObserversRpcAttribute observers)
            {
                if (!nob.IsServerInitialized) return;
                int skip = observers.ExcludeOwner ? nob.OwnerId : int.MinValue;
                if (nob.Sent) server.SendToClients(Message(nob, b, name, args), skip);
                if (hostClient && nob.IsClientInitialized && client.Connection.ClientId != skip) Run(b, m, args);
            }
            else
            {
                if (!nob.IsServerInitialized || args.Length == 0 || !(args[0] is NetworkConnection target)) return;
                if (hostClient && target.ClientId == client.Connection.ClientId) { if (nob.IsClientInitialized) Run(b, m, args); }
                else if (nob.Sent && server.Clients.TryGetValue(target.ClientId, out var conn) && conn.Link != null)
                    conn.Link.Send(Message(nob, b, name, args));
            }
        }

        /// <summary>A ServerRpc on the server, from caller: ownership checked, trailing connection set.</summary>
        internal static void ServerRun(NetworkBehaviour b, MethodInfo m, object[] args, NetworkConnection caller)
        {
            if (m.GetCustomAttribute<ServerRpcAttribute>().RequireOwnership && b.OwnerId != caller.ClientId)
            {
                Debug.LogWarning($"[Server] {m.Name} from client {caller.ClientId} dropped: not the owner");
                return;
            }
            var a = Wire.Args(m, args);
            var ps = m.GetParameters();
            if (ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(NetworkConnection)) a[a.Length - 1] = caller;
            Run(b, m, a);
        }

        /// <summary>A ServerRpc that a remote client sent.</summary>
        internal static void ServerReceive(NetworkBehaviour b, string name, object[] args, NetworkConnection caller)
        {
            var m = Find(b.GetType(), name);
            if (m != null && m.GetCustomAttribute<ServerRpcAttribute>() != null) ServerRun(b, m, args, caller);
        }

        /// <summary>An ObserversRpc or TargetRpc that the server sent to this client.</summary>
        internal static void ClientReceive(NetworkBehaviour b, string name, object[] args)
        {
            var m = Find(b.GetType(), name);
            if (m != null && m.GetCustomAttribute<ServerRpcAttribute>() == null) Run(b, m, Wire.Args(m, args));
        }
    }
}
