/*
 * Checks pixel decoding bit for bit. Each test writes a small image as dump text based on
 * MonoDump, edits that text into other sample formats, turns it into a file through Dcmtk, and may
 * re-encode it with RLE, JPEG or JPEG 2000. It then reads the file with ImageReader and decodes
 * its frames with PixelDataDecoder. The expected frames are the raw samples: 16-bit samples as two
 * bytes each, and 8-bit and colour samples as bytes in pixel order.
 */
using System;
using System.IO;
using System.Linq;
using CALVATIA.DICOM3.Imaging;
using Xunit;

namespace CALVATIA.Tests
{
    public class ImagingTests
    {
        /// <summary>
        /// Twelve samples for the 4 by 3 image, spanning 0 to 4095 so that all 12 stored bits are
        /// used.
        /// </summary>
        private static readonly ushort[] Mono = { 0, 1, 2, 3, 100, 200, 300, 4095, 4000, 2048, 7, 1000 };
        /// <summary>
        /// Signed 12-bit samples, ranging from -2048 to 2047.
        /// </summary>
        private static readonly short[] Signed = { -2048, -1, 0, 1, 2047, -100, 5, 6, -7, 100, 300, -300 };

        /// <summary>
        /// A 4 x 3 image of the given samples, 16 bits allocated, 12 stored.
        /// </summary>
        private static string MonoDump(string samples, int signed) => $@"
(0008,0016) UI =SecondaryCaptureImageStorage
(0008,0018) UI [1.2.3.9]
(0008,0060) CS [OT]
(0020,000d) UI [1.2.3]
(0020,000e) UI [1.2.3.4]
(0020,0013) IS [3]
(0028,0002) US 1
(0028,0004) CS [MONOCHROME2]
(0028,0010) US 3
(0028,0011) US 4
(0028,0100) US 16
(0028,0101) US 12
(0028,0102) US 11
(0028,0103) US {signed}
(0028,1050) DS [40\50]
(0028,1051) DS [400\500]
(7fe0,0010) OW {samples}
";

        /// <summary>
        /// Writes each value as four hex digits, joined with backslashes; for example, 4095 becomes
        /// 0fff.
        /// </summary>
        private static string Hex(ushort[] values) => string.Join("\\", values.Select(v => v.ToString("x4")));

        /// <summary>
        /// The file is closed once the header is read. SourceFile is set before PixelDataDecoder is
        /// built from the image, and ToArray decodes every frame at once.
        /// </summary>
        private static Image Decode(string file, out byte[][] frames)
        {
            Image image;
            using (var stream = File.OpenRead(file)) image = ImageReader.Read(stream);
            image.SourceFile = file;
            frames = new PixelDataDecoder(image).DecodeFrames().ToArray();
            return image;
        }

