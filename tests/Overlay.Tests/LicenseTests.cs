/*
 * Tests LicenseAccess in four areas: signature checks on license envelopes, server answers that
 * store or delete a per-account cache file, mapping viewer account folders to account names, and
 * parsing public config replies. One 2048-bit RSA key pair is made for the class, so envelopes are
 * signed here and checked against its public half. Store sends each answer through StoreResponse
 * with a fixed account and project and this test's own cache path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class LicenseTests : Isolated
{
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly string PublicKey = Key.ToXmlString(false);
    readonly string cacheFile = Path.Combine(NewDir(), "license.dat");

    /// <summary>
    /// An envelope is the base64 of a newline-separated payload (a fixed tag, project, account, a
    /// random GUID, a status), then a dot, then the base64 RSA SHA-256 signature of exactly those
    /// payload bytes.
    /// </summary>
    static string Envelope(string account, string project = "chat-overlay")
    {
        byte[] payload = Encoding.UTF8.GetBytes("HUDLICENSE2\n" + project + "\n" + account + "\n" + Guid.NewGuid() + "\nenabled");
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(Key.SignData(payload, "SHA256"));
    }

    void Store(string answer)
    {
        LicenseAccess.StoreResponse(answer, "ann.lee", PublicKey, "chat-overlay", cacheFile);
    }

    [Fact]
    public void VerifyAcceptsSignedPayload()
    {
        Assert.True(LicenseAccess.Verify(Envelope("ann.lee"), "ann.lee", PublicKey));
    }

    [Fact]
    public void VerifyRejectsOtherAccountProjectOrSignature()
    {
        Assert.False(LicenseAccess.Verify(Envelope("bob.lee"), "ann.lee", PublicKey));
        Assert.False(LicenseAccess.Verify(Envelope("ann.lee", "other-hud"), "ann.lee", PublicKey));
        string[] parts = Envelope("ann.lee").Split('.');
        byte[] signature = Convert.FromBase64String(parts[1]);
        // Flipping the lowest bit of the first signature byte keeps the base64 well-formed, but
        // verification must then fail.
        signature[0] ^= 1;
        Assert.False(LicenseAccess.Verify(parts[0] + "." + Convert.ToBase64String(signature), "ann.lee", PublicKey));
    }

    [Fact]
    public void RejectionDeletesCacheAndThrowsRejected()
    {
        // Each rejection answer, including one with a trailing newline, must delete the cached
        // file and throw Rejected. The assertion message names the answer that failed.
        foreach (string answer in new[] { "NOT_FOUND", "INVALID", "DENIED\n" })
        {
            File.WriteAllText(cacheFile, "cached");
            Assert.Throws<LicenseAccess.Rejected>(() => Store(answer));
            Assert.False(File.Exists(cacheFile), answer);
        }
    }

    [Fact]
    public void UnverifiedAnswerThrowsAndKeepsCache()
    {
        File.WriteAllText(cacheFile, "cached");
        // A well-formed envelope signed for another account is not a rejection: it should throw
        // InvalidOperationException and leave the earlier cache untouched.
        Assert.Throws<InvalidOperationException>(() => Store(Envelope("bob.lee")));
        Assert.Equal("cached", File.ReadAllText(cacheFile));
    }

    [Fact]
    public void ShippedConfigurationNeverTrustsTheCache()
    {
        // The shipped ClientLicense.xml has an empty PublicKey, so even a stored envelope is refused.
        string file = (string)typeof(LicenseAccess).GetMethod("CacheFile", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { "ann.lee" });
        // This goes to the cache path LicenseAccess itself uses inside the redirected profile. The
        // stored file should decrypt with ProtectedData for the current user back to the envelope,
        // yet Cached still reports false.
        string envelope = Envelope("ann.lee");
        LicenseAccess.StoreResponse(envelope, "ann.lee", PublicKey, "chat-overlay", file);
        Assert.Equal(envelope, Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)));
        Assert.False(LicenseAccess.Cached("ann.lee"));
    }

    [Fact]
    public void IsAccountFolderAcceptsNameFoldersOnly()
    {
        // Should accept a last path segment of two words joined by an underscore or a space, with
        // or without a trailing separator. It should refuse a single word, a dotted name, a digit
        // or blank input.
        Assert.True(LicenseAccess.IsAccountFolder("/home/u/Firestorm/ann_lee/"));
        Assert.True(LicenseAccess.IsAccountFolder("/home/u/Firestorm/Ann Resident"));
        Assert.False(LicenseAccess.IsAccountFolder("/home/u/Firestorm/annlee"));
        Assert.False(LicenseAccess.IsAccountFolder("/home/u/Firestorm/ann.lee"));
        Assert.False(LicenseAccess.IsAccountFolder("/home/u/Firestorm/ann_lee2"));
        Assert.False(LicenseAccess.IsAccountFolder(" "));
    }

    [Fact]
    public void AccountMapsFolderName()
    {
        // The folder name is lower-cased. A last name of Resident is dropped and any other is
        // joined with a dot, as these three cases show.
        Assert.Equal("ann", LicenseAccess.Account("/home/u/Firestorm/Ann Resident"));
        Assert.Equal("ann", LicenseAccess.Account("/home/u/Firestorm/ann_resident/"));
        Assert.Equal("ann.lee", LicenseAccess.Account("/home/u/Firestorm/Ann_Lee"));
    }

    [Fact]
    public void ParsePublicConfigReturnsEchoedValue()
    {
        // The echoed value comes back with its surrounding spaces trimmed.
        Assert.Equal("https://example.com/m.json", LicenseAccess.ParsePublicConfig(
            "{\"project\":\"chat-overlay\",\"key\":\"update_manifest_url\",\"value\":\" https://example.com/m.json \"}", "update_manifest_url"));
    }

    [Fact]
    public void ParsePublicConfigRejectsWrongEchoOrValue()
    {
        // Each reply must throw: a wrong echoed project, a wrong key, or a value that is null,
        // numeric or absent.
        foreach (string reply in new[] {
            "{\"project\":\"other\",\"key\":\"k\",\"value\":\"v\"}",
            "{\"project\":\"chat-overlay\",\"key\":\"other\",\"value\":\"v\"}",
            "{\"project\":\"chat-overlay\",\"key\":\"k\",\"value\":null}",
            "{\"project\":\"chat-overlay\",\"key\":\"k\",\"value\":7}",
            "{\"project\":\"chat-overlay\",\"key\":\"k\"}" })
            Assert.Throws<InvalidOperationException>(() => LicenseAccess.ParsePublicConfig(reply, "k"));
    }
}
