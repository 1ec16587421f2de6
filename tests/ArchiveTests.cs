/*
 * Tests TempArchiveExtractor and ArchiveReader against archives that Write builds in temporary
 * files. One test reads, extracts and deletes entries; the other checks that a bad header and a
 * name with "../" are refused and that the files are left closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ArchiveTests
{
    /// <summary>
    /// Writes an archive in the reader's format: magic, version, packed count, each entry's packed
    /// name length, name and size, then the data, every byte encoded.
    /// </summary>
    private static string Write(uint magic, params string[] namesAndTexts)
    {
        List<byte> bytes = new List<byte>();
        Action<uint> u32 = v => bytes.AddRange(BitConverter.GetBytes(v));
        // Seven bits per byte, low bits first, with the high bit set while more bytes follow: 300
        // gives 0xAC then 0x02, and 0 still gives one byte because of the do-while.
        Action<uint> packed = v => { do { bytes.Add((byte)((v & 0x7F) | (v > 0x7F ? 0x80u : 0u))); v >>= 7; } while (v > 0); };
        u32(magic);
        u32(0x2A);
        packed((uint)namesAndTexts.Length / 2);
        for (int i = 0; i < namesAndTexts.Length; i += 2)
        {
            packed((uint)Encoding.UTF8.GetByteCount(namesAndTexts[i]));
            bytes.AddRange(Encoding.UTF8.GetBytes(namesAndTexts[i]));
            // Sizes are four-byte byte counts, not packed, so multi-byte UTF-8 text is measured in
            // bytes.
            u32((uint)Encoding.UTF8.GetByteCount(namesAndTexts[i + 1]));
        }
        // All data comes after every header, in the same order as the entries.
        for (int i = 1; i < namesAndTexts.Length; i += 2)
            bytes.AddRange(Encoding.UTF8.GetBytes(namesAndTexts[i]));
        string path = Path.GetTempFileName();
        // Each byte is XORed with 0xDA and then has its two nibbles swapped.
        File.WriteAllBytes(path, bytes.Select(b => (byte)(b ^ 0xDA)).Select(b => (byte)(b << 4 | b >> 4)).ToArray());
        return path;
    }

    [Fact]
    public void EntriesAreReadExtractedAndRemoved()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        ITextStore store = new TempArchiveExtractor();
        store.Open(Write(0x45415243, "readme.txt", "hello", "data/level.txt", new string('x', 600000)));

        // The upper-case name still finds "readme.txt", so lookup here does not depend on case.
        Assert.Equal("hello", Encoding.UTF8.GetString(store.GetDataFromArchive("README.TXT")));
        store.ExtractAll(folder);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "readme.txt")));
        Assert.Equal(600000, File.ReadAllText(Path.Combine(folder, "data", "level.txt")).Length);
        store.DeleteExtracted();
        Assert.False(File.Exists(Path.Combine(folder, "readme.txt")));
        Assert.False(Directory.Exists(Path.Combine(folder, "data")));
        // Assert.Throws needs exactly System.Exception, not a subclass.
        Assert.Throws<Exception>(() => store.GetDataFromArchive("other.txt"));
    }

    [Fact]
    public void BadHeaderAndClimbingNamesAreRefused()
    {
        string bad = Write(0x12345678);
        Assert.Equal("Invalid archive header", Assert.Throws<Exception>(() => new ArchiveReader(bad)).Message);
        // FileShare.None succeeds only if the failed reader has already closed the file.
        File.Open(bad, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();

        ITextStore store = new TempArchiveExtractor();
        string replaced = Write(0x45415243);
        store.Open(replaced);
        store.Open(Write(0x45415243, "../evil.txt", "x"));
        // Opening the second archive must have released the first one.
        File.Open(replaced, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Assert.StartsWith("Invalid archive entry name", Assert.Throws<Exception>(() => store.ExtractAll(folder)).Message);
        // The refused entry must not have been written outside the target folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "evil.txt")));
    }
}
