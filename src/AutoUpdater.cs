/*
 * Checks a JSON release manifest, downloads the listed EXE into a folder named by a fresh GUID,
 * and replaces the target EXE through a copy of the running EXE acting as a helper process.
 * Prepare needs a folder from Download, StartWorker launches the updater.exe and job.xml that
 * Prepare writes, and the helper then runs RunWorker with --apply-update. The helper and the
 * restarted app coordinate through marker files in that folder: helper-ready, app-ready (written
 * by Acknowledge), result.txt and finished. Download, Prepare, RunWorker and Acknowledge each call
 * VerifyExe on the file before relying on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml.Linq;

internal static class AutoUpdater
{
    /// <summary>
    /// A 64 MiB cap: ParseManifest rejects any larger declared size, and Download passes it to
    /// CopyBounded as the byte limit.
    /// </summary>
    internal const long MaxDownload = 64L * 1024 * 1024;

    internal static Version VersionOf(string text)
    {
        Version v;
        if (text == null || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out v))
            throw new InvalidDataException("Invalid update version.");
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>
    /// Accepts only an absolute https URL with no user info, no fragment and no loopback host, and
    /// throws otherwise. It returns the parsed Uri, but several callers use it only as a check.
    /// </summary>
    internal static Uri Https(string value)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri)
            || uri.Scheme != "https"
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.IsLoopback || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("Updates require a public HTTPS URL.");
        return uri;
    }

    /// <summary>
    /// Returns the trimmed string for a required manifest key. A missing key, a non-string value or
    /// a blank string throws with the key in the message.
    /// </summary>
    private static string Field(System.Collections.Generic.Dictionary<string, object> data, string key)
    {
        object value;
        if (!data.TryGetValue(key, out value) || !(value is string) || string.IsNullOrWhiteSpace((string)value))
            throw new InvalidDataException("Missing update field: " + key);
        return ((string)value).Trim();
    }

    /// <summary>
    /// Deserializes with a 64 KB length cap and a nesting limit of 16, then requires schema_version
    /// to be the integer 1 and product_id to be the fixed product string before reading any other
    /// field.
    /// </summary>
    internal static Release ParseManifest(string json)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024, RecursionLimit = 16
        };
        var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
        object schema;
        if (data == null || !data.TryGetValue("schema_version", out schema)
            || !(schema is int) || (int)schema != 1
            || Field(data, "product_id") != "sl-chat-overlay")
            throw new InvalidDataException("Wrong update product or schema.");
        // Because && binds tighter than ||, this rejects a missing value, a value that is neither
        // int nor long (for example 1.5 or "100"), or a size outside 1..MaxDownload.
        object sizeValue;
        if (!data.TryGetValue("size_bytes", out sizeValue) || !(sizeValue is int) && !(sizeValue is long)
            || Convert.ToInt64(sizeValue) <= 0 || Convert.ToInt64(sizeValue) > MaxDownload)
            throw new InvalidDataException("Invalid update size.");
        Release release = new Release
        {
            Version = Field(data, "version"),
            PageUrl = Field(data, "page_url"),
            DownloadUrl = Field(data, "download_url"),
            Filename = Field(data, "filename"),
            Sha256 = Field(data, "sha256"),
            Size = Convert.ToInt64(sizeValue)
        };
        // These three calls only validate. Their results are discarded, and any bad version or URL
        // throws here.
        VersionOf(release.Version);
        Https(release.PageUrl);
        Https(release.DownloadUrl);
        // A name that Path.GetFileName changes had a directory part, so "sub\\app.exe" becomes
        // "app.exe" and is rejected. The hash must be exactly 64 hex digits.
        if (!Regex.IsMatch(release.Sha256, "\\A[0-9a-fA-F]{64}\\z")
            || release.Filename != Path.GetFileName(release.Filename)
            || release.Filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !release.Filename.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid update hash or filename.");
        return release;
    }

    /// <summary>
    /// Reads the manifest URL from public config, fetches at most 64 KB of the body without
    /// cancellation, decodes it as UTF-8 and parses it.
    /// </summary>
    internal static Release Check()
    {
        Uri manifest = Https(LicenseAccess.ReadPublicConfig("update_manifest_url"));
        using (MemoryStream output = new MemoryStream())
        {
            Fetch(manifest, delegate(Stream input, long length)
            {
                // With expected set to 0, CopyBounded enforces only the 64 KB cap and does not
                // compare the body with Content-Length.
                CopyBounded(input, output, 64 * 1024, 0, null, System.Threading.CancellationToken.None);
            }, System.Threading.CancellationToken.None);
            return ParseManifest(Encoding.UTF8.GetString(output.ToArray()));
        }
    }

    /// <summary>
    /// Sends a GET and passes the 200 response stream and its Content-Length (-1 when absent) to
    /// consume. Redirects are followed by hand so that each hop is checked again by Https. Error
    /// statuses make GetResponse throw WebException, and any other non-200 status throws here.
    /// </summary>
    internal static void Fetch(Uri uri, Action<Stream, long> consume, System.Threading.CancellationToken cancel)
    {
        // An older system can otherwise offer only TLS 1.0.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Allows six requests in total, so a chain that redirects a sixth time leaves the loop and
        // throws.
        for (int redirects = 0; redirects < 6; redirects++)
        {
            cancel.ThrowIfCancellationRequested();
            Https(uri.AbsoluteUri);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "SLChatOverlay/" + typeof(AutoUpdater).Assembly.GetName().Version;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // Cancelling calls request.Abort, which ends a pending GetResponse or a read inside
            // consume. Each registration is disposed before the next hop.
            using (cancel.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400)
                {
                    string location = response.Headers["Location"];
                    if (string.IsNullOrWhiteSpace(location)) throw new InvalidDataException("Invalid update redirect.");
                    // A relative Location is resolved against the current URI, and the result must
                    // again pass Https, so a redirect to http or to a loopback host throws.
                    uri = Https(new Uri(uri, location).AbsoluteUri);
                    continue;
                }
                if (status != 200) throw new InvalidDataException("Unexpected download response.");
                using (Stream stream = response.GetResponseStream())
                {
                    consume(stream, response.ContentLength);
                }
                return;
            }
        }
        throw new InvalidDataException("Too many download redirects.");
    }

    /// <summary>
    /// Copies in 64 KB chunks. It throws once the total passes maximum, or passes expected when
    /// expected &gt; 0, or once five minutes have gone by. Progress is reported only when the whole
    /// percent changes: with expected 1000, 333 bytes report 33. With expected 0 it stays 0.
    /// </summary>
    internal static void CopyBounded(Stream input, Stream output, long maximum, long expected,
        IProgress<int> progress, System.Threading.CancellationToken cancel)
    {
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        int lastPercent = -1;
        Stopwatch elapsed = Stopwatch.StartNew();
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancel.ThrowIfCancellationRequested();
            // This check runs only after a Read returns, so a stalled read on a Fetch response
            // stream is bounded by that request's ReadWriteTimeout instead.
            if (elapsed.Elapsed > TimeSpan.FromMinutes(5)) throw new TimeoutException("Download timed out.");
            total += read;
            if (total > maximum || (expected > 0 && total > expected))
                throw new InvalidDataException("Download exceeded expected size.");
            output.Write(buffer, 0, read);
            int percent = expected > 0 ? (int)(100L * total / expected) : 0;
            if (progress != null && percent != lastPercent)
            {
                progress.Report(percent);
                lastPercent = percent;
            }
        }
        cancel.ThrowIfCancellationRequested();
        // Overruns were already caught in the loop. This catches a stream that ends early, for
        // example 900 of 1000 expected bytes.
        if (expected > 0 && total != expected) throw new InvalidDataException("Incomplete download.");
    }

    /// <summary>
    /// BitConverter gives "AB-CD-…". Stripping the dashes and lowercasing yields 64 lowercase hex
    /// digits.
    /// </summary>
    internal static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Checks length and SHA-256 first, then the assembly name, the file description, the file
    /// version and the assembly version. Both versions must equal release.Version after VersionOf
    /// normalizes them. AssemblyName.GetAssemblyName throws for a file that is not a managed
    /// assembly.
    /// </summary>
    internal static void VerifyExe(string path, Release release)
    {
        if (new FileInfo(path).Length != release.Size
            || !string.Equals(Hash(path), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Downloaded file did not match its checksum.");
        AssemblyName name = AssemblyName.GetAssemblyName(path);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        if (name.Name != "SL Chat Overlay"
            || info.FileDescription != "SL Chat Overlay"
            || VersionOf(info.FileVersion) != VersionOf(release.Version)
            || name.Version != VersionOf(release.Version))
            throw new InvalidDataException("Downloaded EXE has the wrong product or version.");
    }

    /// <summary>
    /// Each job gets its own subfolder here, named by a GUID in "N" format. GuidFolder is how later
    /// code recognizes these folders.
    /// </summary>
    internal static string JobsRoot { get { return Path.Combine(AppStorage.Root, "updates"); } }
    /// <summary>
    /// In the helper this is the updater.exe copy inside the job folder, which Job relies on.
    /// </summary>
    internal static string CurrentExe { get { return typeof(AutoUpdater).Assembly.Location; } }

    /// <summary>
    /// Creates a fresh job folder and streams the file into download.exe. CreateNew throws rather
    /// than overwrite an existing file. The file is then flushed and verified, and the folder path
    /// is returned. Any failure, including cancellation, deletes the job files and rethrows.
    /// </summary>
    internal static string Download(Release release, IProgress<int> progress,
        System.Threading.CancellationToken cancel)
    {
        string dir = Path.Combine(JobsRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string downloaded = Path.Combine(dir, "download.exe");
        try
        {
            using (FileStream output = new FileStream(downloaded, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                Fetch(Https(release.DownloadUrl), delegate(Stream input, long length)
                {
                    // A declared length that differs from the manifest size fails before any byte
                    // is written. When the header is absent (-1), CopyBounded enforces the size
                    // instead.
                    if (length >= 0 && length != release.Size) throw new InvalidDataException("Incorrect Content-Length.");
                    CopyBounded(input, output, MaxDownload, release.Size, progress, cancel);
                }, cancel);
                // Flush(true) writes the bytes through to disk before the file is closed and read
                // back by VerifyExe.
                output.Flush(true);
            }
            VerifyExe(downloaded, release);
            return dir;
        }
        catch
        {
            DeleteJobFiles(dir);
            throw;
        }
    }

    /// <summary>
    /// Verifies download.exe again and requires the target to be an existing .exe. It creates and
    /// deletes a random probe file, so an unwritable target directory fails here and not later in
    /// the helper.
    /// </summary>
    internal static string Prepare(string dir, Release release, string target, string language)
    {
        target = Path.GetFullPath(target);
        VerifyExe(Path.Combine(dir, "download.exe"), release);
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
            throw new InvalidDataException("Invalid portable EXE path.");
        string probe = Path.Combine(Path.GetDirectoryName(target),
            ".sl-overlay-write-" + Guid.NewGuid().ToString("N"));
        using (File.Create(probe)) { }
        File.Delete(probe);
        string worker = Path.Combine(dir, "updater.exe");
        // Overwrite is false, so an existing updater.exe in this folder makes the copy throw.
        File.Copy(CurrentExe, worker, false);
        Process current = Process.GetCurrentProcess();
        // Parent and Started together let WaitParent tell this process from a later one that
        // reuses its id. OldHash lets the helper detect a target changed after this point.
        XDocument document = new XDocument(new XElement("Update",
            new XAttribute("Target", target),
            new XAttribute("OldHash", Hash(target)),
            new XAttribute("Version", release.Version),
            new XAttribute("Hash", release.Sha256),
            new XAttribute("Size", release.Size),
            new XAttribute("Parent", current.Id),
            new XAttribute("Started", current.StartTime.ToUniversalTime().Ticks),
            new XAttribute("Language", language)));
        document.Save(Path.Combine(dir, "job.xml"));
        return worker;
    }

    /// <summary>
    /// Starts the helper copy hidden, with the job folder as working directory and the quoted
    /// job.xml path after --apply-update.
    /// </summary>
    internal static Process StartWorker(string dir)
    {
        return Process.Start(new ProcessStartInfo(Path.Combine(dir, "updater.exe"),
            "--apply-update \"" + Path.Combine(dir, "job.xml") + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir
        });
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, for helper-ready. A helper that exits
    /// first throws. On timeout, a helper still running is killed, with up to five seconds to exit,
    /// before the throw.
    /// </summary>
    internal static void WaitForWorker(string dir, Process worker)
    {
        for (int i = 0; i < 100; i++)
        {
            if (worker.HasExited) throw new IOException("The update helper could not start.");
            if (File.Exists(Path.Combine(dir, "helper-ready"))) return;
            System.Threading.Thread.Sleep(50);
        }
        if (!worker.HasExited)
        {
            worker.Kill();
            worker.WaitForExit(5000);
        }
        throw new TimeoutException("The update helper did not become ready.");
    }

    /// <summary>
    /// Loads the job only when the file is named job.xml, its folder has a GUID name, and the
    /// running EXE is that folder's updater.exe.
    /// </summary>
    private static XElement Job(string path)
    {
        path = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(path);
        if (Path.GetFileName(path) != "job.xml" || !GuidFolder(dir)
            || !string.Equals(Path.GetFullPath(CurrentExe), Path.Combine(dir, "updater.exe"),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid update job path.");
        return XDocument.Load(path).Root;
    }

    /// <summary>
    /// True only when the last path segment is exactly 32 hex digits, the "N" Guid format.
    /// </summary>
    private static bool GuidFolder(string dir)
    {
        Guid ignored;
        return Guid.TryParseExact(Path.GetFileName(dir), "N", out ignored);
    }

    /// <summary>
    /// Fills only the fields VerifyExe reads. A missing Size makes the cast throw, and a missing
    /// Version or Hash makes VerifyExe throw.
    /// </summary>
    private static Release JobRelease(XElement job)
    {
        return new Release
        {
            Version = (string)job.Attribute("Version"),
            Sha256 = (string)job.Attribute("Hash"),
            Size = (long)job.Attribute("Size")
        };
    }

    /// <summary>
    /// Waits up to 60 seconds for the process that wrote the job to exit. If the id now belongs to
    /// a process with a different start time, there is no wait. If no process has the id,
    /// GetProcessById throws ArgumentException, which counts as already exited.
    /// </summary>
    private static void WaitParent(XElement job)
    {
        try
        {
            using (Process parent = Process.GetProcessById((int)job.Attribute("Parent")))
            {
                if (parent.StartTime.ToUniversalTime().Ticks == (long)job.Attribute("Started")
                    && !parent.WaitForExit(60000))
                    throw new TimeoutException("The old application is still running.");
            }
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Retries File.Replace every 250 ms while it throws IOException, for up to 40 attempts (about
    /// ten seconds), which gives a briefly locked target time to close. Other exceptions escape at
    /// once.
    /// </summary>
    private static void ReplaceRetry(string source, string target, string backup)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { File.Replace(source, target, backup); break; }
            catch (IOException)
            {
                if (attempt >= 39) throw;
                System.Threading.Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Validates the job, verifies download.exe, writes helper-ready, waits for the old app to
    /// exit, and checks the target still has the hash Prepare recorded. It then stages and verifies
    /// a copy, swaps it in with a backup, and starts the new EXE. It returns 0 on success and 1 on
    /// failure, writes PASS or FAIL to result.txt, and writes finished in the finally block.
    /// </summary>
    internal static int RunWorker(string jobPath)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(jobPath));
        string target = null;
        string backup = null;
        string staged = null;
        bool replaced = false;
        Process replacement = null;
        XElement job = null;
        try
        {
            job = Job(jobPath);
            target = Path.GetFullPath((string)job.Attribute("Target"));
            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(target, CurrentExe, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid update target.");
            // The GUID folder name makes the names unique per job, for example
            // app.exe.<guid>.previous, so jobs do not collide over backup or staged files.
            string nonce = Path.GetFileName(dir);
            backup = target + "." + nonce + ".previous";
            staged = target + "." + nonce + ".pending";
            Release release = JobRelease(job);
            VerifyExe(Path.Combine(dir, "download.exe"), release);
            // This is written only after the download verifies, so WaitForWorker returns only once
            // the helper has reached this point. The failure path also checks for this file before
            // restarting the old EXE.
            File.WriteAllText(Path.Combine(dir, "helper-ready"), "ready");
            WaitParent(job);
            if (!string.Equals(Hash(target), (string)job.Attribute("OldHash"), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The original EXE changed during the update.");
            // The staged copy is placed beside the target so File.Replace works within one volume,
            // and it is verified again after copying.
            File.Copy(Path.Combine(dir, "download.exe"), staged, false);
            VerifyExe(staged, release);
            // From here on the target holds the new EXE and the backup holds the old one. The
            // replaced flag switches the catch block to restore mode.
            ReplaceRetry(staged, target, backup);
            replaced = true;
            // The new EXE receives the job path so Acknowledge can verify it and write app-ready.
            replacement = Process.Start(new ProcessStartInfo(target,
                "--update-ready \"" + jobPath + "\"")
            {
                UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target)
            });
            Stopwatch wait = Stopwatch.StartNew();
            // The new app must write app-ready within 30 seconds and must not exit first. Either
            // failure goes to the catch block, which rolls back.
            while (!File.Exists(Path.Combine(dir, "app-ready")))
            {
                if (replacement.HasExited || wait.Elapsed > TimeSpan.FromSeconds(30))
                    throw new IOException("The new application did not start successfully.");
                System.Threading.Thread.Sleep(100);
            }
            File.WriteAllText(Path.Combine(dir, "result.txt"), "PASS: replaced and restarted " + release.Version);
            // Removing the backup is best effort, so a locked or protected backup stays in place.
            try { File.Delete(backup); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return 0;
        }
        catch (Exception error)
        {
            // This default message holds whenever the failure happened before the swap.
            string message = "Update failed; the original EXE was not changed.";
            if (replaced)
            {
                try
                {
                    // The new process is killed first, with up to ten seconds to exit, so its EXE
                    // file can be replaced.
                    if (replacement != null && !replacement.HasExited)
                    {
                        replacement.Kill();
                        replacement.WaitForExit(10000);
                    }
                    // The old process has exited; restore from the unique backup.
                    ReplaceRetry(backup, target, null);
                    // Clearing replaced lets the code below restart the restored EXE and keeps the
                    // backup path out of the message box.
                    replaced = false;
                    message = "Update failed; the previous EXE was restored.";
                }
                catch (Exception recovery)
                {
                    // When restoring fails, replaced stays true and the message carries the backup
                    // path for recovery by hand.
                    message = "Update failed. Recovery backup: " + backup + "\n" + recovery.Message;
                }
            }
            try { File.WriteAllText(Path.Combine(dir, "result.txt"), "FAIL: " + message + "\n" + error); }
            catch { }
            // The old EXE is restarted only when the target is known, the target is not left
            // holding the new EXE, and helper-ready exists, that is, the helper passed
            // verification before failing.
            if (target != null && !replaced && File.Exists(Path.Combine(dir, "helper-ready")))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(target)
                    {
                        UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target)
                    });
                }
                catch { }
            }
            // A test-silent file in the job folder suppresses the message box. The language falls
            // back to "en" when job.xml was never loaded.
            if (!File.Exists(Path.Combine(dir, "test-silent")))
                MessageBox.Show(FailureText(job == null ? "en" : (string)job.Attribute("Language"))
                    + (replaced ? "\n" + backup : ""), "SL Chat Overlay",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return 1;
        }
        finally
        {
            if (replacement != null) replacement.Dispose();
            // The staged file is removed in every case. After a successful Replace it no longer
            // exists, and File.Delete does nothing.
            if (staged != null)
            {
                try { File.Delete(staged); } catch { }
            }
            // finished is written last, after result.txt and the cleanup above.
            try { File.WriteAllText(Path.Combine(dir, "finished"), "1"); } catch { }
        }
    }

    /// <summary>
    /// Runs in the restarted app. It writes app-ready only when the job sits in a GUID folder
    /// directly under JobsRoot, targets the running EXE, and that EXE verifies against the job's
    /// release. Every failure is swallowed, which leaves the helper to time out and roll back.
    /// </summary>
    internal static void Acknowledge(string jobPath)
    {
        try
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(jobPath));
            if (Path.GetFileName(jobPath) != "job.xml" || !GuidFolder(dir)
                || !string.Equals(Path.GetDirectoryName(dir), JobsRoot, StringComparison.OrdinalIgnoreCase))
                return;
            XElement job = XDocument.Load(jobPath).Root;
            if (!string.Equals(Path.GetFullPath((string)job.Attribute("Target")), CurrentExe,
                StringComparison.OrdinalIgnoreCase))
                return;
            VerifyExe(CurrentExe, JobRelease(job));
            File.WriteAllText(Path.Combine(dir, "app-ready"), "ready");
        }
        catch { }
    }

    /// <summary>
    /// Matches the exact language tag. Any other value, including null, gets the English text.
    /// </summary>
    private static string FailureText(string language)
    {
        switch (language)
        {
            case "zh-TW": return "更新失敗，請重新啟動原有程式。若無法啟動，請使用保留的備份檔。";
            case "ja": return "更新できませんでした。以前のアプリを再起動してください。起動できない場合は保存されたバックアップを使用してください。";
            case "ko": return "업데이트하지 못했습니다. 이전 앱을 다시 시작하세요. 시작할 수 없다면 보관된 백업 파일을 사용하세요.";
            case "pt-BR": return "A atualização falhou. Reinicie o aplicativo anterior. Se ele não abrir, use o backup preservado.";
            case "de": return "Das Update ist fehlgeschlagen. Starten Sie die bisherige App erneut. Falls sie nicht startet, verwenden Sie die aufbewahrte Sicherung.";
            default: return "Update failed. Restart your previous app. If it cannot start, use the preserved backup.";
        }
    }

    /// <summary>
    /// Removes job folders whose last write is at least one day old, skipping non-GUID names and
    /// reparse points. An error while listing ends the scan silently.
    /// </summary>
    internal static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(JobsRoot)) return;
            foreach (string dir in Directory.GetDirectories(JobsRoot))
            {
                if (!GuidFolder(dir) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
                // A folder last written 25 hours ago is cleaned, and one written 23 hours ago is
                // kept.
                if (Directory.GetLastWriteTimeUtc(dir) <= DateTime.UtcNow.AddDays(-1)) DeleteJobFiles(dir);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes only the plain files directly inside a GUID-named folder, skipping reparse points
    /// and files that cannot be deleted. It removes the folder only if nothing is left, so leftover
    /// files or subfolders keep it.
    /// </summary>
    internal static void DeleteJobFiles(string dir)
    {
        try
        {
            if (!GuidFolder(dir) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string path in Directory.GetFiles(dir))
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// ParseManifest fills every field. JobRelease fills only Version, Sha256 and Size, the ones
    /// VerifyExe reads.
    /// </summary>
    internal sealed class Release
    {
        internal string Version;
        internal string PageUrl;
        internal string DownloadUrl;
        internal string Filename;
        internal string Sha256;
        internal long Size;
    }
}
