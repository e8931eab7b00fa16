/*
 * Decodes encapsulated pixel data for an Image. It reopens the image's source file and scans from
 * the recorded pixel data position, collecting item elements. The fragment bytes then go to a
 * codec chosen by transfer syntax UID. items[0] is never decoded, and fragments start at items[1].
 * For monochrome images both entry points first replace the per-frame MaxValues and MinValues
 * arrays, which DecodeFrame fills through out parameters. A single frame split over several
 * fragments is concatenated before decoding. When there are several frames, each fragment is
 * treated as one frame and decoded in parallel.
 */
using CALVATIA.DICOM3.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    internal class CompressedPixelDataDecoder
    {
        /// <summary>
        /// Leaves Image null, so Image must be set before DecodeFrames or DecodeFirstFrame
        /// dereference it.
        /// </summary>
        protected CompressedPixelDataDecoder()
        {

        }
        public CompressedPixelDataDecoder(Image image)
        {
            this.Image = image;
        }

        /// <summary>
        /// The pixel data is read again from Image.SourceFile at Image.PixelData, so the stream
        /// is not used.
        /// </summary>
        public CompressedPixelDataDecoder(Image image, Stream pixelData) : this(image) { }

        public Image Image { get; set; }

        /// <summary>
        /// Runs as an iterator, so nothing is read until enumeration starts, and the file stays
        /// open until enumeration ends or the enumerator is disposed. In the multi-frame path every
        /// frame is decoded before the first one is yielded.
        /// </summary>
        public IEnumerable<byte[]> DecodeFrames()
        {
            using (var input = new FileStream(this.Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new ElementReader(input, this.Image.TransferSyntaxUID))
            {
                // PixelData is the stream position that ImageReader captured for the pixel data
                // element's value.
                input.Position = this.Image.PixelData;
                var items = new List<Element>();

                // Reads every element to the end of the file but keeps only those tagged as items.
                while (input.Length > input.Position)
                {
                    var element = reader.Read();

                    if (element.Tag == Tag.ITEM)
                    {
                        items.Add(element);
                    }
                }
                // With fewer than two items there is nothing after items[0] to decode.
                if (items.Count < 2)
                {
                    throw new InvalidDataException("Encapsulated pixel data contains no fragments.");
                }
                // Fresh arrays sized by NumberOfFrames, one slot per frameIndex that DecodeFrame
                // writes.
                if (this.Image.PhotometricInterpretation == "MONOCHROME2" || this.Image.PhotometricInterpretation == "MONOCHROME1")
                {
                    this.Image.MaxValues = new int[this.Image.NumberOfFrames];
                    this.Image.MinValues = new int[this.Image.NumberOfFrames];
                }
                if (this.Image.PhotometricInterpretation == "PALETTE COLOR")
                {
                    this.Image.LoadPaletteColorTable();
                }

                // One frame in several fragments, for example 4 items: items 1 to 3 are appended
                // in file order into one stream, decoded as frame 0.
                if (this.Image.NumberOfFrames == 1 && items.Count > 2)
                {
                    using (var memory = new MemoryStream())
                    {
                        for (int i = 1; i < items.Count; i++)
                        {
                            byte[] data = ReadItemData(items[i], input.Length);
                            memory.Write(data, 0, data.Length);
                        }
                        memory.Position = 0;
                        yield return this.DecodeFrame(memory, 0);
                    }
                }
                else
                {

                    // Reached with one frame and exactly two items, so the single fragment is
                    // items[1].
                    if (this.Image.NumberOfFrames == 1)
                    {
                        byte[] data = ReadItemData(items[1], input.Length);
                        using (var memory = new MemoryStream(data))
                        {
                            yield return this.DecodeFrame(memory, 0);
                        }
                    }
                    else
                    {
                        // For example 3 frames with 5 items gives 4 fragments, which is rejected.
                        // Fewer fragments than frames passes and yields only that many frames.
                        // This check also keeps every frameIndex inside MaxValues and MinValues.
                        if (items.Count - 1 > this.Image.NumberOfFrames)
                        {
                            throw new InvalidDataException("Encapsulated pixel data contains more fragments than frames.");
                        }
                        var memories = new MemoryStream[items.Count - 1];
                        try
                        {
                            // All fragments are read from the file on this thread before decoding,
                            // so parallel workers touch only their own memory streams.
                            for (int i = 1; i < items.Count; i++)
                            {
                                byte[] data = ReadItemData(items[i], input.Length);
                                memories[i - 1] = new MemoryStream(data);
                            }

                            var results = new byte[memories.Length][];
                            // The loop index is the fragment position, so results keep file order
                            // whatever order the workers finish in.
                            Parallel.ForEach(memories, new ParallelOptions()
                            {
                                MaxDegreeOfParallelism = Util.ProcessorCount
                            }, (memory, state, index) =>
                            {
                                // Each worker disposes its stream; the finally block disposes it
                                // again, which MemoryStream tolerates.
                                using (memory)
                                {
                                    results[index] = this.DecodeFrame(memory, (int)index);
                                }
                            });

                            foreach (var frame in results)
                            {
                                yield return frame;
                            }
                        }
                        finally
                        {
                            // Covers streams not yet disposed when reading or decoding throws or
                            // enumeration stops early. Entries stay null if ReadItemData threw
                            // partway.
                            foreach (var memory in memories)
                            {
                                memory?.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same scan as DecodeFrames but returns only frame 0. Here the min/max arrays and palette
        /// are set up before the fragment count is checked.
        /// </summary>
        public byte[] DecodeFirstFrame()
        {
            using (var input = new FileStream(this.Image.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new ElementReader(input, this.Image.TransferSyntaxUID))
            {
                input.Position = this.Image.PixelData;
                var items = new List<Element>();
                while (input.Length > input.Position)
                {
                    var element = reader.Read();

                    if (element.Tag == Tag.ITEM)
                    {
                        items.Add(element);
                    }
                }
                if (this.Image.PhotometricInterpretation == "MONOCHROME2" || this.Image.PhotometricInterpretation == "MONOCHROME1")
                {
                    this.Image.MaxValues = new int[this.Image.NumberOfFrames];
                    this.Image.MinValues = new int[this.Image.NumberOfFrames];
                }
                if (this.Image.PhotometricInterpretation == "PALETTE COLOR")
                {
                    this.Image.LoadPaletteColorTable();
                }
                if (items.Count < 2)
                {
                    throw new InvalidDataException("Encapsulated pixel data contains no fragments.");
                }


                // One frame in several fragments is concatenated exactly as in DecodeFrames.
                if (this.Image.NumberOfFrames == 1 && items.Count > 2)
                {
                    using (var memory = new MemoryStream())
                    {
                        for (int i = 1; i < items.Count; i++)
                        {
                            byte[] data = ReadItemData(items[i], input.Length);
                            memory.Write(data, 0, data.Length);
                        }
                        memory.Position = 0;
                        return this.DecodeFrame(memory, 0);
                    }
                }
                {
                    // Every other case decodes items[1] alone, including multi-frame images, where
                    // it holds the first frame.
                    byte[] data = ReadItemData(items[1], input.Length);
                    using (var memory = new MemoryStream(data))
                    {
                        return this.DecodeFrame(memory, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a fragment's value into a new array. A length larger than the file is rejected
        /// first, which bounds the allocation by the file size.
        /// </summary>
        private static byte[] ReadItemData(Element item, long limit)
        {
            if (item.Data.Length > limit)
            {
                throw new InvalidDataException("Fragment length exceeds the file size.");
            }
            using (var stream = item.Data.GetStream())
            {
                byte[] data = new byte[item.Data.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        /// <summary>
        /// Picks a codec by comparing the transfer syntax UID string exactly. Monochrome paths
        /// write the frame's maximum and minimum into Image.MaxValues and MinValues at frameIndex.
        /// UIDs not listed, and the one rejected explicitly, throw NotSupportedException.
        /// </summary>
        private byte[] DecodeFrame(Stream input, int frameIndex)
        {
            switch (this.Image.TransferSyntaxUID)
            {
                case "1.2.840.10008.1.2.1.99":
                    throw new NotSupportedException(this.Image.TransferSyntaxUID);
                case "1.2.840.10008.1.2.5.3":
                case "1.2.840.10008.1.2.5":
                    return new RLEFrameDecoder(this.Image).DecodeFrame(input, frameIndex);
                case "1.2.840.10008.1.2.4.50":
                    // This branch chooses by SamplesPerPixel, unlike the later ones, which ask
                    // PhotometricInterpretation.IsColor.
                    if (this.Image.SamplesPerPixel == 1)
                    {
                        return new JpegLossyMonochrome8bitFrameDecoder(this.Image).DecodeFrame(input, out this.Image.MaxValues[frameIndex], out this.Image.MinValues[frameIndex]);
                    }
                    else
                    {
                        return new JpegLossyColorFrameDecoder(this.Image).DecodeFrame(input);
                    }
                case "1.2.840.10008.1.2.4.70":
                case "1.2.840.10008.1.2.4.51":
                case "1.2.840.10008.1.2.4.57":
                    if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
                    {
                        return new JpegFrameDecoder(input).ColorFrameDecode();
                    }
                    else
                    {
                        return new JpegFrameDecoder(input).MonochromeFrameDecode(this.Image.Unsigned, this.Image.BitsStored, out this.Image.MaxValues[frameIndex], out this.Image.MinValues[frameIndex]);
                    }
                case "1.2.840.10008.1.2.4.91":
                case "1.2.840.10008.1.2.4.90":
                    if (PhotometricInterpretation.IsColor(this.Image.PhotometricInterpretation))
                    {
                        return new Jpeg2000FrameDecoder().ColorFrameDecode(input);
                    }
                    else
                    {
                        return new Jpeg2000FrameDecoder().MonochromeFrameDecode(input, this.Image.BitsStored, this.Image.Unsigned, out this.Image.MaxValues[frameIndex], out this.Image.MinValues[frameIndex]);
                    }
            }
            throw new NotSupportedException(this.Image.TransferSyntaxUID);
        }
    }
}
