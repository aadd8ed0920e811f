// Stand-in for FishNet (networking): the client side. A remote client connects with TCP to
// 127.0.0.1 (only "localhost" and 127.x are reachable), is Started once the server told it its id,
// and keeps its own copies of the spawned objects. A host's own client joins the server in process
// and shares the server's objects.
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

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        readonly NetworkManager _nm;
        readonly SortedDictionary<int, NetworkObject> _objects = new SortedDictionary<int, NetworkObject>();
        Link _link;
        bool _connecting;
        int _attempt;

        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; }
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        /// <summary>This client is the host's own, joined in process to the server here.</summary>
        internal bool IsHost { get; private set; }
        internal IEnumerable<NetworkObject> Objects => IsHost ? _nm.ServerManager.Objects.Values : _objects.Values;

        internal ClientManager(NetworkManager nm) { _nm = nm; }

        void Raise(LocalConnectionState state) =>
            Wire.Try(() => OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state)));

        public bool StartConnection(string address)
        {
            if (Started || _connecting) return false;
            ushort port = _nm.TransportManager.Transport.GetPort();
            Raise(LocalConnectionState.Starting);
            var server = _nm.ServerManager;
            if (server.Started)
            {
                IsHost = true;
                Started = true;
                Connection = server.AddLocalClient();
                Debug.Log($"[Client] connected as {Connection.ClientId} (host)");
                foreach (var nob in server.Objects.Values.ToList()) StartObject(nob);
                Raise(LocalConnectionState.Started);
                return true;
            }
            _connecting = true;
            int attempt = ++_attempt;
            Debug.Log($"[Client] connecting to {address}:{port}");
            bool reachable = address == "localhost" || (address != null && address.StartsWith("127."));
            if (!reachable) { EngineLoop.Post(() => Connected(attempt, null)); return true; }
            new Thread(() =>
            {
                TcpClient tcp = new TcpClient();
                try { tcp.Connect(IPAddress.Loopback, port); }
                catch (Exception) { tcp.Dispose(); tcp = null; }
                EngineLoop.Post(() => Connected(attempt, tcp));
            }) { IsBackground = true, Name = "FishNet connect" }.Start();
            return true;
        }

        void Connected(int attempt, TcpClient tcp)
        {
            if (attempt != _attempt || !_connecting) { tcp?.Close(); return; }
            if (tcp == null) { Failed(); return; }
            _link = new Link(tcp, Receive, Lost);
        }

        void Failed()
        {
            _connecting = false;
            CloseSockets();
            Debug.Log("[Client] connection failed");
            Raise(LocalConnectionState.Stopped);
        }

        void Lost()
        {
            if (Started) { Debug.Log("[Client] lost the server"); StopConnection(); }
            else if (_connecting) Failed();
        }

        /// <summary>Stops this client: its copies of the objects go (a host's stop their client side) and it leaves the server.</summary>
        public bool StopConnection()
        {
            if (!Started && !_connecting) return false;
            _attempt++;
            _connecting = false;
            var conn = Connection;
            bool wasHost = IsHost;
            if (IsHost)
            {
                foreach (var nob in Objects.ToList()) StopObject(nob);
                IsHost = false;
            }
            else
            {
                CloseSockets();
                foreach (var nob in _objects.Values.ToList())
                {
                    StopObject(nob);
                    if (nob != null) UnityEngine.Object.Destroy(nob.gameObject);
                }
                _objects.Clear();
            }
            bool wasStarted = Started;
            Started = false;
            Connection = null;
            if (wasHost && conn != null && _nm.ServerManager.Started) _nm.ServerManager.Drop(conn);
            Debug.Log("[Client] stopped");
            // Only Stopped is raised on the way down. FishNet's transports raise Stopping before
            // it.
            Raise(LocalConnectionState.Stopped);
            return wasStarted;
        }

        internal void CloseSockets()
        {
            _link?.Close();
            _link = null;
        }

        /// <summary>
        /// channel is ignored. A remote client's message goes over its single TCP link and a host's
        /// is handed over in process, so Unreliable messages still arrive, and in order, unlike on
        /// FishNet's unreliable channel.
        /// </summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning($"[Client] broadcast {typeof(T).Name} dropped: not connected"); return; }
            if (IsHost) _nm.ServerManager.ReceiveBroadcast(Connection, typeof(T).FullName, message);
            else Send(Wire.Pack(Msg.Broadcast, typeof(T).FullName, Wire.Fields(typeof(T)).Select(f => f.GetValue(message)).ToArray()));
        }

        internal void Send(byte[] data) => _link?.Send(data);

        /// <summary>The object starts on this client: OnStartClient, then OnChange for each SyncVar away from its initial value.</summary>
        internal void StartObject(NetworkObject nob)
        {
            if (nob == null || nob.IsClientInitialized) return;
            nob.IsClientInitialized = true;
            foreach (var b in nob.Behaviours) Wire.Try(b.OnStartClient);
            foreach (var b in nob.Behaviours) foreach (var s in b.Syncs) s?.RaiseInitial();
        }

        internal void StopObject(NetworkObject nob)
        {
            if (nob == null || !nob.IsClientInitialized) return;
            foreach (var b in nob.Behaviours) Wire.Try(b.OnStopClient);
            nob.IsClientInitialized = false;
        }

        /// <summary>A message from the server.</summary>
        void Receive(byte[] data)
        {
            var r = new Reader(data);
            if (r.Kind == Msg.Welcome)
            {
                Connection = new NetworkConnection(r.Int());
                _connecting = false;
                Started = true;
                Debug.Log($"[Client] connected as {Connection.ClientId}");
                Raise(LocalConnectionState.Started);
                return;
            }
            if (!Started) return;
            int id = r.Int();
            _objects.TryGetValue(id, out var nob);
            switch (r.Kind)
            {
                case Msg.Spawn: Spawn(id, r); break;
                case Msg.Despawn:
                    if (nob == null) break;
                    _objects.Remove(id);
                    StopObject(nob);
                    UnityEngine.Object.Destroy(nob.gameObject);
                    break;
                case Msg.SyncVar:
                case Msg.SyncList:
                {
                    if (nob == null) break;
                    int behaviour = r.Int(), field = r.Int();
                    nob.Behaviours[behaviour].Syncs[field].Apply(r);
                    break;
                }
                case Msg.Rpc:
                {
                    int behaviour = r.Int();
                    string name = (string)r.Next();
                    var args = r.Many(r.Int());
                    if (nob != null) Rpc.ClientReceive(nob.Behaviours[behaviour], name, args);
                    break;
                }
                case Msg.Transform:
                    if (nob == null) break;
                    // The received pose is applied at once, whereas FishNet's NetworkTransform
                    // interpolates toward it over later ticks.
                    nob.transform.position = (Vector3)r.Next();
                    nob.transform.rotation = (Quaternion)r.Next();
                    break;
            }
        }

        void Spawn(int id, Reader r)
        {
            int prefabId = r.Int(), ownerId = r.Int();
            var position = (Vector3)r.Next();
            var rotation = (Quaternion)r.Next();
            var prefab = _nm.SpawnablePrefabs.GetObject(prefabId);
            if (prefab == null) { Debug.LogError($"[Client] spawn of unknown prefab {prefabId}"); return; }
            var go = UnityEngine.Object.Instantiate(prefab.gameObject, position, rotation);
            var nob = go.GetComponent<NetworkObject>();
            nob.ObjectId = id;
            nob.Owner = ownerId < 0 ? null : NetworkConnection.Resolve(ownerId);
            _objects[id] = nob;
            foreach (var b in nob.Behaviours) foreach (var s in b.Syncs) s?.ReadState(r);
            StartObject(nob);
        }
    }
}
