/*
 * Serialises DICOM elements to a writable stream. The output is an optional 128-byte zero preamble
 * with its four-byte marker, then for each element a tag, an implicit or explicit VR header and
 * the value. Write(Element) sets the byte order per element from element.Endian through
 * SetEndianWriter and writes the header through the endian writer. It then copies the value
 * straight to Stream using the shared Buffer. WriteMagicNumber works only at position 0, so it
 * must come before any element.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.IO
{
    public class ElementWriter : IDisposable
    {
        // フィールド
        private const int BufferSize = 1024 * 8;
        private bool _disposedValue;


        // 構築
        protected ElementWriter() { }

        public ElementWriter(Stream output) : this(output, false) { }

        /// <summary>
        /// Unlike the reader, the output stream need not be seekable.
        /// </summary>
        public ElementWriter(Stream output, bool leaveOpen)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (!output.CanWrite) throw new ArgumentException("output.CanWrite");

            Stream = output;
            LeaveOpen = leaveOpen;
        }


        // プロパティ
        protected Stream Stream { get; }
        private CALVATIA.IO.EndianWriter EndianWriter { get; set; }
        private bool LeaveOpen { get; }
        private byte[] Buffer { get; set; }


        // メソッド
        public virtual void Close() { Dispose(true); }

        /// <summary>
        /// Before any element has been written, Stream is flushed before it is returned.
        /// </summary>
        public virtual Stream BaseStream
        {
            get
            {
                if (EndianWriter != null) return EndianWriter.BaseStream;
                else
                {
                    Flush();
                    return Stream;
                }
            }
        }

        public virtual void Flush()
        {
            if (EndianWriter != null) EndianWriter.Flush();
            else Stream.Flush();
        }

        /// <summary>
        /// Buffer may still hold value bytes from earlier copies, so its first 128 bytes are zeroed
        /// again on reuse; a newly allocated array is already zero.
        /// </summary>
        public void WriteMagicNumber()
        {
            if (Stream.Position != 0) throw new InvalidOperationException("Stream.Position is not 0.");

            if (Buffer == null) Buffer = new byte[BufferSize];
            else
            {
                // 128バイトを0で埋める
                for (var i = 0; i < 128; i++)
                {
                    Buffer[i] = 0;
                }
            }

            Buffer[128] = 0x44; // 'D';
            Buffer[129] = 0x49; // 'I';
            Buffer[130] = 0x43; // 'C';
            Buffer[131] = 0x4D; // 'M';

            // The 132 bytes written are 128 zero bytes followed by the four marker bytes.
            Stream.Write(Buffer, 0, 132);
        }

        /// <summary>
        /// The writer is rebuilt only when the byte order changes, so elements of mixed byte order
        /// can be written in one pass.
        /// </summary>
        private void SetEndianWriter(CALVATIA.IO.Endian endian)
        {
            if (EndianWriter == null || EndianWriter.Endian != endian)
            {
                EndianWriter?.Dispose();
                EndianWriter = CALVATIA.IO.EndianWriterCreator.Create(Stream, true, endian);
            }
        }

        public void Write(ElementSet elementSet)
        {
            foreach (var ele in elementSet) Write(ele);
        }

        public void Write(IEnumerable<Element> elements)
        {
            foreach (var ele in elements) Write(ele);
        }

        /// <summary>
        /// The header goes through the endian writer in the element's byte order. Value bytes go
        /// through Data.CopyTo directly to Stream, so no byte swapping is applied to them here.
        /// </summary>
        public void Write(Element element)
        {
            SetEndianWriter(element.Endian);

            EndianWriter.Write(element.TagNumber.GroupNumber);
            EndianWriter.Write(element.TagNumber.ElementNumber);


            // Implicit VR writes the tag followed only by a 32-bit length.
            if (element.Tag.HasImplicitVR() || element.VREncoding == Util.VREncoding.Implicit) EndianWriter.Write(element.Length);
            else
            {
                EndianWriter.Write(element.VR.ToBinary());
                // Reserved-VR headers get two zero bytes and a 32-bit length; all others get a
                // 16-bit length.
                if (element.VR.HasReserved())
                {
                    EndianWriter.Write((short)(0x0000));
                    EndianWriter.Write(element.Length);
                }
                else
                {
                    EndianWriter.Write((ushort)element.Length);
                }
            }

            // An empty value writes nothing further and allocates no buffer.
            if (element.Data.Length > 0)
            {
                if (Buffer == null)
                {
                    Buffer = new byte[BufferSize];
                }

                element.Data.CopyTo(Stream, Buffer);
            }
        }


        // IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // Runs once. With leaveOpen, the stream is flushed instead of closed, so it stays
            // usable for the caller.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (Stream != null)
                    {
                        if (this.EndianWriter != null) this.EndianWriter.Dispose();
                        if (this.LeaveOpen) this.Stream.Flush();
                        else this.Stream.Close();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
