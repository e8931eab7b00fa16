/*
 * Holds the attributes of one DICOM image as a property bag, with computed flags that classify its
 * pixel encoding from the transfer syntax UID and photometric interpretation. Members marked
 * IgnoreDataMember are left out of data-contract serialization. After a round trip the derived
 * flags are recomputed, and the palette table, source file, temp folder and VOI LUT values are
 * absent. Ultrasound regions form a chain through Next, and the VOILUT class carries a lookup
 * table's descriptor values and data.
 */
using System.Collections.Generic;
using System.Windows;
using System.Runtime.Serialization;

namespace CALVATIA.DICOM3.Imaging
{
    public class Image
    {
        /// <summary>
        /// Starts every optional value as null, so callers can test for null to see whether that
        /// value was ever set.
        /// </summary>
        public Image()
        {
            this.SliceThickness = null;
            this.SliceLocation = null;
            this.SpacingBetweenSlices = null;
            this.WindowLevels = null;
            this.PaletteColorTable = null;
            this.InstanceNumber = null;
            this.MetaData = null;
            this.UltrasoundRegions = null;
            this.VOILUT = null;
        }
        public string SOPInstanceUID { get; set; }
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
        public string PhotometricInterpretation { get; set; }
        /// <summary>
        /// Mirrors PhotometricInterpretation with no storage of its own, so the two always agree.
        /// </summary>
        public string PhotoMatricInterpretation { get { return this.PhotometricInterpretation; } }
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
        /// <summary>
        /// True only when PixelRepresentation is 0; 1 or any other value reads as signed. It is
        /// recomputed rather than serialized.
        /// </summary>
        [IgnoreDataMember()]
        public bool Unsigned { get { return PixelRepresentation == 0; } }
        public int PixelData { get; set; }
        public bool LossyImageCompression { get; set; }
        /// <summary>
        /// True for the three uncompressed transfer syntaxes (implicit VR little endian, explicit
        /// VR little endian and explicit VR big endian), unless the image is palette colour. A null
        /// UID gives false here, and a compressed non-palette image leaves all three flags false.
        /// </summary>
        [IgnoreDataMember()]
        public bool Uncompressed
        {
            get
            {
                return
                    (this.TransferSyntaxUID == "1.2.840.10008.1.2" || this.TransferSyntaxUID == "1.2.840.10008.1.2.1" || this.TransferSyntaxUID == "1.2.840.10008.1.2.2") &&
                    this.PhotometricInterpretation != "PALETTE COLOR";
            }
        }
        [IgnoreDataMember()]
        public bool UncompressedPaletteColor
        {
            get
            {
                return
                    (this.TransferSyntaxUID == "1.2.840.10008.1.2" || this.TransferSyntaxUID == "1.2.840.10008.1.2.1" || this.TransferSyntaxUID == "1.2.840.10008.1.2.2") &&
                    this.PhotometricInterpretation == "PALETTE COLOR";
            }
        }
        /// <summary>
        /// The negated test means any UID outside the three, including null, counts as compressed.
        /// With PALETTE COLOR and UID 1.2.840.10008.1.2.4.50 this is true while the two flags above
        /// are false. For a palette colour image, exactly one of UncompressedPaletteColor and
        /// CompressedPaletteColor is true.
        /// </summary>
        [IgnoreDataMember()]
        public bool CompressedPaletteColor
        {
            get
            {
                return
                    (this.TransferSyntaxUID != "1.2.840.10008.1.2" && this.TransferSyntaxUID != "1.2.840.10008.1.2.1" && this.TransferSyntaxUID != "1.2.840.10008.1.2.2") &&
                    this.PhotometricInterpretation == "PALETTE COLOR";
            }
        }
        /// <summary>
        /// Not serialized, so a deserialized image has no table until LoadPaletteColorTable runs
        /// again.
        /// </summary>
        [IgnoreDataMember]
        internal PaletteColorTable PaletteColorTable { get; set; }
        /// <summary>
        /// Builds the table from this whole image through PaletteColorTable.Load and replaces any
        /// earlier table.
        /// </summary>
        internal void LoadPaletteColorTable()
        {
            this.PaletteColorTable = CALVATIA.DICOM3.Imaging.PaletteColorTable.Load(this);
        }
        [IgnoreDataMember()]
        public string TempFolder { get; set; }
        public Dictionary<uint, string> MetaData { get; set; }
        public UltrasoundRegions UltrasoundRegions { get; set; }
        public int[] MinValues { get; set; }
        public int[] MaxValues { get; set; }
        [IgnoreDataMember()]
        public string SourceFile { get; set; }
        [IgnoreDataMember()]
        public int? VOILUT { get; set; }
        [IgnoreDataMember()]
        public VOILUT VOILUTData { get; set; }
        public double? FPS { get; set; }
        public string PixelIntensityRelationship { get; set; }
    }
    /// <summary>
    /// One ultrasound region. Further regions hang off Next as a singly linked chain ending in
    /// null, and each nullable field stays null when not set.
    /// </summary>
    public class UltrasoundRegions
    {
        public ushort? RegionSpatialFormat { get; set; }
        public ushort? RegionDataType { get; set; }
        public uint? RegionFlags { get; set; }
        public uint? RegionLocationMinX0 { get; set; }
        public uint? RegionLocationMinY0 { get; set; }
        public uint? RegionLocationMaxX1 { get; set; }
        public uint? RegionLocationMaxY1 { get; set; }
        public int? ReferencePixelX0 { get; set; }
        public int? ReferencePixelY0 { get; set; }
        public ushort? PhysicalUnitsXDirection { get; set; }
        public ushort? PhysicalUnitsYDirection { get; set; }
        public double? ReferencePixelPhysicalValueX { get; set; }
        public double? ReferencePixelPhysicalValueY { get; set; }
        public double? PhysicalDeltaX { get; set; }
        public double? PhysicalDeltaY { get; set; }
        public uint? TransducerFrequency { get; set; }
        public double? SteeringAngle { get; set; }
        public UltrasoundRegions Next { get; set; }
    }
    /// <summary>
    /// Holds a lookup table as three descriptor values, an explanation and the table entries in
    /// Data.
    /// </summary>
    public class VOILUT
    {
        public ushort DescriptorCount { get; set; }
        public ushort DescriptorFirstValue { get; set; }
        public ushort DescriptorBitsStored { get; set; }
        public string Explanation { get; set; }
        public int[] Data { get; set; }
    }
}
