// Stand-in for FishNet (networking): the server side. Listens with TCP on 127.0.0.1, numbers the
// clients, spawns and despawns objects, and runs what clients send (ServerRpcs, owner transforms,
// broadcasts). Everything here runs on the game loop thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        readonly NetworkManager _nm;
        TcpListener _listener;
        int _nextClientId, _nextObjectId;
        readonly Dictionary<string, (Type type, Action<NetworkConnection, object> handler)> _broadcasts =
            new Dictionary<string, (Type, Action<NetworkConnection, object>)>();

        internal readonly SortedDictionary<int, NetworkObject> Objects = new SortedDictionary<int, NetworkObject>();
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public bool Started { get; private set; }
        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        internal ServerManager(NetworkManager nm) { _nm = nm; }

        void Raise(LocalConnectionState state) =>
            Wire.Try(() => OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(state)));

        public bool StartConnection()
        {
            if (Started) return false;
            Raise(LocalConnectionState.Starting);
            ushort port = _nm.TransportManager.Transport.GetPort();
            try
            {
                // Listens on the loopback address only, so only this machine's clients can
                // connect; FishNet's transports bind to a configurable address.
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Server] cannot listen on port {port}: {e.Message}");
                _listener = null;
                Raise(LocalConnectionState.Stopped);
                return false;
            }
            Started = true;
            var listener = _listener;
            new Thread(() =>
            {
                try { while (true) { var tcp = listener.AcceptTcpClient(); EngineLoop.Post(() => Accept(listener, tcp)); } }
                catch (Exception) { }   // the listener was stopped
            }) { IsBackground = true, Name = "FishNet accept" }.Start();
            Debug.Log($"[Server] listening on port {port}");
            Raise(LocalConnectionState.Started);
            return true;
        }

        /// <summary>Stops the server: every object is despawned, every client dropped; a host's own client stops too.</summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            // sendDisconnectMessage is ignored here and sockets are just closed, whereas FishNet
            // can first tell the clients they are being disconnected.
            if (!Started) return false;
            foreach (var nob in Objects.Values.ToList()) Despawn(nob);
            CloseSockets();
            Clients.Clear();
            Started = false;
            Debug.Log("[Server] stopped");
            Raise(LocalConnectionState.Stopped);
            if (_nm.ClientManager.IsHost) _nm.ClientManager.StopConnection();
            return true;
        }

        internal void CloseSockets()
        {
            try { _listener?.Stop(); } catch (Exception) { }
            _listener = null;
            foreach (var c in Clients.Values) c.Link?.Close();
        }

        void Accept(TcpListener listener, TcpClient tcp)
        {
            if (listener != _listener) { tcp.Close(); return; }
            var conn = new NetworkConnection(_nextClientId++);
            conn.Link = new Link(tcp, data => Receive(conn, data), () => Drop(conn));
            Add(conn);
        }

        internal NetworkConnection AddLocalClient()
        {
            var conn = new NetworkConnection(_nextClientId++);
            Add(conn);
            return conn;
        }

        /// <summary>A new client: a remote one is told its id, then given the spawned objects.</summary>
        void Add(NetworkConnection conn)
        {
            Clients[conn.ClientId] = conn;
            if (conn.Link != null)
            {
                conn.Link.Send(Wire.Pack(Msg.Welcome, conn.ClientId));
                foreach (var nob in Objects.Values) if (nob != null && nob.Sent) conn.Link.Send(SpawnMessage(nob));
            }
            Debug.Log($"[Server] client {conn.ClientId} connected");
            Wire.Try(() => OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started)));
        }

        /// <summary>A client left: it is forgotten and what it owned is despawned.</summary>
        internal void Drop(NetworkConnection conn)
        {
            if (!Clients.TryGetValue(conn.ClientId, out var known) || known != conn) return;
            Clients.Remove(conn.ClientId);
            conn.Link?.Close();
            Debug.Log($"[Server] client {conn.ClientId} disconnected");
            Wire.Try(() => OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped)));
            foreach (var nob in Objects.Values.Where(o => o.OwnerId == conn.ClientId).ToList()) Despawn(nob);
        }

        /// <summary>Sends to every remote client, except the one with id exceptClientId.</summary>
        internal void SendToClients(byte[] data, int exceptClientId = int.MinValue)
        {
            foreach (var c in Clients.Values)
                if (c.Link != null && c.ClientId != exceptClientId) c.Link.Send(data);
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            var nob = go == null ? null : go.GetComponent<NetworkObject>();
            if (!Started || nob == null || nob.IsServerInitialized)
            {
                Debug.LogWarning("[Server] Spawn ignored: server not started, no NetworkObject, or already spawned");
                return;
            }
            // Object ids count up from 0 and are never reused here; FishNet hands out ids from a
            // cache of free ones.
            nob.ObjectId = _nextObjectId++;
            nob.Owner = ownerConnection;
            Objects[nob.ObjectId] = nob;
            foreach (var b in nob.Behaviours) _ = b.Syncs;
            nob.IsServerInitialized = true;
            foreach (var b in nob.Behaviours) Wire.Try(b.OnStartServer);
            if (!nob.IsServerInitialized) return;   // despawned while starting
            Debug.Log($"[Server] spawned {go.name} as object {nob.ObjectId}, owner {nob.OwnerId}");
            if (nob.PrefabId < 0) Debug.LogWarning($"[Server] {go.name} is not a registered prefab: clients will not see it");
            else { nob.Sent = true; SendToClients(SpawnMessage(nob)); }
            var client = _nm.ClientManager;
            if (client.IsHost && client.Started) client.StartObject(nob);
        }

        byte[] SpawnMessage(NetworkObject nob)
        {
            var values = new List<object> { nob.ObjectId, nob.PrefabId, nob.OwnerId, nob.transform.position, nob.transform.rotation };
            foreach (var b in nob.Behaviours) foreach (var s in b.Syncs) s?.WriteState(values);
            return Wire.Pack(Msg.Spawn, values.ToArray());
        }

        internal void Despawn(NetworkObject nob)
        {
            if (ReferenceEquals(nob, null)) return;
            if (nob == null) { Objects.Remove(nob.ObjectId); return; }   // destroyed without a despawn
            if (!nob.IsServerInitialized) return;
            _nm.ClientManager.StopObject(nob);
            foreach (var b in nob.Behaviours) Wire.Try(b.OnStopServer);
            nob.IsServerInitialized = false;
            Objects.Remove(nob.ObjectId);
            if (nob.Sent) SendToClients(Wire.Pack(Msg.Despawn, nob.ObjectId));
            nob.Sent = false;
            UnityEngine.Object.Destroy(nob.gameObject);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true)
            where T : struct, IBroadcast
        {
            // requireAuthentication is ignored and no client is ever authenticated, so any
            // client's broadcast reaches the handler; FishNet drops broadcasts from
            // unauthenticated clients when it is true. The channel passed to the handler is always
            // Reliable.
            string key = typeof(T).FullName;
            Action<NetworkConnection, object> call = (c, o) => handler(c, (T)o, Channel.Reliable);
            _broadcasts[key] = _broadcasts.TryGetValue(key, out var had) ? (typeof(T), had.handler + call) : (typeof(T), call);
        }

        internal void ReceiveBroadcast(NetworkConnection from, string typeName, object message)
        {
            if (_broadcasts.TryGetValue(typeName, out var b)) Wire.Try(() => b.handler(from, message));
        }

        /// <summary>A message from a remote client.</summary>
        void Receive(NetworkConnection conn, byte[] data)
        {
            if (!Started) return;
            var r = new Reader(data);
            switch (r.Kind)
            {
                case Msg.Rpc:
                {
                    int id = r.Int(), behaviour = r.Int();
                    string name = (string)r.Next();
                    var args = r.Many(r.Int());
                    if (Objects.TryGetValue(id, out var nob) && behaviour >= 0 && behaviour < nob.Behaviours.Length)
                        Rpc.ServerReceive(nob.Behaviours[behaviour], name, args, conn);
                    break;
                }
                case Msg.Transform:
                {
                    int id = r.Int();
                    if (!Objects.TryGetValue(id, out var nob) || nob.OwnerId != conn.ClientId) break;
                    nob.transform.position = (Vector3)r.Next();
                    nob.transform.rotation = (Quaternion)r.Next();
                    SendToClients(data, conn.ClientId);
                    break;
                }
                case Msg.Broadcast:
                {
                    string typeName = (string)r.Next();
                    if (!_broadcasts.TryGetValue(typeName, out var b)) break;
                    object message = Activator.CreateInstance(b.type);
                    foreach (var f in Wire.Fields(b.type)) f.SetValue(message, Wire.To(r.Next(), f.FieldType));
                    ReceiveBroadcast(conn, typeName, message);
                    break;
                }
            }
        }
    }
}
