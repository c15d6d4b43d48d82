/*
 * Tests AvatarNames.Resolve against a viewer name cache written as LLSD XML. The cache is loaded
 * through the private static ReadCache, which is called by reflection. Write builds the file, sets
 * its modification time and loads it, so each test controls whether the file looks changed.
 * Lookups should ignore the case of the avatar id and fall back to "Resident" for unknown ids.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

public class AvatarNamesTests : Isolated
{
    static readonly MethodInfo ReadCache = typeof(AvatarNames).GetMethod("ReadCache", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly DateTime Stamp = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    readonly string cache = Path.Combine(NewDir(), "avatar_name_cache.xml");
    readonly string ann = Guid.NewGuid().ToString(), bob = Guid.NewGuid().ToString();

    // The viewer's LLSD layout: agents map, avatar id key, then that avatar's field map.
    static string Entry(string id, string fields)
    {
        return "<key>" + id + "</key><map>" + fields + "</map>";
    }

    void Write(string entries, DateTime written)
    {
        File.WriteAllText(cache, "<?xml version=\"1.0\"?><llsd><map><key>agents</key><map>" + entries + "</map></map></llsd>");
        // The write time is set explicitly because the unchanged-version test reuses the same
        // stamp, so a second write with new content looks like the same file version.
        File.SetLastWriteTimeUtc(cache, written);
        ReadCache.Invoke(null, new object[] { cache });
    }

    string AnnAs(string display)
    {
        return Entry(ann, "<key>username</key><string>ann.lee</string><key>display_name</key><string>" + display + "</string>");
    }

    [Fact]
    public void ReadsViewerNameCache()
    {
        // An entry with display_name and username should resolve to "display (username)". An entry
        // with only first and last should give just the first name, and looking it up by the
        // upper-cased id shows that matching ignores case.
        Write(AnnAs("Annie") + Entry(bob, "<key>first</key><string>Bob</string><key>last</key><string>Resident</string>"), Stamp);
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
        Assert.Equal("Bob", AvatarNames.Resolve(bob.ToUpperInvariant()));
    }

    [Fact]
    public void UnknownIdIsResident()
    {
        Assert.Equal("Resident", AvatarNames.Resolve(Guid.NewGuid().ToString()));
    }

    [Fact]
    public void UnchangedFileVersionIsNotReadAgain()
    {
        Write(AnnAs("Annie"), Stamp);
        Write(AnnAs("Bonny"), Stamp);
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
    }

    [Fact]
    public void BrokenXmlKeepsLastNames()
    {
        Write(AnnAs("Annie"), Stamp);
        // This truncated XML gets a current write time that differs from the stamp, and the names
        // read before must survive the failed parse.
        File.WriteAllText(cache, "<llsd><map><key>" + ann + "</key><map>");
        ReadCache.Invoke(null, new object[] { cache });
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
    }
}
