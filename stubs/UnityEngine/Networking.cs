// Stand-in for UnityEngine.Networking, the old UNet high-level API (the engine can't be had here): one
// local player hosts, so the server and client are active and every object has authority;
// NetworkWriter / NetworkReader are a real byte buffer, so OnSerialize / OnDeserialize round-trip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint nextId;
        NetworkInstanceId id;
        public NetworkInstanceId netId => id;
        /// <summary>
        /// Always true in this stub; in UNet it is true only on the side that holds authority over
        /// the object.
        /// </summary>
        public bool hasAuthority => true;

        internal void Register()
        {
            if (!id.IsEmpty()) return;
            // This stub hands out ids on Awake, counting up from one; in UNet the server assigns
            // netId only when the object is spawned.
            id = new NetworkInstanceId(++nextId);
            NetworkServer.objects[id] = this;
        }
        void Awake() => Register();
        void OnDestroy() => NetworkServer.objects.Remove(id);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => true;
        public bool isLocalPlayer => true;
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        // Stand-in only setter: one local player hosts, so this is true unless a test turns it off.
        public static bool active { get; set; } = true;
        /// <summary>
        /// This stub only registers the identity; UNet's Spawn also creates the object on every
        /// connected client.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity) identity.Register();
        }
        /// <summary>
        /// This stub destroys only the local object; UNet also tells clients to destroy it.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId, out NetworkIdentity i) && i ? i.gameObject : null;
    }

    public static class NetworkClient
    {
        public static bool active => NetworkServer.active;
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() => stream.ToArray();
        public void Write(byte value) => w.Write(value);
        public void Write(sbyte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(char value) => w.Write((ushort)value);
        public void Write(short value) => w.Write(value);
        public void Write(ushort value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(long value) => w.Write(value);
        public void Write(ulong value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(double value) => w.Write(value);
        public void Write(string value)
        {
            byte[] b = Encoding.UTF8.GetBytes(value ?? "");
            Write((ushort)b.Length);
            w.Write(b);
        }
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);
        /// <summary>
        /// This stub writes a 7-bit continuation varint, so 300 becomes the two bytes 0xAC 0x02;
        /// UNet's packed format splits values by different byte ranges, so only this stub's reader
        /// decodes these bytes.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                w.Write(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
        }
        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkIdentity value) => Write(value ? value.netId : NetworkInstanceId.Zero);
        public void Write(GameObject value) => Write(value ? value.GetComponent<NetworkIdentity>() : null);
        public void Write(MessageBase msg) => msg.Serialize(this);
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public char ReadChar() => (char)r.ReadUInt16();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        public string ReadString() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(ReadNetworkId());
        public NetworkIdentity ReadNetworkIdentity() { GameObject g = ReadGameObject(); return g ? g.GetComponent<NetworkIdentity>() : null; }
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }
    }

    /// <summary>
    /// These attributes do nothing in this stub; in UNet a build step rewrites the marked fields
    /// and methods to sync values or forward calls over the network.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public int channel; }
}
