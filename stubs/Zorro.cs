// Stand-in for Zorro, the game's library: an optional value, and the binary serializer pair that
// the game sends its data with.
using System;
using System.IO;

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        private readonly T value;

        private Optionable(T value)
        {
            this.value = value;
            IsSome = true;
        }

        public bool IsSome { get; }
        public T Value => IsSome ? value : throw new InvalidOperationException("Optionable has no value.");

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T>(value);
    }
}

namespace Zorro.Core.Serizalization
{
    public sealed class BinarySerializer
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void WriteByte(byte value) => stream.WriteByte(value);
        public void WriteUshort(ushort value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }

        public void WriteBytes(byte[] value) => stream.Write(value);
        public byte[] GetBytes() => stream.ToArray();
    }

    public sealed class BinaryDeserializer
    {
        private readonly BinaryReader reader;

        public BinaryDeserializer(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));

        public byte ReadByte() => reader.ReadByte();
        public ushort ReadUshort() => reader.ReadUInt16();
        public byte[] ReadBytes(int count) => reader.ReadBytes(count);
    }
}
