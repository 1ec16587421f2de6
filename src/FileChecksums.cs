using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Base64 of the SHA-1 of each added file's bytes, keyed by the path as it was added. A path whose
/// file is missing gets an empty checksum.
/// </summary>
internal sealed class FileChecksums : IStringCollector
{
    private List<string> paths = new List<string>();
    private Dictionary<string, string> checksums = new Dictionary<string, string>();

    public void Add(string fileName)
    {
        paths.Add(fileName);
    }

    public void Add(IEnumerable<string> paths)
    {
        this.paths.AddRange(paths);
    }

    public void Calculate()
    {
        checksums.Clear();
        using (SHA1 sha = SHA1.Create())
        {
            foreach (string path in paths)
            {
                checksums[path] = File.Exists(path) ? Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path))) : string.Empty;
            }
        }
    }

    public Dictionary<string, string> GetChecksums()
    {
        return checksums;
    }
}
