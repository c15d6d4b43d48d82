/*
 * Tests AutoUpdater: manifest validation, bounded download copying with progress, checking an exe
 * against a release's version and hash, preparing a job folder, cleaning old job folders and
 * acknowledging a job. Own describes the test assembly itself as a release, so the hash and
 * version checks run against a real built file. Job folders are made under AutoUpdater.JobsRoot
 * with GUID names from NewDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Xunit;

public class UpdaterTests : Isolated
{
    /// <summary>
    /// A valid manifest; ParseManifestRejectsBadFields changes one field at a time from this text.
    /// </summary>
    const string Good = "{\"schema_version\":1,\"product_id\":\"sl-chat-overlay\",\"version\":\"v1.2.3\","
        + "\"page_url\":\"https://example.com/overlay\",\"download_url\":\"https://example.com/d/overlay.exe\","
        + "\"filename\":\"SL Chat Overlay.exe\",\"sha256\":\"0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF\",\"size_bytes\":4096}";
    static readonly string Exe = typeof(AutoUpdater).Assembly.Location;

    static AutoUpdater.Release Own(string version = "1.0.0", string sha256 = null)
    {
        // The hash and size are read from the file on disk unless a hash is passed, so Own()
        // matches Exe while another version or hash does not.
        return new AutoUpdater.Release { Version = version, Sha256 = sha256 ?? AutoUpdater.Hash(Exe), Size = new FileInfo(Exe).Length };
    }

    sealed class Recorder : IProgress<int>
    {
        public readonly List<int> Seen = new List<int>();
        public void Report(int value) { Seen.Add(value); }
    }

    static void Copy(int length, long maximum, long expected, Stream output, IProgress<int> progress = null)
    {
        // The source holds length zero bytes, and maximum and expected are the limits under test.
        AutoUpdater.CopyBounded(new MemoryStream(new byte[length]), output, maximum, expected, progress, default);
    }

    [Fact]
    public void ParseManifestAcceptsGoodManifest()
    {
        AutoUpdater.Release release = AutoUpdater.ParseManifest(Good);
        Assert.Equal("v1.2.3", release.Version);
        Assert.Equal("https://example.com/d/overlay.exe", release.DownloadUrl);
        Assert.Equal("SL Chat Overlay.exe", release.Filename);
        Assert.Equal(4096, release.Size);
    }

    [Fact]
    public void ParseManifestRejectsBadFields()
    {
        foreach (string bad in new[] {
            Good.Replace("\"schema_version\":1", "\"schema_version\":\"1\""),
            Good.Replace("4096", (AutoUpdater.MaxDownload + 1).ToString()),
            Good.Replace("\"SL Chat Overlay.exe\"", "\"bin/SL Chat Overlay.exe\""),
            Good.Replace("https://example.com/d/", "http://example.com/d/"),
            Good.Replace("https://example.com/d/", "https://localhost/d/") })
            Assert.Throws<InvalidDataException>(() => AutoUpdater.ParseManifest(bad));
    }

    [Fact]
    public void CopyBoundedCopiesAndReportsProgress()
    {
        var output = new MemoryStream();
        var progress = new Recorder();
        // For a 256 KiB source with an equal expected size, exactly four progress values are
        // expected, rising and ending at 100.
        Copy(256 * 1024, AutoUpdater.MaxDownload, 256 * 1024, output, progress);
        Assert.Equal(256 * 1024, output.Length);
        Assert.Equal(new[] { 25, 50, 75, 100 }, progress.Seen);
    }

    [Fact]
    public void CopyBoundedRejectsTooMuchOrTooLittle()
    {
        // Over the maximum or the expected size: refused before any byte is written.
        foreach (long[] limits in new[] { new long[] { 99, 0 }, new long[] { 1000, 99 } })
        {
            var output = new MemoryStream();
            // The first pair lets the 99-byte maximum trip on 100 bytes; the second keeps the
            // maximum at 1000 but expects only 99.
            Assert.Throws<InvalidDataException>(() => Copy(100, limits[0], limits[1], output));
            Assert.Equal(0, output.Length);
        }
        // Ends early.
        Assert.Throws<InvalidDataException>(() => Copy(100, 1000, 101, new MemoryStream()));
    }

    [Fact]
    public void VerifyExeAcceptsBuiltExe()
    {
        AutoUpdater.VerifyExe(Exe, Own());
    }

    [Fact]
    public void VerifyExeRejectsOtherVersionOrHash()
    {
        Assert.Throws<InvalidDataException>(() => AutoUpdater.VerifyExe(Exe, Own("1.0.1")));
        // A well-formed 64-character hex hash that does not match the file's real hash must also
        // be refused.
        Assert.Throws<InvalidDataException>(() => AutoUpdater.VerifyExe(Exe, Own(sha256: new string('0', 64))));
    }

    [Fact]
    public void PrepareWritesJobAndHelper()
    {
        // Prepare is given a job folder under JobsRoot that already holds download.exe. The target
        // holds other content, so its OldHash differs from the new build's hash.
        string dir = NewDir(AutoUpdater.JobsRoot);
        File.Copy(Exe, Path.Combine(dir, "download.exe"));
        string target = Path.Combine(NewDir(), "Overlay.exe");
        File.WriteAllText(target, "old build");
        // Should return updater.exe in the job folder with the same hash as the download. It
        // should also write job.xml recording the target path, the hash of the current target, the
        // release version and the language.
        string worker = AutoUpdater.Prepare(dir, Own(), target, "de");
        Assert.Equal(Path.Combine(dir, "updater.exe"), worker);
        Assert.Equal(AutoUpdater.Hash(Exe), AutoUpdater.Hash(worker));
        XElement job = XDocument.Load(Path.Combine(dir, "job.xml")).Root;
        Assert.Equal(target, (string)job.Attribute("Target"));
        Assert.Equal(AutoUpdater.Hash(target), (string)job.Attribute("OldHash"));
        Assert.Equal("1.0.0", (string)job.Attribute("Version"));
        Assert.Equal("de", (string)job.Attribute("Language"));
    }

    [Fact]
    public void CleanupRemovesOnlyDayOldGuidFolders()
    {
        // old and the non-GUID folder keep are back-dated two days. Only old, whose name is a
        // GUID, should be removed; fresh is too recent and stays.
        string old = NewDir(AutoUpdater.JobsRoot), fresh = NewDir(AutoUpdater.JobsRoot);
        string named = Path.Combine(AutoUpdater.JobsRoot, "keep");
        Directory.CreateDirectory(named);
        File.WriteAllText(Path.Combine(old, "download.exe"), "x");
        foreach (string dir in new[] { old, named })
            Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddDays(-2));
        AutoUpdater.Cleanup();
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
        Assert.True(Directory.Exists(named));
    }

    [Fact]
    public void AcknowledgeOnlyOwnJobUnderJobsRoot()
    {
        AutoUpdater.Release own = Own();
        // Writes a job.xml describing the running build in a new folder under parent, acknowledges
        // it, and returns the path where app-ready would appear.
        Func<string, string, string> job = (parent, target) =>
        {
            string dir = NewDir(parent);
            new XElement("Update", new XAttribute("Target", target), new XAttribute("Version", own.Version),
                new XAttribute("Hash", own.Sha256), new XAttribute("Size", own.Size)).Save(Path.Combine(dir, "job.xml"));
            AutoUpdater.Acknowledge(Path.Combine(dir, "job.xml"));
            return Path.Combine(dir, "app-ready");
        };
        // Acknowledgement should happen only when the job sits under JobsRoot and targets this
        // executable. The same job under Root, or one naming another target, leaves no app-ready
        // file.
        Assert.True(File.Exists(job(AutoUpdater.JobsRoot, Exe)));
        Assert.False(File.Exists(job(Root, Exe)));
        Assert.False(File.Exists(job(AutoUpdater.JobsRoot, Path.Combine(Root, "Other.exe"))));
    }
}
