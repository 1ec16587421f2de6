/*
 * Pulls files out of an archive, either as bytes or onto disk, and remembers every path written to
 * disk so DeleteExtracted can remove them along with any directory they leave empty. Open must be
 * called before any other method, since the others use the reader it creates. Names match
 * case-insensitively and the first matching entry wins.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class TempArchiveExtractor : ITextStore
{
    private ArchiveReader m_archive;
    /// <summary>
    /// Paths from every archive opened so far accumulate here, since Open does not clear the list.
    /// </summary>
    private List<string> m_files;

    public TempArchiveExtractor()
    {
        m_files = new List<string>();
    }

    public void Open(string archive)
    {
        // The archive opened before is closed when another takes its place.
        if (m_archive != null)
            m_archive.Close();
        m_archive = new ArchiveReader(archive);
    }

    public Byte[] GetDataFromArchive(string fileName)
    {
        IEnumerable<ArchiveEntry> entries = m_archive.GetEntries();
        foreach (ArchiveEntry entry in entries)
        {
            if (String.Equals(fileName, entry.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return m_archive.ReadEntryBytes(entry);
            }
        }

        // A name with no matching entry throws rather than returning null.
        throw new Exception("File not found in archive");
    }

    public string ExtractFile(string fileName, string destinationPath)
    {
        IEnumerable<ArchiveEntry> entries = m_archive.GetEntries();
        foreach (ArchiveEntry entry in entries)
        {
            if (String.Equals(fileName, entry.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                string fileDestination = m_archive.ExtractEntry(entry, destinationPath);
                // The path is recorded so DeleteExtracted can remove it later.
                m_files.Add(fileDestination);
                return fileDestination;
            }
        }

        throw new Exception("File not found in archive");
    }

    public void ExtractAll(string destinationPath)
    {
        IEnumerable<ArchiveEntry> entries = m_archive.GetEntries();
        foreach (ArchiveEntry entry in entries)
        {
            string fileDestination = m_archive.ExtractEntry(entry, destinationPath);
            m_files.Add(fileDestination);
        }
    }

    public void DeleteExtracted()
    {
        foreach (string file in m_files)
        {
            // Each file is handled in its own try, so a failure on one path is swallowed and the
            // loop moves on to the next.
            try
            {
                File.Delete(file);
                string dir = Path.GetDirectoryName(file);
                string[] dirs = Directory.GetDirectories(dir);

                // A directory is removed only when it has no subdirectories and no files left, so
                // a folder holding other files is kept.
                if(dirs.Length > 0)
                    continue;

                string[] files = Directory.GetFiles(dir);

                if(files.Length > 0)
                    continue;

                Directory.Delete(dir);
            }
            catch (Exception)
            {

            }
        }
    }
}
