using System;
using System.IO;
using System.Text;

namespace CALVATIA.IO
{
    /// <summary>
    /// Reads numbers in the given byte order. Byte reads are raw, nothing is read ahead and
    /// SkipBytes seeks, so the stream position always stands right after the last value read.
    /// </summary>
    public class EndianReader : BinaryReader
    {
        public EndianReader(Stream input, bool leaveOpen, Endian endian) : base(input, Encoding.ASCII, leaveOpen)
        {
            Endian = endian;
        }

        public Endian Endian { get; }

        private byte[] ReadOrdered(int count)
        {
            var bytes = ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException();
            if (Endian == Endian.Big) Array.Reverse(bytes);
            return bytes;
        }

        public override short ReadInt16() => Endian == Endian.Little ? base.ReadInt16() : BitConverter.ToInt16(ReadOrdered(2), 0);

        public override ushort ReadUInt16() => Endian == Endian.Little ? base.ReadUInt16() : BitConverter.ToUInt16(ReadOrdered(2), 0);

        public override int ReadInt32() => Endian == Endian.Little ? base.ReadInt32() : BitConverter.ToInt32(ReadOrdered(4), 0);

        public override uint ReadUInt32() => Endian == Endian.Little ? base.ReadUInt32() : BitConverter.ToUInt32(ReadOrdered(4), 0);

        public override float ReadSingle() => Endian == Endian.Little ? base.ReadSingle() : BitConverter.ToSingle(ReadOrdered(4), 0);

        public override double ReadDouble() => Endian == Endian.Little ? base.ReadDouble() : BitConverter.ToDouble(ReadOrdered(8), 0);

        public void SkipBytes(uint count)
        {
            BaseStream.Seek(count, SeekOrigin.Current);
        }
    }

    public static class EndianReaderCreator
    {
        public static EndianReader Create(Stream input, bool leaveOpen, Endian endian)
        {
            return new EndianReader(input, leaveOpen, endian);
        }
    }
}
