/*
 * Checks that MemoryFileSystem, fed by a ZipEnumerator over a gzip-compressed zip archive read
 * through a forward-only decompression stream, exposes the archive's nested folders and file
 * sizes.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CALVATIA.Owin.FileSystems;
using Xunit;

namespace CALVATIA.Tests
{
    public class OwinTests
    {
        [Fact]
        public void ZipFromAStreamListsNestedFolders()
        {
            var zip = new MemoryStream();
            // leaveOpen is true so that zip remains usable for WriteTo after the archive is
            // finalized on dispose.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("js/lib/x.js").Open())) writer.Write(new string('x', 100000));
            }
            var gzip = new MemoryStream();
            using (var compress = new GZipStream(gzip, CompressionMode.Compress, true)) zip.WriteTo(compress);
            gzip.Position = 0;

            var files = new MemoryFileSystem(new ZipEnumerator(new GZipStream(gzip, CompressionMode.Decompress)));
            Assert.True(files.TryGetDirectoryContents("/js", out var contents));
            // /js has no entry of its own, and lib appears only because the file's path passes
            // through it.
            Assert.Equal(new[] { "lib" }, contents.Select(c => c.Name));
            Assert.True(files.TryGetFileInfo("/js/lib/x.js", out var file));
            Assert.Equal(100000, file.Length);
        }
    }
}