        [Theory]
        [InlineData("")]
        [InlineData("dcmcrle")]
        [InlineData("dcmcjpeg +el +sv 1")]
        [InlineData("dcmcjpeg +el +sv 2")]
        [InlineData("dcmcjpeg +el +sv 4")]
        [InlineData("dcmcjpeg +el +sv 5")]
        [InlineData("dcmcjpeg +el +sv 6")]
        [InlineData("dcmcjpeg +el +sv 7")]
        public void DecodesMonochromeFramesBitExact(string encoder)
        {
            using (var dcmtk = new Dcmtk())
            {
                var file = dcmtk.Dump("raw.dcm", MonoDump(Hex(Mono), 0), "+te");
                if (encoder != "")
                {
                    // The first word names the tool and the rest are its options, followed by the
                    // quoted input and output paths.
                    var parts = encoder.Split(new[] { ' ' }, 2);
                    var encoded = dcmtk.Path_("encoded.dcm");
                    Dcmtk.Run(parts[0], (parts.Length > 1 ? parts[1] + " " : "") + $"\"{file}\" \"{encoded}\"");
                    file = encoded;
                }

                byte[][] frames;
                var image = Decode(file, out frames);

                Assert.Equal(4, image.Width);
                Assert.Equal(3, image.Height);
                Assert.Equal(3, image.InstanceNumber);
                Assert.Equal(new[] { 400, 500 }, image.WindowLevels.Select(w => w.Width));
                Assert.Single(frames);
                // The expected frame is each sample as two bytes in BitConverter's order, and
                // every lossless codec must return exactly these bytes.
                Assert.Equal(Mono.SelectMany(BitConverter.GetBytes), frames[0]);
                Assert.Equal(4095, image.MaxValues[0]);
                Assert.Equal(0, image.MinValues[0]);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("dcmcjpeg +el +sv 7")]
        public void DecodesSignedSamples(string encoder)
        {
            using (var dcmtk = new Dcmtk())
            {
                // Negative samples are stored as 12-bit two's complement, so -1 becomes 0fff and
                // -2048 becomes 0800. The decoded frame must sign-extend them back to 16 bits,
                // turning 0fff into ffff.
                var file = dcmtk.Dump("raw.dcm", MonoDump(Hex(Signed.Select(v => (ushort)(v & 0x0fff)).ToArray()), 1), "+te");
                if (encoder != "")
                {
                    var encoded = dcmtk.Path_("encoded.dcm");
                    // Only whether encoder is empty matters here, because the JPEG options are
                    // fixed.
                    Dcmtk.Run("dcmcjpeg", $"+el +sv 7 \"{file}\" \"{encoded}\"");
                    file = encoded;
                }

                byte[][] frames;
                var image = Decode(file, out frames);

                Assert.Equal(Signed.SelectMany(BitConverter.GetBytes), frames[0]);
                Assert.Equal(2047, image.MaxValues[0]);
                Assert.Equal(-2048, image.MinValues[0]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DecodesRgbFrames(bool rle)
        {
            // 36 bytes, three per pixel for 12 pixels, with values 0, 7, ... 245.
            var rgb = Enumerable.Range(0, 12 * 3).Select(i => (byte)(i * 7)).ToArray();
            using (var dcmtk = new Dcmtk())
            {
                // Turns the dump into three 8-bit samples per pixel with planar configuration 0.
                // Each Replace must match MonoDump's text exactly, line breaks included.
                var dump = MonoDump("", 0).Replace("(0028,0002) US 1", "(0028,0002) US 3\n(0028,0006) US 0").Replace("MONOCHROME2", "RGB")
                    .Replace("(0028,0100) US 16\n(0028,0101) US 12\n(0028,0102) US 11", "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7")
                    .Replace("(7fe0,0010) OW ", "(7fe0,0010) OB " + string.Join("\\", rgb.Select(b => b.ToString("x2"))));
                var file = dcmtk.Dump("rgb.dcm", dump, "+te");
                if (rle)
                {
                    Dcmtk.Run("dcmcrle", $"\"{file}\" \"{file}.rle\"");
                    file += ".rle";
                }

                byte[][] frames;
                var image = Decode(file, out frames);

                Assert.Equal("RGB", image.PhotometricInterpretation);
                Assert.Equal(rgb, frames[0]);
            }
        }

        [Fact]
        public void DecodesYbrFull422Frames()
        {
            using (var dcmtk = new Dcmtk())
            {
                // A 2 by 2 image in which each row holds two luma bytes followed by one shared
                // pair of chroma bytes.
                var dump = MonoDump("", 0).Replace("(0028,0002) US 1", "(0028,0002) US 3\n(0028,0006) US 0").Replace("MONOCHROME2", "YBR_FULL_422")
                    .Replace("(0028,0010) US 3\n(0028,0011) US 4", "(0028,0010) US 2\n(0028,0011) US 2")
                    .Replace("(0028,0100) US 16\n(0028,0101) US 12\n(0028,0102) US 11", "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7")
                    .Replace("(7fe0,0010) OW ", "(7fe0,0010) OB 64\\c8\\80\\e4\\32\\3c\\80\\80");
                byte[][] frames;
                Decode(dcmtk.Dump("ybr.dcm", dump, "+te"), out frames);
                // The first row has luma 100 and 200 with chroma 128 and 228. For the first pixel,
                // red is 100 + 1.402 × 100 ≈ 240, green is 100 − 0.714 × 100 ≈ 29 and blue is 100;
                // for the second pixel, red exceeds 255 and is clamped. The second row has neutral
                // chroma, so its pixels are gray 50 and 60.
                Assert.Equal(new byte[] { 240, 29, 100, 255, 129, 200, 50, 50, 50, 60, 60, 60 }, frames[0]);
            }
        }

        [Fact]
        public void ReadsDecimalsInAnyCultureAndOnlyTheStoredBits()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // This culture uses a comma as its decimal separator, yet 400.5 must still be read as
            // a number and give a window width of 400.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using (var dcmtk = new Dcmtk())
                {
                    var samples = (ushort[])Mono.Clone();
                    // 0x1005 has a bit set above the 12 stored bits. Only the low 12 bits are
                    // kept, so the first sample decodes as 5.
                    samples[0] = 0x1005;
                    byte[][] frames;
                    var image = Decode(dcmtk.Dump("raw.dcm", MonoDump(Hex(samples), 0).Replace("[400\\500]", "[400.5\\500]"), "+te"), out frames);
                    Assert.Equal(400, image.WindowLevels[0].Width);
                    Assert.Equal(5, BitConverter.ToInt16(frames[0], 0));
                }
            }
            finally
            {
                // Restored in finally so later tests run in the original culture.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DecodesJpeg2000Frames()
        {
            using (var dcmtk = new Dcmtk())
            {
                var pgm = dcmtk.Path_("m.pgm");
                // A binary PGM with a maximum of 4095, so each sample takes two bytes, high byte
                // first.
                File.WriteAllBytes(pgm, System.Text.Encoding.ASCII.GetBytes("P5\n4 3\n4095\n").Concat(Mono.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray());
                var ppm = dcmtk.Path_("c.ppm");
                var rgb = Enumerable.Range(0, 36).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(ppm, System.Text.Encoding.ASCII.GetBytes("P6\n4 3\n255\n").Concat(rgb).ToArray());
                Dcmtk.Run("opj_compress", $"-i \"{pgm}\" -o \"{dcmtk.Path_("m.j2k")}\" -n 1");
                Dcmtk.Run("opj_compress", $"-i \"{ppm}\" -o \"{dcmtk.Path_("c.j2k")}\" -n 1");
                // Encapsulated pixel data for the dump: an empty first item, then one item loaded
                // from the given file path, then the sequence delimiter.
                var encapsulated = "(7fe0,0010) OB (PixelSequence)\n  (fffe,e000) pi (no value available)\n  (fffe,e000) pi ={0}\n(fffe,e0dd) na (SequenceDelimitationItem)\n";

                byte[][] frames;
                var mono = MonoDump("", 0).Replace("(7fe0,0010) OW \n", string.Format(encapsulated, dcmtk.Path_("m.j2k")));
                // The transfer syntax line is prepended so that the file is written as JPEG 2000
                // lossless.
                var image = Decode(dcmtk.Dump("m.dcm", "(0002,0010) UI =JPEG2000LosslessOnly\n" + mono, "+t="), out frames);
                Assert.Equal(Mono.SelectMany(BitConverter.GetBytes), frames[0]);
                Assert.Equal(4095, image.MaxValues[0]);

                var color = MonoDump("", 0).Replace("(0028,0002) US 1", "(0028,0002) US 3\n(0028,0006) US 0").Replace("MONOCHROME2", "RGB")
                    .Replace("(0028,0100) US 16\n(0028,0101) US 12\n(0028,0102) US 11", "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7")
                    .Replace("(7fe0,0010) OW \n", string.Format(encapsulated, dcmtk.Path_("c.j2k")));
                Decode(dcmtk.Dump("c.dcm", "(0002,0010) UI =JPEG2000LosslessOnly\n" + color, "+t="), out frames);
                Assert.Equal(rgb, frames[0]);
            }
        }

        [Fact]
        public void DecodesEightBitPaletteAndJpeg()
        {
            // 64 gray levels for an 8 by 8 image: 0, 4, ... 252.
            var gray = Enumerable.Range(0, 64).Select(i => (byte)(i * 4)).ToArray();
            using (var dcmtk = new Dcmtk())
            {
                var dump = MonoDump("", 0).Replace("(0028,0010) US 3\n(0028,0011) US 4", "(0028,0010) US 8\n(0028,0011) US 8")
                    .Replace("(0028,0100) US 16\n(0028,0101) US 12\n(0028,0102) US 11", "(0028,0100) US 8\n(0028,0101) US 8\n(0028,0102) US 7")
                    .Replace("(7fe0,0010) OW ", "(7fe0,0010) OB " + string.Join("\\", gray.Select(b => b.ToString("x2"))));
                var file = dcmtk.Dump("gray.dcm", dump, "+te");
                byte[][] frames;
                Decode(file, out frames);
                Assert.Equal(gray, frames[0]);

                Dcmtk.Run("dcmcjpeg", $"+eb \"{file}\" \"{file}.jpg.dcm\"");
                Decode(file + ".jpg.dcm", out frames);
                Assert.Equal(gray.Length, frames[0].Length);
                // Baseline JPEG is lossy, so only the length must match exactly and the mean
                // absolute error must stay below 4.
                Assert.True(gray.Zip(frames[0], (a, b) => Math.Abs(a - b)).Average() < 4);
                Dcmtk.Run("dcmcjpeg", $"+el +sv 5 \"{file}\" \"{file}.ll.dcm\"");
                Decode(file + ".ll.dcm", out frames);
                Assert.Equal(gray, frames[0]);

                // A 256-entry palette in which entry i is i × 256, so each entry's high byte
                // equals its index. The descriptors give 256 entries, starting at 0, with 16 bits
                // each.
                var lut = string.Join("\\", Enumerable.Range(0, 256).Select(i => (i * 256).ToString("x4")));
                var palette = dump.Replace("MONOCHROME2", "PALETTE COLOR") + $@"
(0028,1101) US 256\0\16
(0028,1102) US 256\0\16
(0028,1103) US 256\0\16
(0028,1201) OW {lut}
(0028,1202) OW {lut}
(0028,1203) OW {lut}
";
                Decode(dcmtk.Dump("palette.dcm", palette, "+te"), out frames);
                // Each gray g maps to g × 256 in all three tables, and the expected output is g
                // three times per pixel. The decoder therefore has to keep the high byte, so that
                // 4 gives 0400 and then 4.
                Assert.Equal(gray.SelectMany(g => new[] { g, g, g }), frames[0]);

                // Two 3 by 3 frames taken from the first 18 gray bytes, so frame 1 starts at byte
                // 9.
                var twoFrames = palette.Replace("(0028,0010) US 8\n(0028,0011) US 8", "(0028,0008) IS [2]\n(0028,0010) US 3\n(0028,0011) US 3")
                    .Replace(string.Join("\\", gray.Select(b => b.ToString("x2"))), string.Join("\\", gray.Take(18).Select(b => b.ToString("x2"))));
                Decode(dcmtk.Dump("frames.dcm", twoFrames, "+te"), out frames);
                Assert.Equal(gray.Skip(9).Take(9).SelectMany(g => new[] { g, g, g }), frames[1]);
            }
        }
    }
}
