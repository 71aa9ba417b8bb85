/*
 * Stand-in of Unity's Netcode for GameObjects (a small working replacement): buffers that write
 * and read real bytes, network managers that join an in-process loopback as host or client, and
 * named messages that the loopback hands to the handler of that name on the manager with the
 * target client id, with that manager as the Singleton while its handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public class NetworkObject : UnityEngine.MonoBehaviour { }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        /// <summary>The stand-in plays the host, which owns its objects, unless told otherwise.</summary>
        public bool IsOwner { get; set; } = true;
        /// <summary>
        /// Settable on each behaviour here. In Netcode, IsServer is read-only and follows the
        /// NetworkManager.
        /// </summary>
        public bool IsServer { get; set; } = true;
    }

    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static readonly List<NetworkManager> Loopback = new List<NetworkManager>();
        private static ulong _nextClientId = ServerClientId + 1;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public void SetSingleton() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            return Join();
        }

        public bool StartClient()
        {
            IsClient = true;
            // Netcode gives a client its id only once the server has accepted the connection. Here
            // it is fixed at StartClient, counting up from 1.
            LocalClientId = _nextClientId++;
            return Join();
        }

        /// <summary>Leaves the loopback; the Singleton, where it was this one, is gone too.</summary>
        public void Shutdown()
        {
            Loopback.Remove(this);
            IsServer = IsClient = false;
            CustomMessagingManager = null;
            if (Singleton == this) Singleton = null;
        }

        private bool Join()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            Loopback.Add(this);
            return true;
        }

        internal static void Deliver(ulong clientId, Action<NetworkManager> receive)
        {
            NetworkManager target = Loopback.FirstOrDefault(m => m.LocalClientId == clientId);
            if (target == null) return;
            NetworkManager previous = Singleton;
            Singleton = target;
            try { receive(target); }
            finally { Singleton = previous; }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) =>
            _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream)
        {
            byte[] payload = messageStream.ToArray();
            NetworkManager.Deliver(clientId, target =>
            {
                if (target.CustomMessagingManager != null &&
                    target.CustomMessagingManager._handlers.TryGetValue(messageName, out var handler))
                    handler(_owner.LocalClientId, new FastBufferReader(payload));
            });
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes = new List<byte>();
        private readonly int _maxSize;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _maxSize = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged =>
            Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        /// <summary>The length as an int, then each char as two bytes.</summary>
        public void WriteValueSafe(string s)
        {
            WriteValueSafe(s.Length);
            foreach (char c in s) WriteValueSafe(in c);
        }

        public byte[] ToArray() => _bytes.ToArray();

        /// <summary>
        /// Nothing to free here, since the bytes live in a managed list. Netcode's writer frees its
        /// native buffer on Dispose.
        /// </summary>
        public void Dispose() { }

        private void Write(ReadOnlySpan<byte> bytes)
        {
            if (_bytes.Count + bytes.Length > _maxSize)
                throw new OverflowException("Writing past the end of the buffer");
            _bytes.AddRange(bytes.ToArray());
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data) { _data = data; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (_position + size > _data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_data.AsSpan(_position, size));
            _position += size;
        }

        public void ReadValueSafe(out string s)
        {
            ReadValueSafe(out int length);
            var chars = new char[Math.Max(0, length)];
            for (int i = 0; i < chars.Length; i++) ReadValueSafe(out chars[i]);
            s = new string(chars);
        }
    }
}
