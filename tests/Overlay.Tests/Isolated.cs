using System;
using System.IO;

// Every test class derives from this, so its static constructor runs before any test touches the
// profile. Mono maps LocalApplicationData to XDG_DATA_HOME and keeps the ProtectedData CurrentUser
// key under ApplicationData (XDG_CONFIG_HOME)/.mono/keypairs, and reads both on every call.
public abstract class Isolated
{
    // Inside the build output, wiped at the start of each run (the test host may be killed before any
    // clean-up at exit), and left behind for a look after a failure.
    protected static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profile");

    static Isolated()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        string data = Path.Combine(Root, "data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        // Refuse to run against the real profile (e.g. on Windows, where XDG is ignored).
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != data)
            throw new InvalidOperationException("LocalApplicationData could not be redirected.");
    }

    protected static string NewDir(string parent = null)
    {
        string dir = Path.Combine(parent ?? Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
