// Stand-in for ZipStorer (not served): the members that Deploy.Client and DeploymentService
// call, over System.IO.Compression.ZipArchive. Read access only, as both callers open it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

public class ZipStorer : IDisposable
{
    public class ZipFileEntry
    {
        public string FilenameInZip;

        internal ZipArchiveEntry Entry;
    }

    private ZipArchive _archive;

    public static ZipStorer Open(string filename, FileAccess access)
    {
        return new ZipStorer { _archive = ZipFile.Open(filename, access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update) };
    }

    public List<ZipFileEntry> ReadCentralDir()
    {
        List<ZipFileEntry> entries = new List<ZipFileEntry>();
        foreach (ZipArchiveEntry entry in _archive.Entries)
        {
            entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
        }
        return entries;
    }

    public bool ExtractFile(ZipFileEntry entry, string filename)
    {
        if (entry.FilenameInZip.EndsWith("/"))
        {
            Directory.CreateDirectory(filename);
            return true;
        }
        string directory = Path.GetDirectoryName(Path.GetFullPath(filename));
        Directory.CreateDirectory(directory);
        entry.Entry.ExtractToFile(filename, true);
        // This stub always returns true, and a failed extraction throws from ExtractToFile,
        // whereas ZipStorer returns false for an entry whose compression method it cannot read.
        return true;
    }

    public void Close()
    {
        Dispose();
    }

    public void Dispose()
    {
        if (_archive != null)
        {
            _archive.Dispose();
            _archive = null;
        }
    }
}
