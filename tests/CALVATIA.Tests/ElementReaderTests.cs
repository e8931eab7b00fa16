/*
 * Checks element reading and writing against files produced through the Dcmtk helper. Each test
 * dumps an image to disk, reads its top-level elements with ElementReader into an ElementSet, and
 * checks decoded values through DataReader. The transfer syntax test also walks one sequence
 * through the reader, then writes the elements back with ElementWriter and requires a
 * byte-identical file. The last test builds meta elements by hand to check ElementSet's ordering
 * and group length.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using Xunit;

namespace CALVATIA.Tests
{
    public class ElementReaderTests
    {
        /// <summary>
        /// Each Read is expected to move the stream forward, and the loop stops once the position
        /// reaches the end, so it needs a seekable stream with a known Length.
        /// </summary>
        private static List<Element> ReadAll(Stream stream, ElementReader reader)
        {
            var elements = new List<Element>();
            while (stream.Position < stream.Length) elements.Add(reader.Read());
            return elements;
        }

        [Theory]
        [InlineData("+te")]
        [InlineData("+ti")]
        [InlineData("+tb")]
        public void ReadsDecodesAndRewritesEachTransferSyntax(string transferSyntax)
        {
            using (var dcmtk = new Dcmtk())
            {
                var file = dcmtk.Dump("image.dcm", Dcmtk.Image(patientName: "Müller^Hans"), "-e", transferSyntax);
                var original = File.ReadAllBytes(file);
                using (var stream = File.OpenRead(file))
                using (var reader = new ElementReader(stream, true))
                {
                    // Reading starts after the first 132 bytes. The later byte comparison only
                    // holds if WriteMagicNumber writes those same 132 bytes back.
                    stream.Position = 132;
                    var elements = ReadAll(stream, reader);
                    var set = new ElementSet();
                    elements.ForEach(set.Add);

                    // The name holds a non-ASCII letter, so it is decoded with the values of the
                    // set's character set element.
                    Assert.Equal("Müller^Hans", DataReader.ReadString(set[Tag.PATIENT_NAME], DataReader.ReadStringArray(set[Tag.SPECIFIC_CHARACTER_SET])));
                    Assert.Equal(new[] { "ORIGINAL", "PRIMARY" }, DataReader.ReadStringArray(set[Tag.IMAGE_TYPE]));
                    Assert.Equal(-1024, DataReader.ReadInt32(set[Tag.RESCALE_INTERCEPT]));
                    Assert.Equal(2, DataReader.ReadInt32(set[Tag.COLUMNS]));
                    Assert.Equal("2024/03/15", DataReader.ReadDateString(set[Tag.STUDY_DATE]));
                    Assert.Equal("14:30:25", DataReader.ReadTimeString(set[Tag.STUDY_TIME]));
                    Assert.Null(DataReader.Read(set[Tag.PIXEL_DATA]));

                    // The sequence with tag number 0x00400275 is expanded after ReadAll has
                    // already reached the end of the stream. Its items therefore come from later
                    // calls on the same reader, which must still be open.
                    var sequence = elements.Single(e => e.TagNumberUInt32 == 0x00400275);
                    Assert.True(sequence.HasItems);
                    var item = reader.Read(sequence).First();
                    Assert.Equal(Tag.ITEM, item.Tag);
                    var code = reader.Read(item).First();
                    Assert.Equal(0x00080100u, code.TagNumberUInt32);
                    // Trim drops any padding around the value before it is compared.
                    Assert.Equal("CODE1", System.Text.Encoding.ASCII.GetString(code.Data.GetStream().ReadAllBytes()).Trim());
                    Assert.Equal("1.2.3.4", DataReader.ReadString(set[Tag.STUDY_INSTANCE_UID]));

                    // Writing the magic number and then the elements in read order must reproduce
                    // the original file exactly, for each of the three transfer syntax options.
                    var copy = new MemoryStream();
                    using (var writer = new ElementWriter(copy, true))
                    {
                        writer.WriteMagicNumber();
                        writer.Write(elements);
                    }
                    Assert.Equal(original, copy.ToArray());
                }
            }
        }

        [Fact]
        public void ReadsDataWithoutPreambleAsExplicitLittleEndian()
        {
            using (var dcmtk = new Dcmtk())
            {
                var file = dcmtk.Dump("set.dcm", Dcmtk.Image(), "+te", "-F");
                // No Position is set here: the file has no preamble, and reading from byte 0 must
                // still yield the data set in explicit little endian.
                using (var stream = File.OpenRead(file))
                using (var reader = new ElementReader(stream, true))
                {
                    var set = new ElementSet();
                    ReadAll(stream, reader).ForEach(set.Add);
                    Assert.Equal("DOE^JOHN", DataReader.ReadString(set[Tag.PATIENT_NAME]));
                }
            }
        }

        [Fact]
        public void ReadsTheMetaGroupAsExplicitLittleEndianWhateverTheTransferSyntaxGiven()
        {
            using (var dcmtk = new Dcmtk())
            {
                var file = dcmtk.Dump("big.dcm", Dcmtk.Image(), "+tb");
                // The reader is told big endian, yet group 2 must still decode correctly. ROWS,
                // outside group 2, must read as 2 from the file's big-endian data set.
                using (var stream = File.OpenRead(file))
                using (var reader = new ElementReader(stream, TransferSyntaxUIDs.ExplicitBig, true))
                {
                    stream.Position = 132;
                    var set = new ElementSet();
                    ReadAll(stream, reader).ForEach(set.Add);
                    Assert.Equal(TransferSyntaxUIDs.ExplicitBig, DataReader.ReadString(set[Tag.TRANSFER_SYNTAX_UID]));
                    Assert.Equal(2, DataReader.ReadInt32(set[Tag.ROWS]));
                }
            }
        }

        [Fact]
        public void ElementSetKeepsTagOrderAndMeasuresGroups()
        {
            var set = new ElementSet();
            set.Add(new ElementCreator(Tag.TRANSFER_SYNTAX_UID, TransferSyntaxUIDs.ExplicitLittle).Create(new UID("1.2.840.10008.1.2.1")));
            set.Add(new ElementCreator(Tag.FILE_META_INFORMATION_VERSION, TransferSyntaxUIDs.ExplicitLittle).Create(false, new FileMetaInformationVersion().ToBinary()));
            set.Add(new ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, TransferSyntaxUIDs.ExplicitLittle).Create(new UID("1.2.3")));
            // The elements were added out of tag order, and enumeration must return them sorted by
            // tag.
            Assert.Equal(new[] { Tag.FILE_META_INFORMATION_VERSION, Tag.MEDIA_STORAGE_SOP_CLASS_UID, Tag.TRANSFER_SYNTAX_UID }, set.Select(e => e.Tag).ToArray());

            var written = new MemoryStream();
            using (var writer = new ElementWriter(written, true)) writer.Write(set);
            // All three elements are in group 2, so the group length must equal the number of
            // bytes the writer produced for the whole set.
            Assert.Equal((uint)written.Length, set.GetGroupLength(2));
        }
    }

    static class StreamExtensions
    {
        /// <summary>
        /// Disposes the stream it is given, so callers pass a stream they don't need afterwards,
        /// such as the one from code.Data.GetStream().
        /// </summary>
        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (stream)
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
