/*
 * Moves data from an older per-user folder under local application data into the current one,
 * once. MigrateLegacy swallows IO and access errors so startup goes on. Migrate copies without
 * overwriting and records completion with a marker file.
 */
using System;
using System.IO;

internal static class AppStorage
{
    internal static string Root
    { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SLChatOverlay"); } }
    internal static void MigrateLegacy()
    {
        try { Migrate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FirestormChatOverlay"),Root); }
        catch(IOException) { /* current installation continues; retry next launch. */ }
        catch(UnauthorizedAccessException) { /* current installation continues; retry next launch. */ }
    }
    internal static void Migrate(string legacy,string current)
    {
        string marker=Path.Combine(current,".legacy-migrated");
        // No marker is written while the legacy folder is absent, so this check repeats on every
        // launch.
        if (File.Exists(marker) || !Directory.Exists(legacy)) return;
        string old=Path.Combine(legacy,"settings.xml"), next=Path.Combine(current,"settings.xml");
        if (File.Exists(old) && !File.Exists(next)) { Directory.CreateDirectory(current); File.Copy(old,next,false); }
        string oldLicenses=Path.Combine(legacy,"licenses");
        if (Directory.Exists(oldLicenses)) foreach (string file in Directory.GetFiles(oldLicenses,"*.dat")) { next=Path.Combine(current,"licenses",Path.GetFileName(file)); if(!File.Exists(next)) { Directory.CreateDirectory(Path.GetDirectoryName(next)); File.Copy(file,next,false); } }
        // The marker is written last, so any exception above leaves no marker and the copy runs
        // again.
        Directory.CreateDirectory(current); File.WriteAllText(marker,"1");
    }
}
