// Stand-in for ZipStorer, the zip reader the storage card uses for archives, on
// System.IO.Compression.ZipArchive.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DevCom
{
    /// <summary>
    /// Wraps System.IO.Compression.ZipArchive; its ZipFileEntry carries only the entry name, unlike
    /// ZipStorer's, which also holds sizes and method.
    /// </summary>
    public class ZipStorer
    {
        public struct ZipFileEntry
        {
            public string FilenameInZip;
        }

        private ZipArchive _archive;

        public static ZipStorer Open(string path, FileAccess access)
        {
            var mode = access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update;
            return new ZipStorer { _archive = new ZipArchive(new FileStream(path, FileMode.Open, access), mode) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return _archive.Entries.Select(e => new ZipFileEntry { FilenameInZip = e.FullName }).ToList();
        }

        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            using (var source = _archive.GetEntry(entry.FilenameInZip).Open())
            using (var target = File.Create(filename))
                source.CopyTo(target);
            return true;
        }

        public void Close()
        {
            _archive.Dispose();
        }
    }
}
