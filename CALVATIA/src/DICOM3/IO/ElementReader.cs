/*
 * Parses DICOM data elements one at a time from a readable, seekable stream and returns each as an
 * Element whose Data is built from a range of that stream. Read takes the tag, chooses implicit or
 * explicit VR encoding, reads the length, and then either skips the value or copies one of two
 * file meta values into Buffer. SetEndianReader runs at the start of every Read and picks the byte
 * order. Once the stream reaches the end of the meta group recorded earlier, it also switches
 * TransferSyntaxUID to the meta group's transfer syntax. Values of undefined length are walked by
 * recursive Read calls up to a delimitation item.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.IO
{
    public class ElementReader : IDisposable
    {
        // フィールド
        private const int BufferSize = 64;
        private bool _disposedValue;


        // 構築
        protected ElementReader() { }

        public ElementReader(Stream input) : this(input, "") { }

        public ElementReader(Stream input, bool leaveOpen) : this(input, "", leaveOpen) { }

        public ElementReader(Stream input, string transferSyntaxUID) : this(input, transferSyntaxUID, false) { }

        /// <summary>
        /// Seeking is required because Read rewinds two bytes when a VR code is not recognised and
        /// records value positions. An empty transferSyntaxUID makes Read treat data as Explicit VR
        /// Little Endian until a meta group transfer syntax takes over.
        /// </summary>
        public ElementReader(Stream input, string transferSyntaxUID, bool leaveOpen)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (!input.CanRead) throw new ArgumentException("input.CanRead");
            if (!input.CanSeek) throw new ArgumentException("input.CanSeek");

            Stream = input;
            LeaveOpen = leaveOpen;
            TransferSyntaxUID = transferSyntaxUID;
        }


        // プロパティ
        public string TransferSyntaxUID { get; private set; }

        protected Stream Stream { get; }
        private CALVATIA.IO.EndianReader EndianReader { get; set; }
        private bool LeaveOpen { get; }

        private byte[] Buffer { get; set; }

        /// <summary>
        /// Offset just past the file meta group, equal to the position after the group length value
        /// plus that value; it stays zero until a (0002,0000) element is read.
        /// </summary>
        private long EndOfMetaElementGroupOfPosition { get; set; }

        /// <summary>
        /// Transfer syntax read from (0002,0010). It is held back until the stream reaches
        /// EndOfMetaElementGroupOfPosition, so the rest of the meta group is still read as Explicit
        /// Little.
        /// </summary>
        private string ReservedTransferSyntaxUID { get; set; }


        // メソッド
        public virtual void Close() { Dispose(true); }

        /// <summary>
        /// Returns the endian reader's stream once one exists, and the constructor's stream before
        /// that.
        /// </summary>
        public virtual Stream BaseStream
        {
            get
            {
                if (EndianReader != null) return EndianReader.BaseStream;
                else return Stream;
            }
        }

        /// <summary>
        /// metaGroup forces little endian for file meta elements, whatever the current transfer
        /// syntax. The reserved syntax is applied only when the position equals the recorded end
        /// exactly, and it is then cleared so it applies once.
        /// </summary>
        private void SetEndianReader(bool metaGroup = false)
        {
            if (!string.IsNullOrEmpty(ReservedTransferSyntaxUID) && Stream.Position == EndOfMetaElementGroupOfPosition)
            {
                TransferSyntaxUID = ReservedTransferSyntaxUID;
                ReservedTransferSyntaxUID = null;
            }

            // The file meta group is always Explicit VR Little Endian.
            var endian = !metaGroup && TransferSyntaxUID == TransferSyntaxUIDs.ExplicitBig ? CALVATIA.IO.Endian.Big : CALVATIA.IO.Endian.Little;

            // The reader is rebuilt only when the byte order changes, so consecutive elements in
            // the same order share one instance.
            if (EndianReader == null || EndianReader.Endian != endian)
            {
                if (EndianReader != null) EndianReader.Dispose();
                EndianReader = CALVATIA.IO.EndianReaderCreator.Create(Stream, true, endian);
            }
        }

        /// <summary>
        /// As an iterator, this method runs nothing until it is enumerated, so the
        /// NotSupportedException for an element without items surfaces on the first MoveNext, not
        /// at the call.
        /// </summary>
        public IEnumerable<Element> Read(Element element)
        {
            if (element.HasItems)
            {
                using (var stream = element.Data.GetStream())
                {
                    while (stream.Length > stream.Position) yield return Read();
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }


        /// <summary>
        /// Reads one element header from the current position and leaves the stream just past that
        /// element's value.
        /// </summary>
        public Element Read()
        {
            SetEndianReader();

            // Without a known transfer syntax, the element defaults to Explicit VR Little Endian.
            var ele = new Util.ElementCreator(string.IsNullOrEmpty(TransferSyntaxUID) ? TransferSyntaxUIDs.ExplicitLittle : TransferSyntaxUID);
            ele.GroupNumber = EndianReader.ReadUInt16();
            // A meta group tag read by a big-endian reader arrives byte-swapped, with 0x0002
            // showing as 0x0200, so it is corrected here.
            if (EndianReader.Endian == CALVATIA.IO.Endian.Big && ele.GroupNumber == 0x0200) ele.GroupNumber = 0x0002;
            // Switching to little endian before the element number is read means that number and
            // the rest of this header use little-endian order.
            if (ele.GroupNumber == 0x0002 || ele.GroupNumber == 0x0001)
            {
                ele.TransferSyntaxUID = TransferSyntaxUIDs.ExplicitLittle;
                SetEndianReader(true);
            }
            ele.ElementNumber = EndianReader.ReadUInt16();

            // This tag pair yields no element; reading restarts at the next header.
            if (ele.GroupNumber == 0x4944 && ele.ElementNumber == 0x4D43) return Read();

            if (ele.Tag.HasImplicitVR() || ele.VREncoding == Util.VREncoding.Implicit)
            {
                ele.VR = ele.TagNumber.GetVR();
                ele.Length = EndianReader.ReadUInt32();
            }
            else
            {
                // The VR code is decoded with BitConverter, not through the endian reader's byte
                // order.
                var bytes = EndianReader.ReadBytes(2);
                var vrCode = BitConverter.ToUInt16(bytes, 0);

                if (vrCode.IsVR())
                {
                    ele.VR = (VR)vrCode;

                    // VRs with reserved bytes carry two unused bytes and then a 32-bit length; all
                    // other VRs use a 16-bit length.
                    if (ele.VR.HasReserved())
                    {
                        EndianReader.SkipBytes(2);
                        ele.Length = EndianReader.ReadUInt32();
                    }
                    else ele.Length = EndianReader.ReadUInt16();
                }
                else
                {
                    // When the bytes are not a VR, they are treated as the start of a 32-bit
                    // implicit length, and only this element is marked implicit.
                    Stream.Position -= 2; // undo reading of bytes.
                    ele.Length = EndianReader.ReadUInt32();
                    ele.TransferSyntaxUID = TransferSyntaxUIDs.Implicit;
                    // VR is an value between 0x4141 and 0x5A5A.
                    // Explicit(non-private element) : 32768(%8000) <= Length <= 65535(%FFFF)
                    // Implicit(non-private element) : 65536(%0001) <= Length <= 3758096384(%E0000000) etc..
                    // Implicit(private element) : Length == 4294967295(%FFFFFFFF, Undefined Length)
                    // であるためImplicitはじかれる。
                }
            }

            // For example, in explicit mode eight zero bytes read as group 0, element 0, VR code 0
            // (not a VR, so rewound) and length 0; those eight bytes are dropped and the next
            // element is read.
            if (ele.GroupNumber == 0x0000 && ele.ElementNumber == 0x0000 && ele.Length == 0) return Read(); // 0の数がずれることが多い
            // pos marks the start of the value field.
            var pos = Stream.Position;



            // Nested elements are read recursively, and each nested undefined-length element
            // consumes its own delimiter. This loop therefore stops at the delimiter of its own
            // level, and Data covers everything from pos through that delimiter.
            if (ele.UndefinedLength)
            {
                Tag tag;
                do
                {
                    tag = Read().Tag;
                }
                while (tag != Tag.SEQUENCE_DELIMITATION_ITEM && tag != Tag.ITEM_DELIMITATION_ITEM);
                ele.Data = new StreamData(Stream, pos, (uint)(Stream.Position - pos), true);
            }
            else
            {
                // Group2内のElementはValue Fieldの読み込み。
                if (ele.GroupNumber == 0x0002 && (ele.ElementNumber == 0x0000 || ele.ElementNumber == 0x0010))
                {
                    // Only the group length (0002,0000) and the transfer syntax (0002,0010) have
                    // their values read into Buffer. The stream still moves past the value, so
                    // Data below gets the same range it would for a skipped value.
                    if (Buffer == null)
                    {
                        Buffer = new byte[BufferSize];
                    }
                    if (ele.Length > (uint)Buffer.Length)
                    {
                        throw new InvalidDataException("Value length of a file meta element exceeds " + Buffer.Length + " bytes.");
                    }
                    EndianReader.Read(Buffer, 0, (int)ele.Length);

                    // For example, a group length of 190 whose value ends at offset 144 puts the
                    // meta group end at 334. The Read that starts there adopts the reserved
                    // syntax.
                    if (ele.ElementNumber == 0x0000)
                    {
                        // グループ長のバイト数は: ファイルメタ情報グループ長の要素全体 8バイト + ファイルメタ情報のバイト数
                        // ファイルメタ情報のバイト数 = ファイルメタ情報グループ長を読み込んだ位置から読まれたバイト数
                        // 終了位置 = 現在の位置 + ファイル全体のバイト数
                        EndOfMetaElementGroupOfPosition = Stream.Position + BitConverter.ToUInt32(Buffer, 0);
                    }
                    else if (ele.ElementNumber == 0x0010)
                    {
                        // Trailing NUL and space padding is trimmed before the UID is stored.
                        ReservedTransferSyntaxUID = System.Text.Encoding.ASCII.GetString(Buffer, 0, (int)ele.Length).TrimEnd('\0', ' ');
                    }
                }
                else
                {
                    // All other defined-length values are skipped without being read.
                    EndianReader.SkipBytes(ele.Length);
                }

                // Data is built from Stream with the value's start offset and length.
                ele.Data = new StreamData(Stream, pos, ele.Length, true);
            }

            return ele.Create();
        }



        // IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // Runs once: it disposes the endian reader if one exists and closes Stream unless
            // leaveOpen was given.
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (this.Stream != null)
                    {
                        if (this.EndianReader != null) this.EndianReader.Dispose();
                        if (!this.LeaveOpen) this.Stream.Close();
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
