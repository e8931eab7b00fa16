/*
 * Describes a file or folder found on disk under a root folder, in the form the OWIN static file
 * system interfaces expect. The subpath is the parent folder's path after the root, with forward
 * slashes and lowercased, and a read stream opens the file itself with shared read access.
 */
using System;
using System.IO;
using Microsoft.Owin.FileSystems;

namespace CALVATIA.Owin.FileSystems
{
    public class ItemInfo : IFileInfo
    {
        protected ItemInfo() { }
        public ItemInfo(DirectoryInfo info, string root)
        {
            IsDirectory = true;
            LastModified = info.LastWriteTime;
            Name = info.Name;
            // Comparing only lengths works because the parent lies under root; e.g. root c:\site
            // with parent c:\site\css gives subpath /css, while a parent equal to root gives /.
            if (info.Parent.FullName.Length == root.Length)
                SubPath = "/";
            else
                SubPath = info.Parent.FullName.Substring(root.Length).Replace('\\', '/').ToLower();

            PhysicalPath = info.FullName.ToLower();
        }

        public ItemInfo(FileInfo info, string root)
        {
            IsDirectory = false;
            Name = info.Name;
            if (info.DirectoryName.Length == root.Length)
                SubPath = "/";
            else
                SubPath = info.DirectoryName.Substring(root.Length).Replace('\\', '/').ToLower();

            LastModified = DateTime.Now;
            Length = info.Length;
            PhysicalPath = info.FullName.ToLower();
        }

        public string SubPath { get; set; }
        public bool IsDirectory { get; }
        public DateTime LastModified { get; }
        public long Length { get; }
        public string Name { get; }
        public string PhysicalPath { get; }

        public Stream CreateReadStream()
        {
            if (IsDirectory)
                throw new NotSupportedException();
            return new FileStream(PhysicalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
