// Stand-in for FishNet (networking): SyncVar<T> and SyncList<T>. Changes made on the server to a
// spawned object raise OnChange(asServer: true), go to the clients, and raise OnChange(asServer: false)
// there (on a host, on the same object). Before spawn a change is only stored.
using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Transporting;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Only three operations here; FishNet's SyncListOperation also has Insert, RemoveAt and
    /// Complete, and its SyncList offers the matching methods.
    /// </summary>
    public enum SyncListOperation { Add, Set, Clear }

    public abstract class SyncBase
    {
        NetworkBehaviour _behaviour;
        int _behaviourIndex, _index;

        internal void Bind(NetworkBehaviour behaviour, int behaviourIndex, int index)
        {
            _behaviour = behaviour; _behaviourIndex = behaviourIndex; _index = index;
        }

        NetworkObject Nob => _behaviour == null ? null : _behaviour.NetworkObject;

        /// <summary>The server's copy of a spawned object: changes are raised and sent.</summary>
        private protected bool OnServer { get { var n = Nob; return n != null && n.IsServerInitialized; } }

        /// <summary>On a host, the local client has this object too.</summary>
        private protected bool OnHostClient { get { var n = Nob; return n != null && n.IsClientInitialized; } }

        private protected void Send(Msg kind, params object[] values)
        {
            var n = Nob;
            if (n != null && n.Sent) InstanceFinder.ServerManager?.SendToClients(Wire.Pack(kind, n.ObjectId, _behaviourIndex, _index, values));
        }

        internal abstract void WriteState(List<object> into);
        internal abstract void ReadState(Reader r);
        internal abstract void Apply(Reader r);   // a change received from the server
        internal virtual void RaiseInitial() { }
    }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;

        readonly T _initial;
        T _value;

        public SyncVar() : this(default) { }
        public SyncVar(T initialValue) { _initial = _value = initialValue; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T prev = _value;
                _value = value;
                if (!OnServer) return;
                Raise(prev, value, true);
                Send(Msg.SyncVar, value);
                if (OnHostClient) Raise(prev, value, false);
            }
        }

        void Raise(T prev, T next, bool asServer) => Wire.Try(() => OnChange?.Invoke(prev, next, asServer));

        internal override void WriteState(List<object> into) => into.Add(_value);
        internal override void ReadState(Reader r) => _value = (T)Wire.To(r.Next(), typeof(T));

        internal override void Apply(Reader r)
        {
            T prev = _value;
            _value = (T)Wire.To(r.Next(), typeof(T));
            Raise(prev, _value, false);
        }

        internal override void RaiseInitial()
        {
            if (!EqualityComparer<T>.Default.Equals(_value, _initial)) Raise(_initial, _value, false);
        }
    }

    public class SyncList<T> : SyncBase
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);
        public event SyncListChanged OnChange;

        readonly List<T> _list = new List<T>();

        public int Count => _list.Count;

        public T this[int index]
        {
            get => _list[index];
            set
            {
                T old = _list[index];
                _list[index] = value;
                Changed(SyncListOperation.Set, index, old, value);
            }
        }

        public void Add(T item)
        {
            _list.Add(item);
            Changed(SyncListOperation.Add, _list.Count - 1, default, item);
        }

        public void Clear()
        {
            _list.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        void Changed(SyncListOperation op, int index, T oldItem, T newItem)
        {
            if (!OnServer) return;
            Raise(op, index, oldItem, newItem, true);
            Send(Msg.SyncList, (int)op, index, newItem);
            if (OnHostClient) Raise(op, index, oldItem, newItem, false);
        }

        void Raise(SyncListOperation op, int index, T oldItem, T newItem, bool asServer) =>
            Wire.Try(() => OnChange?.Invoke(op, index, oldItem, newItem, asServer));

        internal override void WriteState(List<object> into)
        {
            into.Add(_list.Count);
            foreach (var item in _list) into.Add(item);
        }

        internal override void ReadState(Reader r)
        {
            _list.Clear();
            for (int n = r.Int(); n > 0; n--) _list.Add((T)Wire.To(r.Next(), typeof(T)));
        }

        internal override void Apply(Reader r)
        {
            var op = (SyncListOperation)r.Int();
            int index = r.Int();
            T item = (T)Wire.To(r.Next(), typeof(T)), old = default;
            switch (op)
            {
                case SyncListOperation.Add: _list.Add(item); break;
                case SyncListOperation.Clear: _list.Clear(); break;
                case SyncListOperation.Set: old = _list[index]; _list[index] = item; break;
                default: return;
            }
            Raise(op, index, old, item, false);
        }
    }
}
