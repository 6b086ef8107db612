// Stand-in for Unity's Netcode for GameObjects package (Unity.Netcode, Unity.Netcode.Components): network variables and
// lists that hold their values and raise their change events, the serializer interfaces, and the RPC attribute and
// parameters (an RPC body runs where it is called; RpcParams.Receive.SenderClientId is the local client).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm) { ReadPerm = readPerm; WritePerm = writePerm; }
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm) { this.value = value; }

        /// Setting a different value raises OnValueChanged(previous, new); an equal value changes nothing.
        public T Value
        {
            get => value;
            // No write permission is checked here, while Unity rejects a write from a client that
            // WritePerm does not allow.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public enum NetworkListEventType { Add, Insert, Remove, RemoveAt, Value, Clear, Full }

    public struct NetworkListEvent<T>
    {
        public NetworkListEventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;
        readonly List<T> list = new();

        public NetworkList() : base(NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server) { }

        public int Count => list.Count;
        public void Add(T item)
        {
            list.Add(item);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.Add, Value = item, Index = list.Count - 1 });
        }
        public void Clear()
        {
            list.Clear();
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.Clear });
        }
        public void RemoveAt(int index)
        {
            var old = list[index];
            list.RemoveAt(index);
            OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.RemoveAt, Value = old, Index = index });
        }
        public T this[int index]
        {
            get => list[index];
            set
            {
                var old = list[index];
                if (EqualityComparer<T>.Default.Equals(old, value)) return;
                list[index] = value;
                OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEventType.Value, Value = value, PreviousValue = old, Index = index });
            }
        }
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public interface IReaderWriter { }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// Values never leave this process, so serializing leaves them as they are.
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<TValue>(ref TValue value) { }
    }

    public enum SendTo { Owner, NotOwner, Server, NotServer, Everyone, SpecifiedInParams }
    public enum RpcInvokePermission { Server, Owner, Everyone }
    public enum RpcTargetUse { Temp, Persistent }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        /// <summary>
        /// Neither field is enforced here, since RPC bodies run as plain calls, while Unity checks
        /// them before running an RPC.
        /// </summary>
        public RpcInvokePermission InvokePermission;
        public bool RequireOwnership;
    }

    public class BaseRpcTarget
    {
        internal BaseRpcTarget(ulong? client) { Client = client; }
        internal ulong? Client { get; }
    }

    public class RpcTarget
    {
        internal static readonly RpcTarget Shared = new();
        public BaseRpcTarget NotServer => new(null);
        /// <summary>
        /// use is ignored; only the client id is kept.
        /// </summary>
        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new(clientId);
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
        public static implicit operator RpcParams(BaseRpcTarget target) => new()
        {
            Send = new RpcSendParams { Target = target },
            Receive = new RpcReceiveParams { SenderClientId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0 }
        };
    }
}

namespace Unity.Netcode.Components
{
    /// Holds the transform; its authority choice is only read by the game's own override.
    public class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}
