// Stand-in for Unity Netcode for GameObjects 1.x (Unity.Netcode.Runtime): named messages and the
// buffers that carry them. StandInTransport is not NGO API: it holds what a peer sent, and a test or
// host hands it to the receiving peer, whose handler registered under that name then runs.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;

namespace Unity.Netcode
{
    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager _networkManager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The message is only added to StandInTransport.Sent with the sender's LocalClientId, and
        /// networkDelivery is ignored; NGO hands it to its transport, which sends it to the client.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            StandInTransport.Sent.Add(new StandInTransport.Message(messageName, _networkManager.LocalClientId, clientId, messageStream.ToArray()));

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in clientIds) SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        internal void Receive(StandInTransport.Message message)
        {
            if (_handlers.TryGetValue(message.Name, out HandleNamedMessageDelegate handler))
            {
                handler(message.SenderClientId, new FastBufferReader(message.Bytes));
            }
        }
    }

    public static class StandInTransport
    {
        public static readonly List<Message> Sent = new List<Message>();

        /// <summary>Hands a sent message to this process's peer, which must be its target.</summary>
        public static void Deliver(Message message) => NetworkManager.Singleton.CustomMessagingManager.Receive(message);

        /// <summary>On the host: a client's transport connection is made.</summary>
        public static void Connect(ulong clientId) => NetworkManager.Singleton.OnClientConnected(clientId);

        public sealed class Message
        {
            public Message(string name, ulong senderClientId, ulong targetClientId, byte[] bytes)
            {
                Name = name;
                SenderClientId = senderClientId;
                TargetClientId = targetClientId;
                Bytes = bytes;
            }

            public string Name { get; }
            public ulong SenderClientId { get; }
            public ulong TargetClientId { get; }
            public byte[] Bytes { get; }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        // A reference keeps the bytes shared between copies, as NGO's native handle does.
        private readonly MemoryStream _buffer;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new MemoryStream(size);
            _maxSize = maxSize < size ? size : maxSize;
        }

        public void WriteValueSafe(byte[] value)
        {
            if (_buffer.Length + sizeof(int) + value.Length > _maxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            var writer = new BinaryWriter(_buffer);
            writer.Write(value.Length);
            writer.Write(value);
        }

        internal byte[] ToArray() => _buffer.ToArray();

        /// <summary>
        /// Frees nothing here, where the bytes live in a MemoryStream; in NGO, Dispose releases the
        /// writer's native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct FastBufferReader
    {
        private readonly BinaryReader _reader;

        internal FastBufferReader(byte[] buffer)
        {
            _reader = new BinaryReader(new MemoryStream(buffer, writable: false));
        }

        public void ReadValueSafe(out byte[] value)
        {
            int length = _reader.ReadInt32();
            if (length < 0 || length > _reader.BaseStream.Length - _reader.BaseStream.Position)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            value = _reader.ReadBytes(length);
        }
    }
}
