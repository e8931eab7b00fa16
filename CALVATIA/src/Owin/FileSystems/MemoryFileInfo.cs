/*
 * Holds a file's bytes or a folder entry in memory so it can be served without touching disk. It
 * is built either by copying an on-disk item, reading the file once, or directly from a subpath,
 * name, date and optional contents, as the zip reader does; read streams are then served from the
 * held byte array.
 */
using System;
using System.IO;
using Microsoft.Owin.FileSystems;

namespace CALVATIA.Owin.FileSystems
{
    public class MemoryFileInfo : IFileInfo
    {
        protected MemoryFileInfo() { }

        public MemoryFileInfo(ItemInfo info)
        {
            IsDirectory = info.IsDirectory;
            LastModified = info.LastModified;
            Name = info.Name;
            SubPath = info.SubPath;
            if (!IsDirectory)
            {
                using (var stream = info.CreateReadStream())
                {
                    Contents = new byte[info.Length];
                    stream.Read(Contents, 0, (int)info.Length);
                }
            }
        }

        public MemoryFileInfo(string subpath, string name, DateTime lastModified)
        {
            IsDirectory = true;
            LastModified = lastModified;
            Name = (name ?? "").ToLower();
            SubPath = (subpath ?? "").ToLower();
            // Folders made here hold an empty array, so their Length is 0.
            Contents = new byte[0];
        }

        public MemoryFileInfo(string subpath, string name, DateTime lastModified, byte[] contents)
        {
            IsDirectory = false;
            Contents = contents ?? new byte[0];
            Name = (name ?? "").ToLower();
            SubPath = (subpath ?? "").ToLower();
            LastModified = lastModified;
        }

        byte[] Contents { get; }
        public string SubPath { get; }
        public bool IsDirectory { get; }
        public DateTime LastModified { get; }
        public long Length => Contents.Length;
        public string Name { get; }
        /// <summary>
        /// Items held in memory have no disk path, so this is always empty.
        /// </summary>
        public string PhysicalPath => "";

        public Stream CreateReadStream()
        {
            return new MemoryStream(Contents);
        }
    }
}
