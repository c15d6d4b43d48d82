/*
 * Maps avatar UUID strings to display labels read from XML name cache files in the local
 * application data folder. Resolve answers at once from the in-memory map and, at most once every
 * five seconds, starts a background task that rereads the cache files. ReadCache skips a file
 * whose write time and length are unchanged and merges a read only if the file did not change
 * during it. The map, the per-file versions and the refresh flags are all guarded by sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

internal static class AvatarNames
{
    /// <summary>
    /// UUID text to label, case-insensitive. Entries are added or overwritten but never removed.
    /// </summary>
    private static readonly Dictionary<string, string> names =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache path to the "ticks:length" stamp of its last merged read.
    /// </summary>
    private static readonly Dictionary<string, string> versions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly object sync = new object();
    private static DateTime refreshed = DateTime.MinValue;
    private static bool refreshing;

    /// <summary>
    /// Finds the key element with the given text and returns the text of the element right after
    /// it. It returns "" when the key is missing or nothing follows it.
    /// </summary>
    private static string Field(XElement map, string name)
    {
        XElement key = map.Elements("key").FirstOrDefault(k => k.Value == name);
        XElement value = key == null ? null : key.ElementsAfterSelf().FirstOrDefault();
        return value == null ? "" : value.Value;
    }

    /// <summary>
    /// Reads one cache file with DTDs ignored and no resolver. A missing, locked or malformed file
    /// is skipped quietly and leaves the earlier names in place.
    /// </summary>
    private static void ReadCache(string path)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return;
            // The stamp joins the write-time ticks and the byte length, for example "12345:4096".
            // An equal stamp means the file was already merged.
            string version = info.LastWriteTimeUtc.Ticks + ":" + info.Length;
            lock (sync) if (versions.TryGetValue(path, out var old) && old == version) return;
            XDocument document;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore, XmlResolver = null
            }))
            {
                document = XDocument.Load(reader);
            }
            Dictionary<string, string> added = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement key in document.Descendants("key"))
            {
                if (!Guid.TryParse(key.Value, out _)) continue;
                XElement map = key.ElementsAfterSelf().FirstOrDefault();
                if (map == null || map.Name != "map") continue;
                string username = Field(map, "username");
                string display = Field(map, "display_name");
                // Falls back to first and last names. A last name that is empty or "Resident" is
                // dropped, so first "Alex" and last "Resident" give "Alex".
                if (username == "")
                {
                    string first = Field(map, "first");
                    string last = Field(map, "last");
                    if (first != "")
                        username = last == "" || last.Equals("Resident", StringComparison.OrdinalIgnoreCase)
                            ? first : first + " " + last;
                }
                // When the display name differs from the username ignoring case, the label is "Sky
                // (sky.blue)". Otherwise it is the username alone.
                if (username != "")
                    added[key.Value] = display != "" && !display.Equals(username, StringComparison.OrdinalIgnoreCase)
                        ? display + " (" + username + ")" : username;
            }
            // Catch a writer that replaced or grew the file during the read.
            info.Refresh();
            if (!info.Exists || version != info.LastWriteTimeUtc.Ticks + ":" + info.Length) return;
            lock (sync)
            {
                foreach (KeyValuePair<string, string> item in added) names[item.Key] = item.Value;
                versions[path] = version;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (XmlException) { }
    }

    /// <summary>
    /// Returns the stored label, or "Resident" for an unknown id. A refresh started by this call
    /// cannot change its own answer, and refreshed is set when a refresh starts.
    /// </summary>
    internal static string Resolve(string id)
    {
        lock (sync)
        {
            if (!refreshing && (DateTime.UtcNow - refreshed).TotalSeconds > 5)
            {
                refreshing = true;
                refreshed = DateTime.UtcNow;
                Task.Run(() =>
                {
                    try
                    {
                        string root = Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData);
                        // In each matching folder, name.cache is read before
                        // avatar_name_cache.xml, so the second file's labels win for an id that
                        // appears in both.
                        foreach (string dir in Directory.GetDirectories(root, "Firestorm*"))
                        {
                            string nameCache = Path.Combine(dir, "name.cache"), before;
                            lock (sync) versions.TryGetValue(nameCache, out before);
                            ReadCache(nameCache);
                            // A re-read name.cache overwrites names, so avatar_name_cache.xml is
                            // then read again to keep its names first.
                            lock (sync) if (versions.TryGetValue(nameCache, out string after) && after != before)
                                versions.Remove(Path.Combine(dir, "avatar_name_cache.xml"));
                            ReadCache(Path.Combine(dir, "avatar_name_cache.xml"));
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    finally { lock (sync) refreshing = false; }
                });
            }
            return names.TryGetValue(id, out string name) ? name : "Resident";
        }
    }
}
