// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter
    {
        private readonly List<byte> _bytes;

        /// <summary>
        /// The size only presets the list's capacity and the allocator is ignored, so writes here
        /// grow the buffer without limit, whereas a real Netcode writer keeps a fixed size and
        /// WriteValueSafe throws OverflowException when a write would pass it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator)
        {
            _bytes = new List<byte>(Math.Max(size, 0));
        }

        public int Length => _bytes.Count;

        internal byte[] ToArray() => _bytes.ToArray();

        internal void WriteByte(byte value) => _bytes.Add(value);

        private void WriteRaw(ulong value, int count)
        {
            for (int i = 0; i < count; i++) _bytes.Add((byte)(value >> (8 * i)));
        }

        public void WriteValueSafe(in bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteValueSafe(in int value) => WriteRaw((uint)value, 4);
        public void WriteValueSafe(in long value) => WriteRaw((ulong)value, 8);
        public void WriteValueSafe(in ulong value) => WriteRaw(value, 8);
        public void WriteValueSafe(in float value) => WriteRaw((uint)BitConverter.SingleToInt32Bits(value), 4);

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            WriteRaw((uint)s.Length, 4);
            foreach (char c in s)
            {
                if (oneByteChars) WriteByte((byte)c);
                else WriteRaw(c, 2);
            }
        }

        public void WriteValueSafe<T>(in T value) where T : INetworkSerializable
        {
            value.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public void WriteValueSafe<T>(T[] value) where T : INetworkSerializable
        {
            WriteValueSafe(value.Length);
            foreach (T item in value) WriteValueSafe(in item);
        }
    }

    public struct FastBufferReader
    {
        private sealed class State
        {
            public byte[] Data;
            public int Position;
        }

        private readonly State _state;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
        {
            _state = new State { Data = writer.ToArray() };
        }

        internal byte ReadByte()
        {
            if (_state.Position >= _state.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            return _state.Data[_state.Position++];
        }

        private ulong ReadRaw(int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++) value |= (ulong)ReadByte() << (8 * i);
            return value;
        }

        public void ReadValueSafe(out bool value) => value = ReadByte() != 0;
        public void ReadValueSafe(out int value) => value = (int)(uint)ReadRaw(4);
        public void ReadValueSafe(out long value) => value = (long)ReadRaw(8);
        public void ReadValueSafe(out ulong value) => value = ReadRaw(8);
        public void ReadValueSafe(out float value) => value = BitConverter.Int32BitsToSingle((int)(uint)ReadRaw(4));

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int length = (int)(uint)ReadRaw(4);
            var builder = new StringBuilder(length);
            for (int i = 0; i < length; i++) builder.Append(oneByteChars ? (char)ReadByte() : (char)ReadRaw(2));
            s = builder.ToString();
        }

        public void ReadValueSafe<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void ReadValueSafe<T>(out T[] value) where T : INetworkSerializable, new()
        {
            ReadValueSafe(out int length);
            value = new T[length];
            for (int i = 0; i < length; i++) ReadValueSafe(out value[i]);
        }
    }

    /// <summary>Variable-length integers: zigzag for signed values, then 7 bits a byte.</summary>
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) => WriteValueBitPacked(writer, (long)value);
        public static void WriteValueBitPacked(FastBufferWriter writer, long value) => WriteValueBitPacked(writer, (ulong)((value << 1) ^ (value >> 63)));

        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                writer.WriteByte(b);
            } while (value != 0);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            ReadValueBitPacked(reader, out long wide);
            value = checked((int)wide);
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out long value)
        {
            ReadValueBitPacked(reader, out ulong raw);
            value = (long)(raw >> 1) ^ -(long)(raw & 1);
        }

        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value)
        {
            value = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 63) throw new OverflowException("Bit-packed value is too long");
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return;
            }
        }
    }
}
