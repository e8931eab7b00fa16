/*
 * Reads the red, green and blue palette color lookup tables of an image from its source file and
 * keeps them as byte arrays indexed by pixel value. Load parses every element of the file into a
 * set, then reads each color's descriptor and data by tag. When a descriptor's third value is 16,
 * that table is narrowed in place to 8 bits by keeping the high byte of each 16-bit entry. Entries
 * are read big endian only for the big-endian transfer syntax UID.
 */
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using System;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    class PaletteColorTable
    {
        protected PaletteColorTable()
        {

        }

        protected PaletteColorTable(Image image)
        {
            Image = image;
        }

        public Image Image { get; set; }

        public static PaletteColorTable Load(Image image)
        {
            var value = new PaletteColorTable(image);

            using (var fs = new FileStream(image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var reader = new ElementReader(fs))
                {
                    // A file shorter than the 128-byte preamble plus the 4-byte marker gives null
                    // instead of a table.
                    if (fs.Length < 132)
                        return null;

                    // A Part 10 file carries the DICM marker at offset 128. Without the marker,
                    // the file is parsed as bare elements from offset 0.
                    fs.Position = 128;
                    int magic = (fs.ReadByte() << 24) + (fs.ReadByte() << 16) + (fs.ReadByte() << 8) + fs.ReadByte();
                    if (magic != 0x4449434D)//DICM
                        fs.Position = 0;

                    ElementSet set = new ElementSet();

                    long len = fs.Length;
                    // Every element up to the end of the file is read, so descriptors and tables
                    // can then be looked up by tag in any order.
                    while (len > fs.Position)
                        set.Add(reader.Read());

                    Element element = set[Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                    var descriptorR = DataReader.Read(element).ToDoubleArray();

                    element = set[Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                    var descriptorG = DataReader.Read(element).ToDoubleArray();

                    element = set[Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                    var descriptorB = DataReader.Read(element).ToDoubleArray();

                    // One check decides for all three colors. If the red segmented data tag is
                    // present, green and blue are also taken from their segmented tags, and each
                    // table goes through DecodeSegmentedData with its descriptor's first value.
                    bool containsSegmented = set.Contains(Tag.SEGMENTED_RED_PALETTE_COLOR_LOOKUP_TABLE_DATA);

                    if (containsSegmented)
                        element = set[Tag.SEGMENTED_RED_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                    else
                        element = set[Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DATA];

                    // The buffer is sized from the stored data length, so 16-bit entries take two
                    // bytes each.
                    value.RedTable = new byte[element.Data.Length];
                    element.Data.GetStream().Read(value.RedTable, 0, value.RedTable.Length);

                    if (containsSegmented)
                        value.RedTable = DecodeSegmentedData((int)descriptorR[0], value.RedTable);

                    // Descriptor value 2 is bits per entry. For 16, the high bytes are packed into
                    // the first half of the same array, and the array keeps its full length.
                    if ((int)descriptorR[2] == 16)
                        To8bitColorTable(image, value.RedTable);

                    if (containsSegmented)
                        element = set[Tag.SEGMENTED_GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                    else
                        element = set[Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA];

                    value.GreenTable = new byte[element.Data.Length];
                    element.Data.GetStream().Read(value.GreenTable, 0, value.GreenTable.Length);

                    if (containsSegmented)
                        value.GreenTable = DecodeSegmentedData((int)descriptorG[0], value.GreenTable);

                    if ((int)descriptorG[2] == 16)
                        To8bitColorTable(image, value.GreenTable);

                    if (containsSegmented)
                        element = set[Tag.SEGMENTED_BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                    else
                        element = set[Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA];

                    value.BlueTable = new byte[element.Data.Length];
                    element.Data.GetStream().Read(value.BlueTable, 0, value.BlueTable.Length);

                    if (containsSegmented)
                        value.BlueTable = DecodeSegmentedData((int)descriptorB[0], value.BlueTable);

                    if ((int)descriptorB[2] == 16)
                        To8bitColorTable(image, value.BlueTable);
                }
            }
            return value;
        }

        public byte[] RedTable { get; set; }
        public byte[] GreenTable { get; set; }
        public byte[] BlueTable { get; set; }

        /// <summary>
        /// The conversion works in place. Result byte i is written while entry i is read from bytes
        /// 2i and 2i+1, which are never behind the write position, so no input is overwritten
        /// before it is read.
        /// </summary>
        unsafe private static void To8bitColorTable(Image image, byte[] data)
        {
            fixed (void* fdata = &data[0])
            {
                int count = data.Length / 2;
                if (image.TransferSyntaxUID == "1.2.840.10008.1.2.2")
                    To8bitColorTableBigEndian(fdata, count);
                else
                    To8bitColorTableLittleEndian(fdata, count);
            }
        }

        /// <summary>
        /// Little-endian entries keep the high byte second. For example, bytes 0x34 0x12 form entry
        /// 0x1234 and give result byte 0x12.
        /// </summary>
        unsafe private static void To8bitColorTableLittleEndian(void* data, int count)
        {
            var  ushortData = (ushort*)data;
            byte* byteData = (byte*)data;
            for (int i = 0; i < count; i++)
            {
                *byteData = (byte)(*ushortData >> 8);
                byteData++;
                ushortData++;
            }
        }

        /// <summary>
        /// Big-endian entries keep the high byte first, so result byte i is simply byte 2i. For
        /// example, bytes 0x12 0x34 give 0x12.
        /// </summary>
        unsafe private static void To8bitColorTableBigEndian(void* data, int count)
        {
            var byteData = (byte*)data;
            for (int i = 0; i < count; i++)
                byteData[i] = (byte)(((byteData[i * 2] << 8) | (byteData[(i * 2) + 1])) >> 8);
        }

        private static byte[] DecodeSegmentedData(int descriptor, byte[] src)
        {
            throw new NotSupportedException("Segmented lut.");
        }

        private static int Linear(int y1, byte[] result, int x, int len)
        {
            if(x == 0)
                throw new Exception("Segmented lut3.");

            int y0 = result[x - 1];
            int deltay = y1 - y0;
            for (int i = 1; i <= len; i++)
                result[x++] = (byte)(y0 + deltay * i / len >> 8);
            return x;
        }
    }
}
