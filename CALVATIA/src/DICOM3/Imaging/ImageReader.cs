/*
 * Parses a stream into an Image header. It returns null when the stream is shorter than 132 bytes
 * or the four bytes at offset 128 differ from a fixed constant. Otherwise it reads elements to the
 * end of the stream and copies known tags onto defaults that stand when a tag is absent. Pixel
 * values are not loaded; PixelData keeps only the stream position where the pixel data value
 * begins. Window width and center strings are held until the loop ends and then paired into
 * WindowLevels.
 */
using System;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;
using System.IO;
using System.Windows;

namespace CALVATIA.DICOM3.Imaging
{
    public static class ImageReader
    {
        public static Image Read(Stream input)
        {
            using (ElementReader reader = new ElementReader(input, true))
            {
                if (input.Length < 132)
                {
                    return null;
                }

                // The first 128 bytes are skipped and never checked.
                input.Position = 128;

                // Assembles the four bytes big-endian; the length check above guarantees all four
                // exist.
                if ((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte()
                        != 0x4449434D)
                {
                    return null;
                }

                // Defaults for absent tags, for example one frame and 8 bits stored with high bit
                // 7. PixelData of -1 means no pixel data element was seen.
                var result = new Image();
                var length = input.Length;
                var centerValue = "";
                var widthValue = "";
                var modality = "";
                result.NumberOfFrames = 1;
                result.TransferSyntaxUID = "1.2.840.10008.1.2";
                result.PixelSpacing = new Point(0, 0);
                result.PixelAspectRatio = new Point(1, 1);
                result.PhotometricInterpretation = "MONOCHROME2";
                result.RescaleSlope = 1;
                result.SamplesPerPixel = 1;
                result.BitsAllocated = 8;
                result.BitsStored = 8;
                result.HighBit = 7;
                result.PixelData = -1;

                // Reads every element in the stream, including pixel data, until the position
                // reaches the length.
                while (length > input.Position)
                {
                    var element = reader.Read();
                    var tag = element.Tag;

                    switch (tag)
                    {
                        // Trailing NUL padding is trimmed so the UID compares equal to the
                        // constants in CompressedPixelDataDecoder.DecodeFrame.
                        case Tag.TRANSFER_SYNTAX_UID: result.TransferSyntaxUID = (DataReader.ReadString(element) ?? "1.2.840.10008.1.2").TrimEnd('\0'); break;
                        case Tag.SPECIFIC_CHARACTER_SET:
                            // The value is read but discarded.
                            DataReader.ReadStringArray(element);
                            break;
                        case Tag.IMAGE_TYPE: result.ImageType = DataReader.ReadString(element); break;
                        case Tag.INSTANCE_NUMBER: result.InstanceNumber = DataReader.ReadInt32(element); break;
                        // Zero, negative or missing values become 1, so the per-frame arrays
                        // always get at least one slot.
                        case Tag.NUMBER_OF_FRAMES: result.NumberOfFrames = Math.Max(1, DataReader.ReadInt32(element) ?? 1); break;
                        // Whichever of the two spacing tags appears later in the stream wins.
                        case Tag.IMAGER_PIXEL_SPACING: result.PixelSpacing = DataReader.ReadString(element).ToPixelSpacing(); break;
                        case Tag.PIXEL_SPACING: result.PixelSpacing = DataReader.ReadString(element).ToPixelSpacing(); break;
                        case Tag.PIXEL_ASPECT_RATIO: result.PixelAspectRatio = DataReader.ReadString(element).ToPixelAspectRatio(); break;
                        case Tag.SLICE_THICKNESS: result.SliceThickness = DataReader.ReadDouble(element); break;
                        case Tag.SPACING_BETWEEN_SLICES: result.SpacingBetweenSlices = DataReader.ReadDouble(element); break;
                        case Tag.SLICE_LOCATION: result.SliceLocation = DataReader.ReadDouble(element); break;
                        case Tag.PATIENT_ORIENTATION: result.PatientOrientation = DataReader.ReadString(element); break;
                        case Tag.IMAGE_POSITION_PATIENT: result.ImagePositionPatient = DataReader.ReadString(element).ToImagePositionPatient(); break;
                        case Tag.IMAGE_ORIENTATION_PATIENT: result.ImageOrientationPatient = DataReader.ReadString(element).ToImageOrientationPatient(); break;
                        case Tag.PHOTOMETRIC_INTERPRETATION: result.PhotometricInterpretation = (DataReader.ReadString(element) ?? "MONOCHROME2").TrimEnd('\0'); break;
                        case Tag.MODALITY: modality = DataReader.ReadString(element); break;
                        case Tag.COLUMNS: result.Width = DataReader.ReadInt32(element) ?? 0; break;
                        case Tag.ROWS: result.Height = DataReader.ReadInt32(element) ?? 0; break;
                        // Read as an integer, defaulting to 0.
                        case Tag.RESCALE_INTERCEPT: result.RescaleIntercept = DataReader.ReadInt32(element) ?? 0; break;
                        case Tag.RESCALE_SLOPE: result.RescaleSlope = DataReader.ReadDouble(element) ?? 1; break;
                        case Tag.RESCALE_TYPE: result.RescaleType = DataReader.ReadString(element); break;
                        case Tag.WINDOW_WIDTH: widthValue = DataReader.ReadString(element); break;
                        case Tag.WINDOW_CENTER: centerValue = DataReader.ReadString(element); break;
                        case Tag.SAMPLES_PER_PIXEL: result.SamplesPerPixel = DataReader.ReadInt32(element) ?? 1; break;
                        case Tag.PLANAR_CONFIGURATION: result.PlanarConfiguration = DataReader.ReadInt32(element) ?? 0; break;
                        case Tag.BITS_ALLOCATED: result.BitsAllocated = DataReader.ReadInt32(element) ?? 8; break;
                        case Tag.BITS_STORED: result.BitsStored = DataReader.ReadInt32(element) ?? 8; break;
                        case Tag.HIGH_BIT: result.HighBit = DataReader.ReadInt32(element) ?? 7; break;
                        case Tag.PIXEL_REPRESENTATION: result.PixelRepresentation = DataReader.ReadInt32(element) ?? 0; break;
                        // True only for the exact string "01".
                        case Tag.LOSSY_IMAGE_COMPRESSION: result.LossyImageCompression = DataReader.ReadString(element) == "01"; break;
                        // Stores the position of the element's data as an int, so the offset must
                        // fit in Int32.
                        case Tag.PIXEL_DATA: result.PixelData = element.Data == null ? -1 : (int)(element.Data as StreamData).Position; break;
                    }
                }
                // The spelling is matched exactly as written.
                if (result.RescaleType == "Houndsfield Unit")
                {
                    result.RescaleType = "HU";
                }

                if (result.PhotometricInterpretation == "MONOCHROME2" ||
                    result.PhotometricInterpretation == "MONOCHROME1"
                    )
                {

                    // Monochrome CT images are labelled HU unless the rescale type already reads
                    // OD.
                    if (modality == "CT" && result.RescaleType != "OD")
                    {
                        result.RescaleType = "HU";
                    }
                }
                // Empty width or center strings give an empty array.
                result.WindowLevels = widthValue.ToWindowLevels(centerValue);

                return result;
            }
        }
    }
}
