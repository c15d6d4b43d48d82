using Xunit;

public class ResourceTests
{
    // The program loads these by name; a missing one fails only at run time on Windows.
    [Fact]
    public void EveryLoadedResourceIsEmbedded()
    {
        string[] embedded = typeof(AutoUpdater).Assembly.GetManifestResourceNames();
        foreach (string name in new[] { "ClientLicense.xml", "ChatOverlay.ico", "ViewerSettingsNearby.png", "ViewerSettings.png", "ViewerSettingsFolder.png" })
            Assert.Contains(name, embedded);
        // The tray icon must load as an icon, placeholder or not.
        using (System.Drawing.Icon icon = IconAssets.TrayIcon()) Assert.True(icon.Width > 0);
    }
}
