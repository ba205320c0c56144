// Stand-in for Unity's networking library (Unity.Netcode) and Unity.Collections: network managers
// in one process whose named messages are real bytes, written by FastBufferWriter and read by
// FastBufferReader, handed to the handlers registered under that name on every other manager,
// with that manager as NetworkManager.Singleton while it handles them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; set; }
    }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            NetworkManager singleton = NetworkManager.Singleton;
            foreach (var peer in UnityEngine.Object.FindObjectsOfType<NetworkManager>())
            {
                if (peer == manager || !peer.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler)) continue;
                NetworkManager.Singleton = peer;
                try { handler(manager.LocalClientId, new FastBufferReader(bytes, Allocator.Temp)); }
                finally { NetworkManager.Singleton = singleton; }
            }
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;
        /// <summary>
        /// The allocator is ignored and the buffer is managed memory, so Dispose here does nothing.
        /// Unity.Netcode allocates native memory with that allocator, and Dispose is what frees it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }
        public unsafe void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            if (position + sizeof(T) > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(buffer.AsSpan(position), ref value);
            position += sizeof(T);
        }
        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        private readonly byte[] data;
        private int position;
        public FastBufferReader(byte[] buffer, Allocator allocator) { data = buffer; }
        public bool TryBeginRead(int bytes) => position + bytes <= data.Length;
        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (position + sizeof(T) > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += sizeof(T);
        }
        public void Dispose() { }
    }
}
