/*
 * Checks product keys and the license store: a built key parses back from loosely spaced text,
 * damaged keys fail the format or the checksum check, keys that award nothing leave the edition
 * empty, and the stored key and install id persist.
 */
using System;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void BuiltKeyParsesBackAndDamagedOnesAreRefused()
    {
        ProductKey built = new ProductKey("3D11", "PRO", 123456);
        // The key is given with a leading space, spaces around every dash and a trailing newline,
        // so the parser must drop that whitespace before checking.
        ProductKey parsed = new ProductKey(" " + built.ToString().Replace("-", " - ") + "\n");

        Assert.Equal(32 + 6, built.ToString().Length);
        Assert.True(parsed.IsValid());
        Assert.True(parsed.checksumIsValid());
        Assert.Equal("3D11", parsed.GetProduct());
        Assert.Equal("PRO", parsed.GetFeature());
        Assert.Equal(123456, parsed.GetId());
        Assert.Equal(28, parsed.GetHash().Length);

        char[] damaged = built.ToString().ToCharArray();
        // Flipping only the last character keeps the key well formed, so IsValid still holds while
        // the checksum check fails; a missing first character or lowercase letters break the
        // format itself.
        damaged[damaged.Length - 1] = damaged[damaged.Length - 1] == 'A' ? 'B' : 'A';
        Assert.True(new ProductKey(new string(damaged)).IsValid());
        Assert.False(new ProductKey(new string(damaged)).checksumIsValid());
        Assert.False(new ProductKey(built.ToString().Substring(1)).IsValid());
        Assert.False(new ProductKey(built.ToString().ToLowerInvariant()).IsValid());
        Assert.Throws<ArgumentException>(() => new ProductKey("3D110", "ADV", 1));
    }

    [Theory]
    [InlineData("built")]
    [InlineData("3D11-PRO-0000")]
    [InlineData("")]
    public void KeysThatAreNotAwardedGiveNoEdition(string key)
    {
        LicenseStore store = new LicenseStore();
        // "built" marks a key made at run time, since attribute arguments must be constants; the
        // ADV key is well formed yet awards no edition.
        store.ReadDocument(key == "built" ? new ProductKey("3D11", "ADV", 42).ToString() : key);

        Assert.Equal(string.Empty, store.FindValue("Edition"));
        Assert.Equal(string.Empty, store.FindValue("Watermark"));
        // Known names read as empty strings when nothing is awarded, while an unknown name gives
        // null.
        Assert.Null(store.FindValue("Other"));
    }

    [Fact]
    public void OnlineCheckThatCannotReachTheServiceSaysSo()
    {
        LicenseStore store = new LicenseStore();
        string message, requestId;
        store.ReadDocumentAuthenticated(new ProductKey("3D11", "PRO", 7).ToString(), "user", "id", "order", out message, out requestId);

        Assert.StartsWith("Online verification failed.", message);
        Assert.Equal(string.Empty, store.FindValue("Edition"));
    }

    [Fact]
    public void StoredKeyAndInstallIdRoundTrip()
    {
        LicenseStore store = new LicenseStore();
        string previous = store.ReadProductKey();
        string key = new ProductKey("3D11", "PRO", 99).ToString();
        // The key stored before the test is written back in finally, so the test leaves no key of
        // its own behind.
        try
        {
            store.SetInstallId(InstallStore.GetOrCreateInstallId());
            store.WriteProductKey(key);
            Assert.Equal(key, store.ReadProductKey());
            Assert.True(store.MatchesInstallId());
            // After the store switches to a fresh id the stored key no longer matches, while
            // GetOrCreateInstallId keeps returning one id.
            store.SetInstallId(InstallStore.NewInstallId());
            Assert.False(store.MatchesInstallId());
            Assert.Equal(InstallStore.GetOrCreateInstallId(), InstallStore.GetOrCreateInstallId());
        }
        finally
        {
            store.WriteProductKey(previous);
        }
    }
}
