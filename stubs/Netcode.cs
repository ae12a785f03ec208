// Small working replacement for Unity Netcode's named messages, on loopback TCP: a host and the
// clients that connect to it carry each message's name and bytes, and the receiving side hands
// them to the handler registered under that name, on the main thread in NetworkManager's Update.
// Unity.Collections' Allocator is here too, for FastBufferWriter.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced
    }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int length;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            length = 0;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            size = size < 0 ? value.Length : size;
            if (length + size > buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            Buffer.BlockCopy(value, offset, buffer, length, size);
            length += size;
        }

        internal byte[] ToArray()
        {
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(buffer, 0, bytes, 0, length);
            return bytes;
        }

        public void Dispose()
        {
            buffer = null;
        }
    }

    public struct FastBufferReader
    {
        private readonly byte[] data;

        internal FastBufferReader(byte[] data)
        {
            this.data = data;
            Position = 0;
        }

        public int Length
        {
            get { return data.Length; }
        }

        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            if (Position + bytesToRead > data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            Buffer.BlockCopy(data, Position, value, offset, bytesToRead);
            Position += bytesToRead;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager network;

        internal CustomMessagingManager(NetworkManager network)
        {
            this.network = network;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            Handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            Handlers.Remove(name);
        }

        // From a client, clientId 0 is the host.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            network.Send(clientId, messageName, messageStream.ToArray());
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        // Open connections by the id of the other end: a host's clients, or a client's host as 0.
        private readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();
        // A new inbox each session, so that a closed session's readers can't reach the next one.
        // A message without a name says that its sender's connection ended.
        private ConcurrentQueue<(ulong sender, string name, byte[] data)> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private TcpListener listener;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        // The port that a host listens on, for one started on port 0.
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                lock (peers)
                {
                    return IsServer ? new[] { LocalClientId }.Concat(peers.Keys).ToList() : new List<ulong>();
                }
            }
        }

        // The first manager is the Singleton; another is reached only through its own reference.
        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        public bool StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Begin(true, 0);
            TcpListener listening = listener;
            var queue = inbox;
            new Thread(() =>
            {
                // Each client learns its id, the next one, before anything else is sent to it.
                try
                {
                    for (ulong id = 1; ; id++)
                    {
                        TcpClient client = listening.AcceptTcpClient();
                        new BinaryWriter(client.GetStream()).Write(id);
                        lock (peers)
                        {
                            peers[id] = client;
                        }
                        Receive(id, client, queue);
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        // False when nothing listens on the port.
        public bool StartClient(int port)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                return false;
            }
            Begin(false, new BinaryReader(client.GetStream()).ReadUInt64());
            lock (peers)
            {
                peers[0] = client;
            }
            IsConnectedClient = true;
            Receive(0, client, inbox);
            return true;
        }

        public void Shutdown()
        {
            listener?.Stop();
            lock (peers)
            {
                foreach (TcpClient client in peers.Values)
                {
                    client.Close();
                }
                peers.Clear();
            }
            IsServer = false;
            IsConnectedClient = false;
            CustomMessagingManager = null;
        }

        private void Begin(bool isServer, ulong localClientId)
        {
            IsServer = isServer;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        }

        internal void Send(ulong to, string name, byte[] data)
        {
            // A message to oneself goes through one's own handlers, as on a host that is also a client.
            if (to == LocalClientId)
            {
                inbox.Enqueue((to, name, data));
                return;
            }
            TcpClient client;
            lock (peers)
            {
                if (!peers.TryGetValue(to, out client))
                {
                    return;
                }
            }
            try
            {
                var writer = new BinaryWriter(client.GetStream());
                writer.Write(name);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
            catch (IOException)
            {
                // The other end has gone; its reader reports that.
            }
        }

        private static void Receive(ulong sender, TcpClient client, ConcurrentQueue<(ulong, string, byte[])> queue)
        {
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(client.GetStream());
                    while (true)
                    {
                        string name = reader.ReadString();
                        int length = reader.ReadInt32();
                        byte[] data = reader.ReadBytes(length);
                        if (data.Length < length)
                        {
                            break;
                        }
                        queue.Enqueue((sender, name, data));
                    }
                }
                catch (Exception)
                {
                    // The connection ended or was closed here.
                }
                queue.Enqueue((sender, null, null));
            }) { IsBackground = true }.Start();
        }

        private void Update()
        {
            while (inbox.TryDequeue(out (ulong sender, string name, byte[] data) message))
            {
                if (message.name == null)
                {
                    Drop(message.sender);
                }
                else if (CustomMessagingManager != null && CustomMessagingManager.Handlers.TryGetValue(message.name, out CustomMessagingManager.HandleNamedMessageDelegate handler))
                {
                    handler(message.sender, new FastBufferReader(message.data));
                }
            }
        }

        private void Drop(ulong peer)
        {
            lock (peers)
            {
                if (peers.TryGetValue(peer, out TcpClient client))
                {
                    client.Close();
                    peers.Remove(peer);
                }
            }
            // A client's peer 0 is its host.
            if (peer == 0)
            {
                IsConnectedClient = false;
            }
        }

        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
