// Stand-in for Unity (UnityEngine.Networking, UNet): handler tables and byte serialization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId id && id.Value == Value;
        public override int GetHashCode() => (int)Value;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(uint value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        /// <summary>
        /// The id is written as a fixed four-byte uint; UNet writes it as a packed variable-length
        /// integer, so byte counts differ.
        /// </summary>
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public uint ReadUInt32() => reader.ReadUInt32();
        public int ReadInt32() => reader.ReadInt32();
        public byte ReadByte() => reader.ReadByte();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var message = new TMsg();
            message.Deserialize(reader);
            return message;
        }
    }

    /// <summary>One end of a connection. Send serializes the message and hands it at once to the
    /// other end's handler table, with the other end's connection as the sender.</summary>
    public class NetworkConnection
    {
        internal Func<Dictionary<short, NetworkMessageDelegate>> receiver;
        internal NetworkConnection remote;
        public bool isConnected => receiver != null;

        public virtual bool Send(short msgType, MessageBase msg)
        {
            // Returns false when the other end has no handler for the type. UNet's Send does not
            // know the remote handlers and reports only whether the message was queued.
            if (receiver == null || !receiver().TryGetValue(msgType, out NetworkMessageDelegate handler)) return false;
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            handler(new NetworkMessage { conn = remote, reader = new NetworkReader(writer.ToArray()) });
            return true;
        }
    }

    public static class NetworkServer
    {
        /// <summary>Settable by the host and tests (stand-in only).</summary>
        public static bool active { get; set; }
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            netId.IsEmpty() ? null : Object.live.OfType<NetworkIdentity>().FirstOrDefault(i => i && i.netId == netId)?.gameObject;
    }

    public class NetworkClient
    {
        public static List<NetworkClient> allClients { get; } = new List<NetworkClient>();
        public Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>
        /// Nothing ever assigns connection here, so in this stub isConnected is always false and
        /// Send always returns false.
        /// </summary>
        public NetworkConnection connection { get; }
        public bool isConnected => connection != null && connection.isConnected;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection != null && connection.Send(msgType, msg);
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint next;
        public NetworkInstanceId netId { get; private set; }
        public NetworkConnection clientAuthorityOwner { get; }

        /// <summary>
        /// Ids come from a static counter at Awake, so every live identity gets one at once; UNet
        /// assigns netId when the object is spawned.
        /// </summary>
        void Awake() => netId = new NetworkInstanceId(++next);
    }

}
