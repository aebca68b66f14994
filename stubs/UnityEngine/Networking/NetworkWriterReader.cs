// Stand-in for the host: the Unity engine's networking serializers (UnityEngine.Networking
// NetworkWriter / NetworkReader). They really write and read little-endian bytes.
using System;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        private byte[] buffer = new byte[64];
        private int position;

        public NetworkWriter() { }

        /// <summary>A copy of the bytes written.</summary>
        public byte[] ToArray() { var result = new byte[position]; Array.Copy(buffer, result, position); return result; }

        private void Put(byte value)
        {
            if (position == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            buffer[position++] = value;
        }
        private void PutLittle(ulong value, int bytes) { for (int i = 0; i < bytes; i++) Put((byte)(value >> (8 * i))); }

        public void Write(byte value) => Put(value);
        public void Write(sbyte value) => Put((byte)value);
        public void Write(bool value) => Put(value ? (byte)1 : (byte)0);
        public void Write(int value) => PutLittle((uint)value, 4);
        public void Write(uint value) => PutLittle(value, 4);
        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        /// <summary>
        /// Ids are written here as a varint of 7-bit groups, low group first. UNet's
        /// WritePackedUInt32 uses a scheme chosen by the first byte's range instead, which takes
        /// one byte up to 240. So these bytes do not match UNet's format, and only ReadNetworkId
        /// reads them back.
        /// </summary>
        public void Write(NetworkInstanceId value) => WritePackedUInt64(value.Value);

        /// <summary>7 bits per byte, low bits first, high bit set while more follow.</summary>
        private void WritePackedUInt64(ulong value)
        {
            do { byte b = (byte)(value & 0x7F); value >>= 7; Put(value != 0 ? (byte)(b | 0x80) : b); } while (value != 0);
        }
    }

    public partial class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? new byte[0]; }

        private byte Take()
        {
            if (position >= buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end (" + buffer.Length + " bytes)");
            return buffer[position++];
        }
        private ulong TakeLittle(int bytes) { ulong v = 0; for (int i = 0; i < bytes; i++) v |= (ulong)Take() << (8 * i); return v; }

        public byte ReadByte() => Take();
        public sbyte ReadSByte() => (sbyte)Take();
        public bool ReadBoolean() => Take() != 0;
        public int ReadInt32() => (int)TakeLittle(4);
        public uint ReadUInt32() => (uint)TakeLittle(4);
        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId((uint)ReadPackedUInt64());
        private ulong ReadPackedUInt64()
        {
            ulong value = 0; int shift = 0; byte b;
            do
            {
                if (shift > 63) throw new IndexOutOfRangeException("NetworkReader: packed integer too long");
                b = Take(); value |= (ulong)(b & 0x7F) << shift; shift += 7;
            } while ((b & 0x80) != 0);
            return value;
        }
    }
}
