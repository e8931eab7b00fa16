using System;
using System.IO;
using System.Text;

namespace CALVATIA.IO
{
    /// <summary>
    /// Writes numbers in the given byte order straight to the stream, without buffering; byte
    /// arrays are written raw.
    /// </summary>
    public class EndianWriter : BinaryWriter
    {
        public EndianWriter(Stream output, bool leaveOpen, Endian endian) : base(output, Encoding.ASCII, leaveOpen)
        {
            Endian = endian;
        }

        public Endian Endian { get; }

        private void WriteOrdered(byte[] bytes)
        {
            if (Endian == Endian.Big) Array.Reverse(bytes);
            base.Write(bytes);
        }

        public override void Write(short value) => WriteOrdered(BitConverter.GetBytes(value));

        public override void Write(ushort value) => WriteOrdered(BitConverter.GetBytes(value));

        public override void Write(int value) => WriteOrdered(BitConverter.GetBytes(value));

        public override void Write(uint value) => WriteOrdered(BitConverter.GetBytes(value));

        public override void Write(float value) => WriteOrdered(BitConverter.GetBytes(value));

        public override void Write(double value) => WriteOrdered(BitConverter.GetBytes(value));

        public void WriteArray<T>(T[] values) where T : struct
        {
            foreach (object value in values)
            {
                switch (value)
                {
                    case ushort v: Write(v); break;
                    case short v: Write(v); break;
                    case uint v: Write(v); break;
                    case int v: Write(v); break;
                    case float v: Write(v); break;
                    case double v: Write(v); break;
                    case byte v: Write(v); break;
                    default: throw new NotSupportedException(typeof(T).Name);
                }
            }
        }
    }

    public static class EndianWriterCreator
    {
        public static EndianWriter Create(Stream output, bool leaveOpen, Endian endian)
        {
            return new EndianWriter(output, leaveOpen, endian);
        }
    }
}
