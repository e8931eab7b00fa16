/*
 * Serves an in-memory tree of files and folders through the OWIN file system interface. Items come
 * from a list, or from a disk folder read fully into memory at construction, and Add files each
 * one in two lookups: the items under each subpath for directory listings, and each file by its
 * full path for single-file requests.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Owin.FileSystems;

namespace CALVATIA.Owin.FileSystems
{
    public class MemoryFileSystem : IFileSystem
    {
        public Dictionary<string, ICollection<IFileInfo>> Directories = new Dictionary<string, ICollection<IFileInfo>>();
        public Dictionary<string, IFileInfo> Files = new Dictionary<string, IFileInfo>();

        public MemoryFileSystem() { }
        public MemoryFileSystem(IEnumerable<MemoryFileInfo> files)
        {
            foreach (var file in files)
                Add(file);
        }

        public MemoryFileSystem(string root)
        {
            foreach (var item in new PhysicalDirectoryEnumerator(root))
            {
                Add(new MemoryFileInfo(item));
            }
        }

        public void Add(MemoryFileInfo info)
        {
            if (!Directories.ContainsKey(info.SubPath))
                Directories.Add(info.SubPath, new List<IFileInfo>());

            Directories[info.SubPath].Add(info);
            if (!info.IsDirectory)
                Files.Add(info.SubPath.TrimEnd('/') + "/" + info.Name, info);
        }

        public bool TryGetDirectoryContents(string subpath, out IEnumerable<IFileInfo> contents)
        {
            contents = null;
            var path = "/" + subpath.ToLower().TrimStart('/').TrimEnd('/');
            // A last segment with an extension, as in /css/site.css, is treated as a file and gets
            // no listing.
            if (!string.IsNullOrEmpty(Path.GetExtension("http:/" + path)))
                return false;

            if (Directories.ContainsKey(path))
            {
                contents = Directories[path];
                return true;
            }
            return false;
        }

        public bool TryGetFileInfo(string subpath, out IFileInfo fileInfo)
        {
            fileInfo = null;
            var path = "/" + subpath.ToLower().TrimStart('/');
            if (Files.ContainsKey(path))
            {
                fileInfo = Files[path];
                return true;
            }
            return false;
        }
    }
}
