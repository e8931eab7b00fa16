using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Windows;

namespace CALVATIA.DICOM3.Imaging
{
    public class Image
    {

        public Image()
        {

        }

        public string TransferSyntaxUID { get; set; }

        public int? InstanceNumber { get; set; }

        public string ImageType { get; set; }

        public int NumberOfFrames { get; set; }

        public Point PixelSpacing { get; set; }

        public Point PixelAspectRatio { get; set; }

        public double? SliceThickness { get; set; }

        public double? SpacingBetweenSlices { get; set; }

        public double? SliceLocation { get; set; }

        public string PatientOrientation { get; set; }

        public double[] ImagePositionPatient { get; set; }

        public double[] ImageOrientationPatient { get; set; }

        public string PhotoMatricInterpretation { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int RescaleIntercept { get; set; }

        public double RescaleSlope { get; set; }

        public string RescaleType { get; set; }

        public WindowLevel[] WindowLevels { get; set; }

        public int SamplesPerPixel { get; set; }

        public int PlanarConfiguration { get; set; }

        public int BitsAllocated { get; set; }

        public int BitsStored { get; set; }

        public int HighBit { get; set; }

        public int PixelRepresentation { get; set; }

        public int PixelData { get; set; }

        public bool LossyImageCompression { get; set; }

        public int[] MinValues { get; set; }

        public int[] MaxValues { get; set; }

        public string TempFolder { get; set; }

        public string SourceFile { get; set; }

        [IgnoreDataMember]
        public bool Unsigned => this.PixelRepresentation == 0;

        [IgnoreDataMember]
        public bool Uncompressed => (this.TransferSyntaxUID == "1.2.840.10008.1.2" || this.TransferSyntaxUID == "1.2.840.10008.1.2.1" || this.TransferSyntaxUID == "1.2.840.10008.1.2.2") && this.PhotoMatricInterpretation != "PALETTE COLOR";
        [IgnoreDataMember]
        public bool UncompressedPaletteColor => (this.TransferSyntaxUID == "1.2.840.10008.1.2" || this.TransferSyntaxUID == "1.2.840.10008.1.2.1" || this.TransferSyntaxUID == "1.2.840.10008.1.2.2") && this.PhotoMatricInterpretation == "PALETTE COLOR";

        [IgnoreDataMember]
        internal PaletteColorTable PaletteColorTable { get; set; }

        internal void LoadPaletteColorTable()
        {
            PaletteColorTable = PaletteColorTable.Load(this);
        }
    }
}
