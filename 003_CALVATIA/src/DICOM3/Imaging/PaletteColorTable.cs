using CALVATIA.DICOM3.IO;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    internal partial class PaletteColorTable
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
            PaletteColorTable table = new PaletteColorTable(image);
            using (FileStream stream = new FileStream(image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ElementReader reader = new ElementReader(stream, image.TransferSyntaxUID))
            {
                if (stream.Length < 132)
                    return null;

                stream.Position = 0x80;
                if ((stream.ReadByte() << 24) + (stream.ReadByte() << 16)
                    + (stream.ReadByte() << 8) + stream.ReadByte() != 0x4449434D)
                {
                    stream.Position = 0;
                }

                ElementSet set = new ElementSet();

                long endposition = stream.Length;
                while (endposition > stream.Position)
                {
                    set.Add(reader.Read());
                }

                Element element = set[Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                double[] redDescriptor = CALVATIA.DICOM3.Util.DataReader.Read(element).ToDoubleArray();
                element = set[Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                double[] greenDescriptor = CALVATIA.DICOM3.Util.DataReader.Read(element).ToDoubleArray();
                element = set[Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DESCRIPTOR];
                double[] blueDescriptor = CALVATIA.DICOM3.Util.DataReader.Read(element).ToDoubleArray();
                bool segmented = set.Contains(Tag.SEGMENTED_RED_PALETTE_COLOR_LOOKUP_TABLE_DATA);
                if (segmented)
                    element = set[Tag.SEGMENTED_RED_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                else
                    element = set[Tag.RED_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                table.RedTable = new byte[element.Data.Length];
                element.Data.GetStream().Read(table.RedTable, 0, table.RedTable.Length);
                if (segmented)
                    table.RedTable = DecodeSegmentedData((int)redDescriptor[0], table.RedTable);
                if ((int)redDescriptor[2] == 16)
                    To8bitColorTable(image, table.RedTable);

                if (segmented)
                    element = set[Tag.SEGMENTED_GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                else
                    element = set[Tag.GREEN_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                table.GreenTable = new byte[element.Data.Length];
                element.Data.GetStream().Read(table.GreenTable, 0, table.GreenTable.Length);
                if (segmented)
                    table.GreenTable = DecodeSegmentedData((int)greenDescriptor[0], table.GreenTable);
                if ((int)greenDescriptor[2] == 16)
                    To8bitColorTable(image, table.GreenTable);

                if (segmented)
                    element = set[Tag.SEGMENTED_BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                else
                    element = set[Tag.BLUE_PALETTE_COLOR_LOOKUP_TABLE_DATA];
                table.BlueTable = new byte[element.Data.Length];
                element.Data.GetStream().Read(table.BlueTable, 0, table.BlueTable.Length);
                if (segmented)
                    table.BlueTable = DecodeSegmentedData((int)blueDescriptor[0], table.BlueTable);
                if ((int)blueDescriptor[2] == 16)
                    To8bitColorTable(image, table.BlueTable);
            }

            return table;
        }

        public byte[] RedTable { get; set; }
        public byte[] GreenTable { get; set; }
        public byte[] BlueTable { get; set; }

        unsafe static void To8bitColorTableLittleEndian(void* data, int count)
        {
            ushort* samples = (ushort*)data;
            byte* src = (byte*)data;

            for (int i = 0; i < count; i++)
            {
                *src = (byte)(*samples >> 8);
                src++;
                samples++;
            }
        }
        unsafe static void To8bitColorTableBigEndian(void* data, int count)
        {
            byte* src = (byte*)data;

            for (int i = 0; i < count; i++)
            {
                src[i] = (byte)(((src[i * 2] << 8) | src[i * 2 + 1]) >> 8);
            }
        }
        static byte[] DecodeSegmentedData(int descripter, byte[] src)
        {
            throw new System.NotSupportedException("Segmented lut.");
        }
        static int Linear(int y1, byte[] result, int x, int len)
        {
            if (x == 0)
                throw new System.Exception("Segmented lut3.");

            int y0 = result[x - 1];
            int yd = y1 - y0;

            for (int i = 1; i <= len; i++)
            {
                result[x++] = (byte)((y0 + (yd * i / len)) >> 8);
            }

            return x;
        }
    }
}
