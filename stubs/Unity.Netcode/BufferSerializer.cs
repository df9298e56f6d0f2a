// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue(ref bool value);
        void SerializeValue(ref int value);
        void SerializeValue(ref long value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref string s, bool oneByteChars = false);
        void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new();
    }

    /// <summary>
    /// This stub only forwards bool, int, long, ulong, string and INetworkSerializable values to
    /// its reader or writer, while the real Netcode serializer also handles other values such as
    /// floats, Vector3 and arrays.
    /// </summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter _implementation;

        public BufferSerializer(TReaderWriter implementation)
        {
            _implementation = implementation;
        }

        public bool IsReader => _implementation.IsReader;
        public bool IsWriter => _implementation.IsWriter;

        public void SerializeValue(ref bool value) => _implementation.SerializeValue(ref value);
        public void SerializeValue(ref int value) => _implementation.SerializeValue(ref value);
        public void SerializeValue(ref long value) => _implementation.SerializeValue(ref value);
        public void SerializeValue(ref ulong value) => _implementation.SerializeValue(ref value);
        public void SerializeValue(ref string s, bool oneByteChars = false) => _implementation.SerializeValue(ref s, oneByteChars);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _implementation.SerializeNetworkSerializable(ref value);
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter _writer;

        public BufferSerializerWriter(FastBufferWriter writer)
        {
            _writer = writer;
        }

        public bool IsReader => false;
        public bool IsWriter => true;

        public void SerializeValue(ref bool value) => _writer.WriteValueSafe(value);
        public void SerializeValue(ref int value) => _writer.WriteValueSafe(value);
        public void SerializeValue(ref long value) => _writer.WriteValueSafe(value);
        public void SerializeValue(ref ulong value) => _writer.WriteValueSafe(value);
        public void SerializeValue(ref string s, bool oneByteChars = false) => _writer.WriteValueSafe(s, oneByteChars);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _writer.WriteValueSafe(in value);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader _reader;

        public BufferSerializerReader(FastBufferReader reader)
        {
            _reader = reader;
        }

        public bool IsReader => true;
        public bool IsWriter => false;

        public void SerializeValue(ref bool value) => _reader.ReadValueSafe(out value);
        public void SerializeValue(ref int value) => _reader.ReadValueSafe(out value);
        public void SerializeValue(ref long value) => _reader.ReadValueSafe(out value);
        public void SerializeValue(ref ulong value) => _reader.ReadValueSafe(out value);
        public void SerializeValue(ref string s, bool oneByteChars = false) => _reader.ReadValueSafe(out s, oneByteChars);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _reader.ReadValueSafe(out value);
    }
}
