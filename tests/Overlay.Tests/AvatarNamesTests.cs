using System;
using System.IO;
using System.Reflection;
using System.Threading;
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

    static void Save(string path, string entries, DateTime written)
    {
        File.WriteAllText(path, "<?xml version=\"1.0\"?><llsd><map><key>agents</key><map>" + entries + "</map></map></llsd>");
        File.SetLastWriteTimeUtc(path, written);
    }

    void Write(string entries, DateTime written)
    {
        Save(cache, entries, written);
        ReadCache.Invoke(null, new object[] { cache });
    }

    // Runs one background scan of the viewer folders now, as Resolve starts it, and waits for it.
    void Scan()
    {
        typeof(AvatarNames).GetField("refreshed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        AvatarNames.Resolve(ann);
        while ((bool)typeof(AvatarNames).GetField("refreshing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) Thread.Sleep(10);
    }

    string AnnAs(string display)
    {
        return Entry(ann, "<key>username</key><string>ann.lee</string><key>display_name</key><string>" + display + "</string>");
    }

    [Fact]
    public void ReadsViewerNameCache()
    {
        Write(AnnAs("Annie") + Entry(bob, "<key>first</key><string>Bob</string><key>last</key><string>Resident</string>"), Stamp);
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
        Assert.Equal("Bob", AvatarNames.Resolve(bob.ToUpperInvariant()));
    }

    [Fact]
    public void AvatarNameCacheStaysFirstWhenOnlyNameCacheChanges()
    {
        string viewer = Directory.CreateDirectory(Path.Combine(Root, "data", "Firestorm_x64")).FullName;
        Save(Path.Combine(viewer, "avatar_name_cache.xml"), AnnAs("Annie"), Stamp);
        Save(Path.Combine(viewer, "name.cache"), AnnAs("Old"), Stamp);
        Scan();
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
        Save(Path.Combine(viewer, "name.cache"), AnnAs("Older"), Stamp.AddMinutes(1));
        Scan();
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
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
        File.WriteAllText(cache, "<llsd><map><key>" + ann + "</key><map>");
        ReadCache.Invoke(null, new object[] { cache });
        Assert.Equal("Annie (ann.lee)", AvatarNames.Resolve(ann));
    }
}
