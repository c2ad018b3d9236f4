using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace CYLAVAN.Launcher;

internal static class ArchiveExtract
{
    /// <summary>
    /// Extracts a 7z archive with its folders, replacing files that are there. Reports the entry
    /// name with the bytes extracted so far and the archive's unpacked total.
    /// </summary>
    public static void ExtractTo(string archivePath, string destDir, IProgress<(string Entry, long Done, long Total)> progress)
    {
        Directory.CreateDirectory(destDir);
        using var archive = SevenZipArchive.Open(archivePath, new ReaderOptions());
        var total = archive.TotalUncompressSize;
        var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
        long done = 0;
        // A 7z archive is usually solid, so its entries are read in order by one reader rather
        // than opened one by one.
        using var reader = archive.ExtractAllEntries();
        while (reader.MoveToNextEntry())
        {
            if (reader.Entry.IsDirectory)
                continue;
            reader.WriteEntryToDirectory(destDir, options);
            done += reader.Entry.Size;
            progress.Report((reader.Entry.Key ?? "", done, total));
        }
    }
}
