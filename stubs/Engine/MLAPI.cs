// Stand-in for MLAPI, the game's netcode: a NetworkManager that hosts one guest or joins a host over a
// loopback TCP port, named messages that go both ways, and the buffers, writer and reader that fill
// them. Messages are handed to the registered handlers on the main thread, during the frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace MLAPI
{
    public class NetworkManager : MonoBehaviour
    {
        private const ulong GUEST_CLIENT_ID = 1;

        private readonly ConcurrentQueue<(string name, ulong sender, byte[] payload)> m_inbox = new();
        private TcpListener m_listener;
        private volatile TcpClient m_peer;
        private readonly object m_sendLock = new object();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong ServerClientId => 0;

        private void Awake() => Singleton = this;

        /// <summary>Hosts the session on 127.0.0.1:port and takes one guest.</summary>
        public void StartHost(int port)
        {
            // Unlike MLAPI, which serves many clients, this host takes a single guest: the
            // listener stops once that guest is accepted, and the guest always gets client id 1.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            IsListening = IsServer = IsConnectedClient = true;
            new Thread(() =>
            {
                try
                {
                    var guest = m_listener.AcceptTcpClient();
                    m_listener.Stop();
                    Receive(guest, GUEST_CLIENT_ID);
                }
                catch (Exception) { /* stopped */ }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the host on 127.0.0.1:port as the one guest, waiting for the host to come up.</summary>
        public void StartClient(int port)
        {
            IsListening = true;
            new Thread(() =>
            {
                while (m_CachedPtr != IntPtr.Zero)
                {
                    var host = new TcpClient();
                    try { host.Connect(IPAddress.Loopback, port); }
                    catch (SocketException) { host.Dispose(); Thread.Sleep(500); continue; }
                    Receive(host, ServerClientId);
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        private void Receive(TcpClient peer, ulong sender)
        {
            m_peer = peer;
            if (!IsServer) IsConnectedClient = true;
            Console.WriteLine($"[MLAPI] {(IsServer ? "guest joined" : "joined the host")}");
            try
            {
                var reader = new BinaryReader(peer.GetStream());
                while (true)
                {
                    var name = reader.ReadString();
                    m_inbox.Enqueue((name, sender, reader.ReadBytes(reader.ReadInt32())));
                }
            }
            catch (Exception) { /* the peer left */ }
            m_peer = null;
            if (!IsServer) IsConnectedClient = false;
            Console.WriteLine("[MLAPI] peer left");
        }

        internal void Send(string name, ulong clientId, byte[] payload)
        {
            var peer = m_peer;
            // The one peer is the host for a guest and the guest for the host.
            if (peer == null || clientId != (IsServer ? GUEST_CLIENT_ID : ServerClientId)) return;
            lock (m_sendLock)
            {
                var writer = new BinaryWriter(peer.GetStream());
                writer.Write(name);
                writer.Write(payload.Length);
                writer.Write(payload);
                writer.Flush();
            }
        }

        private void Update()
        {
            while (m_inbox.TryDequeue(out var message))
                Messaging.CustomMessagingManager.Dispatch(message.name, message.sender, message.payload);
        }

        private void OnDestroy()
        {
            try { m_listener?.Stop(); m_peer?.Close(); } catch (Exception) { }
            if (Singleton == this) Singleton = null;
        }
    }
}

namespace MLAPI.Messaging
{
    public static class CustomMessagingManager
    {
        public sealed class HandleNamedMessageDelegate
        {
            private readonly Action<ulong, Il2CppSystem.IO.Stream> m_action;
            private HandleNamedMessageDelegate(Action<ulong, Il2CppSystem.IO.Stream> action) { m_action = action; }
            public static implicit operator HandleNamedMessageDelegate(Action<ulong, Il2CppSystem.IO.Stream> action) => new(action);
            public void Invoke(ulong sender, Il2CppSystem.IO.Stream payload) => m_action(sender, payload);
        }

        private static readonly Dictionary<string, HandleNamedMessageDelegate> s_handlers = new();

        public static void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => s_handlers[name] = callback;

        public static void SendNamedMessage(string name, ulong clientId, Il2CppSystem.IO.Stream stream, Transports.NetworkChannel channel)
        {
            var net = NetworkManager.Singleton ?? throw new InvalidOperationException("No NetworkManager is running.");
            // The channel argument is ignored. Every message goes in order over the one TCP
            // stream, whatever channel MLAPI would have used.
            net.Send(name, clientId, stream.Data.ToArray());
        }

        // A message nobody registered for is dropped, as the netcode does.
        internal static void Dispatch(string name, ulong sender, byte[] payload)
        {
            if (!s_handlers.TryGetValue(name, out var handler)) return;
            var stream = new Il2CppSystem.IO.Stream();
            stream.Data.Write(payload, 0, payload.Length);
            stream.Data.Position = 0;
            handler.Invoke(sender, stream);
        }
    }
}

namespace MLAPI.Transports
{
    public enum NetworkChannel : byte { Internal, TimeSync, ReliableRpc, UnreliableRpc }
}

namespace MLAPI.Serialization.Pooled
{
    public sealed class PooledNetworkBuffer : Il2CppSystem.IO.Stream
    {
        /// <summary>
        /// Each call makes a new buffer, and Dispose does nothing. MLAPI instead takes buffers from
        /// a pool and returns them on Dispose.
        /// </summary>
        public static PooledNetworkBuffer Get() => new PooledNetworkBuffer();
    }
}

namespace MLAPI.Serialization
{
    public class NetworkWriter
    {
        private readonly BinaryWriter m_writer;
        public NetworkWriter(Il2CppSystem.IO.Stream stream) { m_writer = new BinaryWriter(stream.Data, Encoding.UTF8, true); }

        public void WriteByte(byte value) => m_writer.Write(value);
        public void WriteUInt32(uint value) => m_writer.Write(value);

        public void WriteString(string s, bool oneByteChars)
        {
            m_writer.Write((uint)s.Length);
            foreach (var c in s)
                if (oneByteChars) m_writer.Write((byte)c); else m_writer.Write((ushort)c);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader m_reader;
        public NetworkReader(Il2CppSystem.IO.Stream stream) { m_reader = new BinaryReader(stream.Data, Encoding.UTF8, true); }

        public byte ReadByteDirect() => m_reader.ReadByte();
        public uint ReadUInt32() => m_reader.ReadUInt32();

        public StringBuilder ReadString(bool oneByteChars)
        {
            var length = m_reader.ReadUInt32();
            var builder = new StringBuilder((int)length);
            for (var i = 0; i < length; i++)
                builder.Append(oneByteChars ? (char)m_reader.ReadByte() : (char)m_reader.ReadUInt16());
            return builder;
        }
    }
}
