/*
 * Walks a folder tree on disk lazily, yielding each subfolder and file beneath a root as an
 * on-disk item. For each folder it yields the folder itself, then its files, then recurses into
 * subfolders depth first; the root itself is not yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALVATIA.Owin.FileSystems
{
    public class PhysicalDirectoryEnumerator : IEnumerable<ItemInfo>
    {
        protected PhysicalDirectoryEnumerator() { }
        public PhysicalDirectoryEnumerator(string directoryPath)
        {
            // Null becomes an empty path; a root is made full and loses a trailing separator, and
            // lowercasing lets it be compared with lowercased FullName values below.
            DirectoryPath = (string.IsNullOrEmpty(directoryPath) ? "" : Path.GetFullPath(Path.Combine(directoryPath, "."))).ToLower();
            DirectoryPathLength = DirectoryPath.Length;
        }
        public string DirectoryPath { get; }
        int DirectoryPathLength { get; }

        public IEnumerator<ItemInfo> GetEnumerator()
        {
            var dirInfo = new DirectoryInfo(DirectoryPath);
            // The check runs each time enumeration starts, not in the constructor, so a missing
            // folder fails at the first loop.
            if (!dirInfo.Exists)
                throw new DirectoryNotFoundException($"Could not find a part of the path '{DirectoryPath}'.");

            return GetDirectories(dirInfo).GetEnumerator();
        }

        IEnumerable<ItemInfo> GetDirectories(DirectoryInfo info)
        {
            // Lowercased FullName is compared with the lowercased root so that only the root is
            // skipped.
            if (info.FullName.ToLower() != DirectoryPath)
                yield return new ItemInfo(info, DirectoryPath);

            foreach (var file in info.GetFiles())
                yield return new ItemInfo(file, DirectoryPath);

            foreach (var d in info.GetDirectories().SelectMany(d => GetDirectories(d)))
                yield return d;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
