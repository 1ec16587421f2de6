/*
 * Keeps two small ASCII files in the current user's isolated store for this assembly: an install
 * identifier and a key. GetOrCreateInstallId reads install_id.dat, or on first use writes a new
 * upper-case GUID there. The key methods read, overwrite and hash a file named from the shared
 * prefix plus "_key.dat". Every key call reads the prefix again, so SetFilePrefix must come before
 * them to reach the intended file.
 */
using System;
using System.Text;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.IO;

public sealed class InstallStore
{
    public InstallStore() { }

    private static string s_prefix = string.Empty;

    public static string GetFilePrefix()
    {
        return s_prefix;
    }

    public static void SetFilePrefix(string prefix)
    {
        s_prefix = prefix;
    }

    public static string GetOrCreateInstallId()
    {
        string id = string.Empty;

        IsolatedStorageFile issf = IsolatedStorageFile.GetUserStoreForAssembly();
        // GetFileNames takes a search pattern, so the loop still checks for an exact name match.
        string[] files = issf.GetFileNames("install_id.dat");
        bool fileExists = false;
        foreach (string file in files)
        {
            if (file == "install_id.dat")
            {
                fileExists = true;
                break;
            }
        }

        if (fileExists == true)
        {
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream("install_id.dat", FileMode.Open, FileAccess.Read, FileShare.Read, issf);
            // A single Read into 128 bytes returns at most that many characters of the stored ID.
            Byte[] b = new Byte[128];

            int length = fs.Read(b, 0, b.Length);
            fs.Close();

            id = Encoding.ASCII.GetString(b, 0, length);
        }
        else
        {
            id = NewInstallId();

            // CreateNew throws if the file appeared after the check above, rather than overwriting
            // it.
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream("install_id.dat", FileMode.CreateNew, FileAccess.Write, FileShare.None, issf);

            Byte[] b = Encoding.ASCII.GetBytes(id);
            fs.Write(b, 0, b.Length);
            fs.Close();
        }

        issf.Close();

        return id;
    }

    public static string ReadKeyFile()
    {
        string key = string.Empty;

        try
        {
            IsolatedStorageFile issf = IsolatedStorageFile.GetUserStoreForAssembly();
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream(s_prefix + "_" + "key.dat", FileMode.Open, FileAccess.Read, FileShare.Read, issf);
            Byte[] b = new Byte[128];

            int length = fs.Read(b, 0, b.Length);
            fs.Close();
            issf.Close();

            key = Encoding.ASCII.GetString(b, 0, length);
        }
        catch (Exception)
        {
            // Any failure, including a missing file, gives the empty string, which ComputeKeyHash
            // treats as no key.
            key = string.Empty;
        }

        return key;
    }

    public static void WriteKeyFile(string key)
    {
        IsolatedStorageFile issf = IsolatedStorageFile.GetUserStoreForAssembly();
        IsolatedStorageFileStream fs = new IsolatedStorageFileStream(s_prefix + "_" + "key.dat", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, issf);
        // Truncating first stops a shorter key from leaving bytes of a longer earlier key behind.
        fs.SetLength(0);

        Byte[] b = Encoding.ASCII.GetBytes(key);
        fs.Write(b, 0, b.Length);
        fs.Close();
        issf.Close();
    }

    public static string ComputeKeyHash()
    {
        string key = ReadKeyFile();
        if (key == string.Empty) { return string.Empty; }

        Byte[] sKey = Encoding.ASCII.GetBytes(key);
        SHA512 sha = new SHA512Managed();
        byte[] hash = sha.ComputeHash(sKey);
        // The SHA-512 digest of the ASCII key bytes is 64 bytes, which Base64 turns into 88
        // characters.
        string keyHash = Convert.ToBase64String(hash);

        return keyHash;
    }

    public static string NewInstallId()
    {
        return System.Guid.NewGuid().ToString().ToUpperInvariant();
    }

}
