/*
 * Scans an image's source file once to gather what decoding needs, then turns the pixel data into
 * decoded frames. Load walks the elements in file order. It picks the character sets used for text
 * values and stores the pixel intensity relationship, a VOI LUT and a linked chain of ultrasound
 * regions on the Image. It records every other element without items as text in Image.MetaData,
 * and stops at the pixel data, which it copies into a memory stream. DecodeFrames calls Load and
 * then hands that stream to the decoder matching the image's flags, while DecodeFirstFrame does
 * not call Load. Dispose releases the memory streams this object owns.
 */
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALVATIA.DICOM3.Imaging
{
    public class PixelDataDecoder : IDisposable
    {
        public PixelDataDecoder()
        {

        }

        public PixelDataDecoder(Image image)
        {
            Image = image;
        }

        /// <summary>
        /// The given sets are the starting text encodings. The file's own Specific Character Set
        /// element can replace them under the rules in Load.
        /// </summary>
        public PixelDataDecoder(Image image, string[] specificCharacterSets)
        {
            Image = image;
            SpecificCharacterSets = specificCharacterSets;
        }

        public Image Image { get; set; }
        public string[] SpecificCharacterSets { get; set; }
        /// <summary>
        /// Holds the pixel data copied by Load. It is owned here and released in Dispose.
        /// </summary>
        private Stream Stream { get; set; }
        /// <summary>
        /// Holds the index bytes repacked for compressed palette color images. It is also released
        /// in Dispose.
        /// </summary>
        private Stream SubStream { get; set; }

        /// <summary>
        /// Returns without changes when there is no image or the file is shorter than 132 bytes.
        /// The scan ends as soon as the pixel data element is copied, so metadata, LUTs and regions
        /// are picked up only when they come before the pixel data.
        /// </summary>
        public void Load()
        {
            if (Image == null)
                return;
            if (Image.SourceFile == "")
                return;

            using (var fs = new FileStream(Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length < 132)
                    return;

                // With no sets from the caller, a single default set decodes text until the file's
                // own element replaces it.
                string[] specificCharacterSets = SpecificCharacterSets;
                if (specificCharacterSets == null || specificCharacterSets.Length == 0)
                    specificCharacterSets = new string[]
                    {
                        "ISO 2022 IR 6",
                    };

                fs.Position = 128;
                // The DICM marker follows the 128-byte preamble. Without it, the elements are read
                // from the start of the file.
                int magic = (fs.ReadByte() << 24) + (fs.ReadByte() << 16) + (fs.ReadByte() << 8) + fs.ReadByte();
                if (magic != 0x4449434D)//DICM
                    fs.Position = 0;

                using (var reader = new ElementReader(fs))
                {
                    long len = fs.Length;
                    while (len > fs.Position)
                    {
                        var element = reader.Read();
                        // Only values recognized as character set strings are kept. Two or more
                        // kept values always replace the current sets. A single value replaces
                        // them only when it is not one of the names listed below, so ISO_IR 100
                        // alone leaves the current sets in place.
                        if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                        {
                            var setsData = DataReader.ReadStringArray(element);
                            if (setsData != null && setsData.Length > 0)
                            {
                                setsData = setsData.Where(s => SpecificCharacterSet.IsSpecificCharacterSetString(s)).ToArray();

                                if (setsData.Length > 0)
                                {
                                    if (setsData.Length != 1)
                                        specificCharacterSets = setsData;
                                    else
                                    {
                                        if (setsData[0] != "ISO_IR 6"
                                            && setsData[0] != "ISO 2022 IR 6"
                                            && setsData[0] != "ISO_IR 100"
                                            && setsData[0] != "ISO 2022 IR 100"
                                            && setsData[0] != "ISO IR 100")
                                            specificCharacterSets = setsData;
                                    }
                                }
                            }
                        }
                        else if(element.Tag == Tag.PIXEL_INTENSITY_RELATIONSHIP)
                        {
                            // A null or empty value leaves any earlier value on the image as it
                            // was.
                            var value = DataReader.ReadString(element);
                            if (!string.IsNullOrEmpty(value))
                                Image.PixelIntensityRelationship = value;
                        }
                        else if (element.Tag == Tag.PIXEL_DATA)
                        {
                            // The whole element is copied into memory so the stream stays usable
                            // after the file is closed. Returning here ends the scan, and later
                            // elements are not read.
                            using (var s = element.Data.GetStream(false))
                            {
                                byte[] data = new byte[s.Length];
                                s.Read(data, 0, data.Length);
                                Stream = new MemoryStream(data);
                                Stream.Position = 0;
                                return;
                            }
                        }
                        else if (element.Tag == Tag.VOI_LUT_SEQUENCE)
                        {
                            // A new VOILUT replaces any earlier one on the image. Descriptor
                            // fields and the explanation can be overwritten by later items, but
                            // Data is kept from the first item that supplies it.
                            if (element.HasItems)
                            {
                                Image.VOILUTData = new VOILUT();
                                foreach (var item in reader.Read(element))
                                {
                                    if (!item.HasItems)
                                        continue;

                                    // This flag is reset for each item, so an item's LUT data is
                                    // accepted only after a valid descriptor in that same item.
                                    // Only the first descriptor with three values that all parse
                                    // as unsigned 16-bit numbers is taken, in the order count,
                                    // first mapped value, bits. A descriptor with an unparsable
                                    // value leaves the flag false, so a later descriptor in the
                                    // item can still be taken.
                                    bool descriptorInfoExists = false;

                                    foreach (var inItem in reader.Read(item))
                                    {
                                        switch (inItem.Tag)
                                        {
                                            case Tag.LUT_DESCRIPTOR:
                                                if (!descriptorInfoExists)
                                                {
                                                    var strs = DataReader.ReadStringArray(inItem);
                                                    if (strs != null && strs.Length == 3)
                                                    {
                                                        descriptorInfoExists = true;

                                                        ushort[] values = new ushort[3];
                                                        for (int i = 0; i < values.Length; i++)
                                                        {
                                                            ushort val;
                                                            if (ushort.TryParse(strs[i], out val))
                                                                values[i] = val;
                                                            else
                                                                descriptorInfoExists = false;
                                                        }

                                                        if (descriptorInfoExists)
                                                        {
                                                            Image.VOILUTData.DescriptorCount = values[0];
                                                            Image.VOILUTData.DescriptorFirstValue = values[1];
                                                            Image.VOILUTData.DescriptorBitsStored = values[2];
                                                        }
                                                    }
                                                }
                                                break;
                                            case Tag.LUT_EXPLANATION:
                                                Image.VOILUTData.Explanation = DataReader.ReadString(inItem);
                                                break;
                                            case Tag.LUT_DATA:
                                                // LUT data that comes before a valid descriptor in
                                                // its item is skipped. The raw bytes are passed to
                                                // ScaleFilter.GetVOILUT together with the descriptor
                                                // values, a big-endian flag taken from the transfer
                                                // syntax, and whether PixelRepresentation is
                                                // nonzero.
                                                if (descriptorInfoExists && Image.VOILUTData.Data == null)
                                                {
                                                    byte[] lutData = new byte[inItem.Data.Length];
                                                    using (var lutStream = inItem.Data.GetStream())
                                                        lutStream.Read(lutData, 0, (int)inItem.Data.Length);
                                                    Image.VOILUTData.Data = ScaleFilter.GetVOILUT(lutData, Image.VOILUTData.DescriptorFirstValue, Image.VOILUTData.DescriptorBitsStored, Image.VOILUTData.DescriptorCount, Image.TransferSyntaxUID == "1.2.840.10008.1.2.2", Image.PixelRepresentation != 0);
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        else if (element.Tag == Tag.SEQUENCE_OF_ULTRASOUND_REGIONS)
                        {
                            // Each item that has content becomes one UltrasoundRegions. It is
                            // appended to the end of the image's chain before its fields are
                            // filled, so the chain follows item order. A field whose value reads
                            // as null keeps its default.
                            if (element.HasItems)
                            {
                                foreach (var item in reader.Read(element))
                                {
                                    if (!item.HasItems)
                                        continue;

                                    var usRegions = new UltrasoundRegions();
                                    SetUltrasoundRegions(Image, usRegions);

                                    foreach (var inItem in reader.Read(item))
                                    {
                                        switch (inItem.Tag)
                                        {
                                            case Tag.REGION_SPATIAL_FORMAT:
                                                {
                                                    // Integer fields are read as Int32 and cast to the
                                                    // property's own type, which may be unsigned or
                                                    // narrower.
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionSpatialFormat = (ushort)usVal;
                                                }
                                                break;
                                            case Tag.REGION_DATA_TYPE:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionDataType = (ushort)usVal;
                                                }
                                                break;
                                            case Tag.REGION_FLAGS:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionFlags = (uint)usVal;
                                                }
                                                break;
                                            case Tag.REGION_LOCATION_MIN_X0:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionLocationMinX0 = (uint)usVal;
                                                }
                                                break;
                                            case Tag.REGION_LOCATION_MIN_Y0:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionLocationMinY0 = (uint)usVal;
                                                }
                                                break;
                                            case Tag.REGION_LOCATION_MAX_X1:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionLocationMaxX1 = (uint)usVal;
                                                }
                                                break;
                                            case Tag.REGION_LOCATION_MAX_Y1:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.RegionLocationMaxY1 = (uint)usVal;
                                                }
                                                break;
                                            case Tag.REFERENCE_PIXEL_X0:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.ReferencePixelX0 = (int)usVal;
                                                }
                                                break;
                                            case Tag.REFERENCE_PIXEL_Y0:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.ReferencePixelY0 = (int)usVal;
                                                }
                                                break;
                                            case Tag.PHYSICAL_UNITS_X_DIRECTION:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.PhysicalUnitsXDirection = (ushort)usVal;
                                                }
                                                break;
                                            case Tag.PHYSICAL_UNITS_Y_DIRECTION:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.PhysicalUnitsYDirection = (ushort)usVal;
                                                }
                                                break;
                                            case Tag.REFERENCE_PIXEL_PHYSICAL_VALUE_X:
                                                {
                                                    // Reference physical values, deltas and the steering
                                                    // angle are read as doubles.
                                                    var usVal = DataReader.ReadDouble(inItem);
                                                    if (usVal != null)
                                                        usRegions.ReferencePixelPhysicalValueX = (double)usVal;
                                                }
                                                break;
                                            case Tag.REFERENCE_PIXEL_PHYSICAL_VALUE_Y:
                                                {
                                                    var usVal = DataReader.ReadDouble(inItem);
                                                    if (usVal != null)
                                                        usRegions.ReferencePixelPhysicalValueY = (double)usVal;
                                                }
                                                break;
                                            case Tag.PHYSICAL_DELTA_X:
                                                {
                                                    var usVal = DataReader.ReadDouble(inItem);
                                                    if (usVal != null)
                                                        usRegions.PhysicalDeltaX = (double)usVal;
                                                }
                                                break;
                                            case Tag.PHYSICAL_DELTA_Y:
                                                {
                                                    var usVal = DataReader.ReadDouble(inItem);
                                                    if (usVal != null)
                                                        usRegions.PhysicalDeltaY = (double)usVal;
                                                }
                                                break;
                                            case Tag.TRANSDUCER_FREQUENCY:
                                                {
                                                    var usVal = DataReader.ReadInt32(inItem);
                                                    if (usVal != null)
                                                        usRegions.TransducerFrequency = (uint)usVal;
                                                }
                                                break;
                                            case Tag.STEERING_ANGLE:
                                                {
                                                    var usVal = DataReader.ReadDouble(inItem);
                                                    if (usVal != null)
                                                        usRegions.SteeringAngle = (double)usVal;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Elements without items are stored as text keyed by their 32-bit tag
                            // number. A later element with the same tag overwrites the earlier
                            // text, and a value that reads as null is stored as an empty string.
                            // Sequences not handled above are skipped.
                            if (!element.HasItems)
                            {
                                var data = DataReader.Read(element, specificCharacterSets);
                                string value = "";
                                if(data != null)
                                    value = data.ToString();

                                if (Image.MetaData == null)
                                    Image.MetaData = new Dictionary<uint, string>();

                                if(Image.MetaData.ContainsKey(element.TagNumberUInt32))
                                    Image.MetaData[element.TagNumberUInt32] = value;
                                else
                                    Image.MetaData.Add(element.TagNumberUInt32, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends regions to the singly linked chain rooted at image.UltrasoundRegions, and makes
        /// it the root when the chain is empty.
        /// </summary>
        private void SetUltrasoundRegions(Image image, UltrasoundRegions regions)
        {
            if (image.UltrasoundRegions == null)
            {
                image.UltrasoundRegions = regions;
            }
            else
            {
                var lastRegions = NextUltrasoundRegions(image.UltrasoundRegions);
                lastRegions.Next = regions;
            }
        }

        /// <summary>
        /// Follows Next links recursively to the last node, so the recursion is as deep as the
        /// chain is long.
        /// </summary>
        private UltrasoundRegions NextUltrasoundRegions(UltrasoundRegions regions)
        {
            if (regions.Next == null)
                return regions;

            return NextUltrasoundRegions(regions.Next);
        }

        /// <summary>
        /// An exception while loading or choosing a decoder is written to the console and gives an
        /// empty sequence. The uncompressed decoders produce frames lazily with yield, reading
        /// Stream or SubStream as the caller enumerates. Dispose must therefore wait until
        /// enumeration ends, and errors raised during enumeration surface in the caller, not here.
        /// </summary>
        public IEnumerable<byte[]> DecodeFrames()
        {
            try
            {
                Load();

                // When no pixel data element is found before the end of the file, Stream stays
                // null and no frames are produced.
                if (Stream == null)
                    return Enumerable.Empty<byte[]>();

                if (Image.Uncompressed)
                    return new UncompressedPixelDataDecoder(Image, Stream).DecodeFrames();
                else if (Image.UncompressedPaletteColor)
                    return new UncompressedPaletteColorPixelDataDecoder(Image, Stream).DecodeFrames();
                else if (Image.CompressedPaletteColor)
                {
                    // Compressed frames are decoded all at once, and their index bytes are
                    // repacked into SubStream for the palette decoder. A frame of at least width ×
                    // height × 3 bytes is read as three bytes a pixel, and only the first byte of
                    // each triple is kept, so a 2×2 frame of 12 bytes yields 4 index bytes.
                    // Smaller frames are copied unchanged.
                    byte[][] frames = new CompressedPixelDataDecoder(Image, Stream).DecodeFrames().ToArray();
                    SubStream = new MemoryStream();
                    foreach (var data in frames)
                    {
                        if (data.Length >= Image.Width * Image.Height * 3)
                        {
                            for (int i = 0; i < data.Length / 3; i++)
                            {
                                SubStream.WriteByte(data[i * 3]);
                            }
                        }
                        else
                        {
                            SubStream.Write(data, 0, data.Length);
                        }
                    }
                    // The palette decoder reads each frame at a fixed offset of width × height ×
                    // index size, so the repacked frames must lie back to back in SubStream.
                    return new UncompressedPaletteColorPixelDataDecoder(Image, SubStream).DecodeFrames();
                }
                else
                    return new CompressedPixelDataDecoder(Image, Stream).DecodeFrames();
            }
            catch(System.Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                return Enumerable.Empty<byte[]>();
            }
        }

        /// <summary>
        /// This method does not call Load. The two uncompressed branches open the source file
        /// themselves, but the compressed palette branch reads Stream, which is set only by an
        /// earlier Load or DecodeFrames on this object. Any exception is written to the console and
        /// gives null.
        /// </summary>
        public byte[] DecodeFirstFrame()
        {
            try
            {
                if (Image.Uncompressed)
                    return new UncompressedPixelDataDecoder(Image).DecodeFirstFrame();
                else if (Image.UncompressedPaletteColor)
                    return new UncompressedPaletteColorPixelDataDecoder(Image).DecodeFirstFrame();
                else if (Image.CompressedPaletteColor)
                {
                    byte[] data = new CompressedPixelDataDecoder(Image, Stream).DecodeFirstFrame();
                    SubStream = new MemoryStream();
                    if (data.Length >= Image.Width * Image.Height * 3)
                    {
                        for (int i = 0; i < data.Length / 3; i++)
                        {
                            SubStream.WriteByte(data[i * 3]);
                        }
                    }
                    else
                    {
                        SubStream.Write(data, 0, data.Length);
                    }
                    // Only the first frame of the lazy sequence is requested, so only one frame is
                    // decoded.
                    return new UncompressedPaletteColorPixelDataDecoder(Image, SubStream).DecodeFrames().First();
                }
                else
                    return new CompressedPixelDataDecoder(Image).DecodeFirstFrame();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Each stream is disposed and then set to null, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Dispose();
                Stream = null;
            }

            if (SubStream != null)
            {
                SubStream.Dispose();
                SubStream = null;
            }
        }
    }
}
