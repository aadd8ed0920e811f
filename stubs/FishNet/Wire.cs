// Stand-in for FishNet (networking): the TCP transport's wire. Each message is a length-prefixed frame
// holding a kind and a run of tagged values; sockets are read on background threads and every message
// and every close is handed to the game loop with EngineLoop.Post.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using FishNet.Connection;

namespace FishNet.Transporting
{
    internal enum Msg { Welcome, Spawn, Despawn, SyncVar, SyncList, Rpc, Transform, Broadcast }

    internal static class Wire
    {
        const byte Null = 0, Int = 1, UInt = 2, Float = 3, Bool = 4, Str = 5, Vec = 6, Quat = 7, Conn = 8;

        /// <summary>A message: its kind, then the values; a nested object[] is written item by item.</summary>
        public static byte[] Pack(Msg kind, params object[] values)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Put(w, (int)kind);
            foreach (var v in values)
            {
                if (v is object[] many) foreach (var x in many) Put(w, x);
                else Put(w, v);
            }
            return ms.ToArray();
        }

        static void Put(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write(Null); break;
                case Enum e: w.Write(Int); w.Write(Convert.ToInt32(e)); break;
                case int i: w.Write(Int); w.Write(i); break;
                case uint u: w.Write(UInt); w.Write(u); break;
                case float f: w.Write(Float); w.Write(f); break;
                // A double is narrowed to a float and read back as a float; FishNet writes doubles
                // at full width.
                case double d: w.Write(Float); w.Write((float)d); break;
                case bool b: w.Write(Bool); w.Write(b); break;
                case string s: w.Write(Str); w.Write(s); break;
                case Vector3 p: w.Write(Vec); w.Write(p.x); w.Write(p.y); w.Write(p.z); break;
                case Quaternion q: w.Write(Quat); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case NetworkConnection c: w.Write(Conn); w.Write(c.ClientId); break;
                // Only the tagged types above can be sent; FishNet also serializes custom structs
                // and classes through generated writers.
                default: throw new NotSupportedException($"FishNet stand-in cannot send a {v.GetType().Name}");
            }
        }

        public static object Get(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case Null: return null;
                case Int: return r.ReadInt32();
                case UInt: return r.ReadUInt32();
                case Float: return r.ReadSingle();
                case Bool: return r.ReadBoolean();
                case Str: return r.ReadString();
                case Vec: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Quat: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Conn: return NetworkConnection.Resolve(r.ReadInt32());
                default: throw new InvalidDataException("bad value tag");
            }
        }

        /// <summary>Converts a received value to the field's or parameter's type (enums come as int).</summary>
        public static object To(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t.IsEnum) return Enum.ToObject(t, v);
            return Convert.ChangeType(v, t);
        }

        /// <summary>A struct broadcast's public fields, in declaration order.</summary>
        public static FieldInfo[] Fields(Type t) =>
            t.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();

        public static object[] Args(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            var a = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                a[i] = i < args.Length ? To(args[i], ps[i].ParameterType) : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
            return a;
        }

        internal static void Try(Action action)
        {
            try { action(); } catch (Exception e) { Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
        }
    }

    /// <summary>Reads one received message value by value.</summary>
    internal sealed class Reader
    {
        readonly BinaryReader _r;
        public readonly Msg Kind;
        public Reader(byte[] data) { _r = new BinaryReader(new MemoryStream(data)); Kind = (Msg)(int)Next(); }
        public object Next() => Wire.Get(_r);
        public int Int() => (int)Next();
        public object[] Many(int n) { var a = new object[n]; for (int i = 0; i < n; i++) a[i] = Next(); return a; }
    }

    /// <summary>One TCP connection: frames out synchronously, frames in on a background thread.</summary>
    internal sealed class Link
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        readonly object _writeLock = new object();
        volatile bool _closed;

        public Link(TcpClient tcp, Action<byte[]> onMessage, Action onClosed)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            new Thread(() => ReadLoop(onMessage, onClosed)) { IsBackground = true, Name = "FishNet link" }.Start();
        }

        void ReadLoop(Action<byte[]> onMessage, Action onClosed)
        {
            try
            {
                var r = new BinaryReader(_stream);
                while (!_closed)
                {
                    int n = r.ReadInt32();
                    byte[] data = r.ReadBytes(n);
                    if (data.Length < n) break;
                    EngineLoop.Post(() => { if (!_closed) onMessage(data); });
                }
            }
            catch (Exception) { }
            EngineLoop.Post(() => { if (_closed) return; Close(); onClosed(); });
        }

        public void Send(byte[] payload)
        {
            if (_closed) return;
            var frame = new byte[payload.Length + 4];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);   // little-endian, as BinaryReader reads it
            payload.CopyTo(frame, 4);
            try { lock (_writeLock) _stream.Write(frame, 0, frame.Length); }
            catch (Exception) { }   // the read loop notices the broken socket and reports the close
        }

        public void Close()
        {
            _closed = true;
            try { _tcp.Close(); } catch (Exception) { }
        }
    }
}
