/*
 * Reads a zip archive into memory and yields its folders and files as in-memory items for the
 * in-memory file system. The archive bytes are kept whole, and each enumeration opens a fresh
 * archive over them, so the sequence can be walked more than once. For each entry it first yields
 * the entry's parent folder, once per distinct folder, then the entry itself as a file with its
 * full contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CALVATIA.Owin.FileSystems
{
    public class ZipEnumerator : IEnumerable<MemoryFileInfo>
    {
        protected ZipEnumerator() { }

        public ZipEnumerator(Stream stream)
        {
            // The stream is read to its end, so partial reads and streams that cannot seek give
            // the whole archive.
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Data = memory.ToArray();
            }
        }

        public ZipEnumerator(string filePath)
        {
            Data = File.ReadAllBytes(filePath);
        }

        public byte[] Data { get; }

        public IEnumerator<MemoryFileInfo> GetEnumerator()
        {
            // Both the archive and its stream are disposed when the caller finishes or disposes
            // the enumerator.
            using (var zipStream = new MemoryStream(Data))
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                // Folder paths already yielded, so a folder shared by many entries is yielded only
                // once.
                var directories = new HashSet<string>();
                foreach (var entry in zip.Entries)
                {
                    //folder
                    var directoryName = Path.GetDirectoryName(entry.FullName).ToLower();
                    var subpath = "/";
                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        // Parent of the folder becomes its subpath, with root "/" when it has
                        // none, e.g. "a\b" gives subpath "/a" and name "b".
                        subpath = Path.GetDirectoryName(directoryName);
                        if (string.IsNullOrEmpty(subpath))
                            subpath = "/";

                        subpath = "/" + subpath.Replace('\\', '/').TrimStart('/');
                        var name = Path.GetFileName(directoryName).Replace('\\', '/');
                        if (!directories.Contains(directoryName))
                        {
                            directories.Add(directoryName);
                            // The folder takes its date from the first entry found in it.
                            yield return new MemoryFileInfo(subpath, name, entry.LastWriteTime.LocalDateTime);
                        }
                    }

                    //file
                    var fileName = entry.FullName.TrimEnd('\\').ToLower().Replace('\\', '/');
                    var i = fileName.LastIndexOf('/');
                    subpath = "/";
                    if (i > -1)
                    {
                        subpath += fileName.Substring(0, i);
                        fileName = fileName.Substring(i + 1);
                    }

                    // Thumbs.db entries and folder entries, whose names end with "/", are dropped
                    // from the output.
                    if (fileName == "thumbs.db" || fileName.Length == 0)
                        continue;

                    using (var ms = entry.Open())
                    {
                        // Entry length is the uncompressed size; the loop reads until the buffer
                        // is full or the stream ends, since one Read call may return fewer bytes.
                        var buffer = new byte[entry.Length];
                        var read = 0;
                        while (read < buffer.Length)
                        {
                            var count = ms.Read(buffer, read, buffer.Length - read);
                            if (count <= 0)
                                break;
                            read += count;
                        }
                        yield return new MemoryFileInfo(subpath, fileName, entry.LastWriteTime.LocalDateTime, buffer);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
