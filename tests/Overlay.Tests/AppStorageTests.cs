/*
 * Tests that AppStorage.Migrate copies selected files from a legacy profile folder into a current
 * one. It must keep files already in the current folder and write a .legacy-migrated marker that
 * makes a later call do nothing. Each test instance gets a fresh legacy folder and its own current
 * path under Root, so tests never see each other's files.
 */
using System.IO;
using System.Linq;
using Xunit;

public class AppStorageTests : Isolated
{
    readonly string legacy = NewDir();
    /// <summary>
    /// Only named here, never created: the marker test calls Migrate with nothing to copy and still
    /// lists this folder afterwards, so Migrate must create it.
    /// </summary>
    readonly string current = Path.Combine(Root, System.Guid.NewGuid().ToString("N"));

    void Legacy(string name, string text)
    {
        string path = Path.Combine(legacy, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    string[] CurrentFiles()
    {
        // Paths are cut to be relative to current (the +1 drops the separator) and sorted, so the
        // comparison with a fixed array does not depend on enumeration order.
        return Directory.GetFiles(current, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(current.Length + 1)).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void CopiesOnlySettingsAndLicences()
    {
        Legacy("settings.xml", "<s/>");
        Legacy("licenses/a.dat", "A");
        Legacy("licenses/notes.txt", "n");
        Legacy("other.dat", "o");
        Legacy("logs/chat.txt", "c");
        // Of the five legacy files, only settings.xml and licenses/a.dat should arrive;
        // licenses/notes.txt, other.dat and logs/chat.txt stay behind.
        AppStorage.Migrate(legacy, current);
        Assert.Equal(new[] { ".legacy-migrated", "licenses/a.dat", "settings.xml" }, CurrentFiles());
        Assert.Equal("<s/>", File.ReadAllText(Path.Combine(current, "settings.xml")));
        Assert.Equal("A", File.ReadAllText(Path.Combine(current, "licenses/a.dat")));
    }

    [Fact]
    public void NeverOverwritesCurrentFiles()
    {
        Legacy("settings.xml", "old");
        Legacy("licenses/a.dat", "old");
        Directory.CreateDirectory(Path.Combine(current, "licenses"));
        File.WriteAllText(Path.Combine(current, "settings.xml"), "new");
        File.WriteAllText(Path.Combine(current, "licenses/a.dat"), "new");
        AppStorage.Migrate(legacy, current);
        Assert.Equal("new", File.ReadAllText(Path.Combine(current, "settings.xml")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(current, "licenses/a.dat")));
    }

    [Fact]
    public void MarkerStopsSecondRun()
    {
        // This first run sees an empty legacy folder but still leaves the marker, so the second
        // run must ignore the settings.xml added in between.
        AppStorage.Migrate(legacy, current);
        Legacy("settings.xml", "<s/>");
        AppStorage.Migrate(legacy, current);
        Assert.Equal(new[] { ".legacy-migrated" }, CurrentFiles());
    }
}
