/*
 * Watches chat transcript text files in the chosen log folder and feeds newly appended lines into
 * the overlay's message list. It also handles the licence check, settings persistence, update
 * installation and parts of the settings window. On each Tick, TranscriptCandidates picks files to
 * read, a per-file Tail reads what was appended, and every file's new rows are ordered by the
 * stamp of their first row before ProcessLine handles them one by one. ProcessLine joins
 * space-indented rows onto the previous message of the same file, using the per-path state in
 * sourceHeads and sourceHidden. ResetFolder restarts all of this for a new folder and calls
 * RefreshLicense, whose result reaches the UI through LicenseChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Automation;
public partial class Overlay : Window {
    /// <summary>
    /// A full directory listing runs only once nextTranscriptScan has passed, and the next one is
    /// then due 2 seconds later. Between listings, only paths marked as changed or still active are
    /// returned. The case-insensitive dictionary merges a path that comes from both the listing and
    /// the active set into one entry.
    /// </summary>
    FileInfo[] TranscriptCandidates() {
        DateTime now = DateTime.UtcNow;
        Dictionary<string, FileInfo> candidates = new Dictionary<string,FileInfo>(StringComparer.OrdinalIgnoreCase);
        if (now >= nextTranscriptScan) {
            FileInfo[] transcripts = new DirectoryInfo(c.Folder).GetFiles("*.txt").Where(IsTranscript).ToArray();
            nextTranscriptScan = now.AddSeconds(2);
            HashSet<string> current = new HashSet<string>(transcripts.Select(f => f.FullName), StringComparer.OrdinalIgnoreCase);
            // A path no longer in the listing loses its tail position and continuation state. If
            // the file appears again, the reader treats it as a new file. ToArray takes a snapshot
            // first because the loop removes keys from tails.
            foreach (string f in tails.Keys.Where(f => !current.Contains(f)).ToArray()) {
                tails.Remove(f);
                sourceHeads.Remove(f);
                sourceHidden.Remove(f);
                activeTranscripts.Remove(f);
            }
            foreach (FileInfo f in transcripts) candidates[f.FullName] = f;
        }
        byte ignored;
        // Each path marked as changed is drained and kept active for 10 seconds, so it is read
        // even between full listings. For example, a file marked at t=0 stays a candidate until
        // t=10 unless it is marked again.
        foreach (string changed in changedTranscripts.Keys) {
            if (changedTranscripts.TryRemove(changed, out ignored)) activeTranscripts[changed] = now.AddSeconds(10);
        }
        // Iterates over a snapshot because expired entries are removed inside the loop.
        foreach (KeyValuePair<string, DateTime> active in activeTranscripts.ToArray()) {
            if (active.Value < now) { activeTranscripts.Remove(active.Key); continue; }
            if (!candidates.ContainsKey(active.Key)) candidates[active.Key] = new FileInfo(active.Key);
        }
        return candidates.Values.ToArray();
    }
    /// <summary>
    /// A row that starts with a space, in a file that already has a head message, is treated as a
    /// continuation. It takes on the head's type, sender, stamp and conversation. Body builds up
    /// across rows, while Content holds only this row. For example, "hello" followed by " world"
    /// gives Body "hello\nworld" and Content "world".
    /// </summary>
    void ProcessLine(string file, string text) {
        ChatLine previous;
        bool continuation = text.StartsWith(" ") && sourceHeads.TryGetValue(file, out previous);
        ChatLine line = ChatLine.Parse(text, file);
        if (continuation) {
            previous = sourceHeads[file];
            line.Type = previous.Type;
            line.SourceType = previous.SourceType;
            line.Sender = previous.Sender;
            line.Stamp = previous.Stamp;
            line.Conversation = previous.Conversation;
            line.ConversationKey = previous.ConversationKey;
            line.Body = previous.Body + "\n" + text.TrimStart(' ').TrimEnd('\r');
            line.Content = text.TrimStart(' ').TrimEnd('\r');
            line.RawContent = line.Type == "Notice" ? line.Content : null;
            // The merged line becomes the new head, so a third indented row extends "hello\nworld"
            // further.
            sourceHeads[file] = line;
            bool hidden;
            // If the head was filtered out, its continuations are dropped too, without being
            // filtered again.
            if (sourceHidden.TryGetValue(file, out hidden) && hidden) return;
        } else {
            // A new head clears the hidden flag left by the file's previous message.
            sourceHeads[file] = line;
            sourceHidden[file] = false;
        }
        if (!AcceptMessage(line)) {
            // Marks the file hidden so that the indented rows after this rejected message are
            // skipped as well.
            sourceHidden[file] = true;
            lastBody = null; // A filtered viewer line interrupts the previous message.
        } else if (line.Type == "Notice" && string.IsNullOrWhiteSpace(line.Content)) {
            lastBody = null; // A notice interrupts continuation lines.
        } else Add(file, text, line);
    }
    /// <summary>
    /// Runs at most once every 5 seconds. It rebuilds each notice row's display text from its
    /// stored Body, with the leading prefix removed case-insensitively. Only rows whose rebuilt
    /// text differs from the current Content are repainted.
    /// </summary>
    void RefreshNoticeNames() {
        if ((DateTime.UtcNow - nameRefresh).TotalSeconds < 5) return;
        nameRefresh = DateTime.UtcNow;
        foreach (StackPanel row in messages.Children) {
            ChatLine line = (ChatLine)row.Tag;
            if (line.Type != "Notice") continue;
            string raw = Regex.Replace(line.Body, @"^Second Life:\s*", "", RegexOptions.IgnoreCase);
            string displayRaw = ChatLine.ReadableNotice(raw);
            if (displayRaw != line.Content) {
                line.Content = displayRaw;
                RepaintRow(row);
            }
        }
    }
    /// <summary>
    /// Visibility and notice names are refreshed before any early return, so they keep updating
    /// while the overlay is locked, in demo mode or without a folder.
    /// </summary>
    void Tick() {
        UpdateVisibility();
        RefreshNoticeNames();
        if (licenseRequired && !licenseUnlocked) {
            empty.Text = T("在設定中選擇聊天紀錄資料夾以解鎖。", "Choose your chat log folder in Settings to unlock.");
            return;
        }
        if (demoMode) return; // Deterministic screenshot data must stay visible.
        if (!Directory.Exists(c.Folder)) {
            empty.Text = T("選擇聊天紀錄資料夾開始接收訊息", "Choose a chat log folder to receive messages");
            return;
        }
        if (licenseRequired && !licenseUnlocked) return;
        try {
            FileInfo[] candidates = TranscriptCandidates();
            // Files may arrive out of chronological order. Read every
            // candidate before ordering lines globally, or an older file
            // appended after a newer message would be displayed last.
            List<Tuple<string, string[]>> batches = new List<Tuple<string, string[]>>();
            foreach (FileInfo f in candidates) {
                try {
                    // The file may have been removed, or may no longer count as a transcript,
                    // since it was listed.
                    if (!f.Exists || !IsTranscript(f)) continue;
                    Tail t;
                    // The first time a path is seen, a file last written before this session
                    // started has its position set to its end. Its older history is never shown;
                    // only text appended later is read. For example, a 50 KB file from yesterday
                    // starts at position 50 KB.
                    if (!tails.TryGetValue(f.FullName, out t)) {
                        t = new Tail();
                        tails[f.FullName] = t;
                        if (f.LastWriteTimeUtc < sessionStart) { t.Position = f.Length; continue; }
                    }
                    // An unchanged length means nothing new, so the file is not marked active and
                    // stays in the candidates only until its activity window runs out.
                    if (t.Position == f.Length) continue;
                    activeTranscripts[f.FullName] = DateTime.UtcNow.AddSeconds(10);
                    string chunk = t.Read(f.FullName, false);
                    // Splits on '\n' only, so rows can keep a trailing '\r', which the
                    // continuation branch trims. Blank rows are dropped.
                    string[] rows = chunk.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
                    if (rows.Length > 0) batches.Add(Tuple.Create(f.FullName, rows));
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Files are ordered by the stamp of their first row, compared as ordinal text. Rows
            // inside one file keep their file order.
            foreach (Tuple<string, string[]> batch in batches.OrderBy(x => ChatLine.Parse(x.Item2[0], x.Item1).Stamp, StringComparer.Ordinal)) {
                foreach (string text in batch.Item2) {
                    // Rows whose first non-space character is "{" are skipped before they are
                    // parsed.
                    if (text.TrimStart().StartsWith("{")) continue;
                    ProcessLine(batch.Item1, text);
                }
            }
            // A read that succeeds clears any earlier folder error.
            readError = "";
            if (messages.Children.Count == 0) empty.Text = T("如果對話內容沒出現…", "If chat messages do not appear…");
            UpdateSourceHint();
        } catch (Exception ex) {
            // Only I/O and access errors from listing the folder become a message. Any other
            // exception is rethrown.
            if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
            readError = T("無法讀取此資料夾，請重新選擇。", "Cannot read this folder. Please choose another.");
            if (messages.Children.Count == 0) empty.Text = readError;
        }
    }
    /// <summary>
    /// The new folder is stored first, because Baseline and RefreshLicense both read c.Folder.
    /// RefreshLicense returns at its first await, so the list is cleared while an online check may
    /// still be running.
    /// </summary>
    void ResetFolder(string path) {
        c.Folder = path;
        readError = "";
        Baseline();
        RefreshLicense(true);
        messages.Children.Clear();
        lastBody = null;
        // Keeps every counter key but sets its count to zero, instead of removing it.
        foreach (string key in received.Keys.ToArray()) received[key] = 0;
        receivedAt.Clear();
        empty.Visibility = Visibility.Visible;
        empty.Text = T("如果對話內容沒出現…", "If chat messages do not appear…");
        Expand(true); Changed();
        UpdateSourceHint();
    }
    // The licence statuses are kept in English; each is a translation key, and zh-TW has its own text.
    static readonly Dictionary<string, string> LicenseStatusChinese = new Dictionary<string, string> {
        { "Please choose the chat log folder named \"name_lastname\" or \"name lastname\"", "請選擇名為「name_lastname」或「name lastname」的聊天紀錄資料夾" },
        { "Choose your chat log folder to unlock.", "請選擇聊天紀錄資料夾以解鎖。" },
        { "Checking license…", "正在檢查授權…" },
        { "No license found. Please click the Register button on your license HUD, and choose the folder again", "找不到授權。請點擊授權 HUD 上的 Register 按鈕，然後再次選擇資料夾" },
        { "No license found or server unavailable. Click Register on your license HUD, then choose the folder again.", "找不到授權或伺服器無法連線。請點擊授權 HUD 上的 Register，然後再次選擇資料夾。" }
    };
    /// <summary>
    /// A status found in the table is passed through T with its Chinese and English text. Any other
    /// status, including the empty one used when unlocked, is returned unchanged.
    /// </summary>
    string LocalizedLicenseStatus() {
        string chinese;
        return LicenseStatusChinese.TryGetValue(licenseStatus, out chinese) ? T(chinese, licenseStatus) : licenseStatus;
    }
    /// <summary>
    /// Only an account folder can unlock: through its cached licence, or, when online, through the
    /// licence endpoint, asked off the UI thread. The main window, an open settings window and the
    /// look follow the result.
    /// </summary>
    async void RefreshLicense(bool online) {
        // The folder is captured before the await so the result can be matched against the folder
        // that is current when the check ends.
        string folder = c.Folder;
        // Starts locked, so every branch that does not prove a licence leaves the overlay locked.
        licenseUnlocked = false;
        if (!LicenseAccess.IsAccountFolder(folder)) licenseStatus = "Please choose the chat log folder named \"name_lastname\" or \"name lastname\"";
        else if (LicenseAccess.Cached(LicenseAccess.Account(folder))) { licenseUnlocked = true; licenseStatus = ""; }
        else if (!online) licenseStatus = "Choose your chat log folder to unlock.";
        else {
            licenseStatus = "Checking license…";
            // Publishes "Checking" before the await, so the status shows while the request runs.
            LicenseChanged();
            string status = "";
            // Activation runs on a worker thread. A Rejected exception means no licence was found,
            // and any other failure also covers an unreachable server. A call that does not throw
            // leaves status empty, which unlocks the overlay.
            try { await System.Threading.Tasks.Task.Run(delegate { LicenseAccess.Activate(LicenseAccess.Account(folder)); }); }
            catch (LicenseAccess.Rejected) { status = "No license found. Please click the Register button on your license HUD, and choose the folder again"; }
            catch (Exception) { status = "No license found or server unavailable. Click Register on your license HUD, then choose the folder again."; }
            // A folder chosen again while this check ran is settled by its own check.
            if (folder != c.Folder || closing) return;
            licenseUnlocked = status == ""; licenseStatus = status;
        }
        LicenseChanged();
    }
    /// <summary>
    /// The settings content is rebuilt only while the settings window is open.
    /// </summary>
    void LicenseChanged() {
        LocalizeMain();
        if (settings != null) BuildSettings();
        Apply();
    }
    /// <summary>
    /// Each public field of Config is read from the XML attribute with the same name and converted
    /// with the invariant culture. A caught error stops the loop and leaves the fields after it at
    /// their existing values. The clamps after the try block run in every case.
    /// </summary>
    void Load() {
        try {
            XElement root = XDocument.Load(configPath).Root;
            FieldInfo[] fields = typeof(Config).GetFields();
            for (int i = 0; i < fields.Length; i++) {
                FieldInfo f = fields[i];
                XAttribute e = root.Attribute(f.Name);
                if (e != null) f.SetValue(c, Convert.ChangeType(e.Value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
            // An attribute that is absent takes a value derived from another setting: Multi
            // follows IM, MultiHex follows IMHex, and GroupNotice follows Group.
            if (root.Attribute("IMHex") == null) c.IMHex = "#FFC673";
            if (root.Attribute("Multi") == null) c.Multi = c.IM;
            if (root.Attribute("MultiHex") == null) c.MultiHex = c.IMHex;
            // Blur is switched on at every load, whatever was saved.
            c.Blur = true;
            Color savedBackground;
            // Gray is derived from the saved background's luminance divided by 2.55, and
            // BackgroundHex is then rebuilt from Gray. The stored background therefore always
            // comes out as a neutral gray, with zero hue and zero saturation.
            if (TryHex(c.BackgroundHex, out savedBackground)) c.Gray = Luminance(savedBackground) / 2.55;
            c.BackgroundHex = Hex(Hsb(0, 0, c.Gray));
            if (root.Attribute("GroupNotice") == null) c.GroupNotice = c.Group;
            if (root.Attribute("MessageHex") == null) c.MessageHex = "";
            // When the file has a BB attribute but no Gray, BB sets the gray level and the
            // background.
            if (root.Attribute("Gray") == null && root.Attribute("BB") != null) {
                c.Gray = (double)root.Attribute("BB");
                c.BackgroundHex = Hex(Hsb(0, 0, c.Gray));
            }
            if (root.Attribute("DefaultsVersion") == null) {
                // A few earlier development builds used different defaults and
                // did not store every display setting. Reapply the intended
                // first-run display: English, 14 px text and 14 px spacing.
                c.Language = "en";
                c.FontSize = 14;
                c.Spacing = 14;
            }
        } catch (IOException) {
        } catch (XmlException) {
        } catch (FormatException) {
        } catch (UnauthorizedAccessException) {
        }
        // Keeps each setting within its range. For example, a MessageLimit of 50 becomes 30, and 0
        // becomes 1. Font size stays between 10 and 30, and opacity between 5 and 100.
        c.MessageLimit = Math.Max(1, Math.Min(30, c.MessageLimit));
        c.Gray = Math.Max(0, Math.Min(100, c.Gray));
        c.Alpha = Math.Max(5, Math.Min(100, c.Alpha));
        c.FontSize = Math.Max(10, Math.Min(30, c.FontSize));
        c.Spacing = Math.Max(0, Math.Min(40, c.Spacing));
        c.W = Math.Max(300, c.W); c.H = Math.Max(170, c.H);
        // Any language outside these six codes falls back to English.
        if (!new[] { "en", "zh-TW", "ja", "ko", "pt-BR", "de" }.Contains(c.Language)) c.Language = "en";
        Rect area = SystemParameters.WorkArea;
        // The size is first limited to the work area, and the position is then limited so the
        // whole window fits inside it. For example, with an area from 0 to 1920 and W of 400, an X
        // of 1800 becomes 1520.
        c.W = Math.Min(c.W, area.Width); c.H = Math.Min(c.H, area.Height);
        c.X = Math.Max(area.Left, Math.Min(c.X, area.Right - c.W));
        c.Y = Math.Max(area.Top, Math.Min(c.Y, area.Bottom - c.H));
        if (c.X + c.W < area.Left || c.X > area.Right || c.Y + c.H < area.Top || c.Y > area.Bottom) {
            c.X = area.Left + 40; c.Y = area.Top + 40;
        }
    }
    void Save() {
        if (demoMode && !testing) return; // Screenshot mode only previews settings.
        // Persist the actual window placement, including the pixel the user
        // dragged it to, without applying display DPI conversions to later launches.
        c.X = Left; c.Y = Top;
        // Before the first layout, ActualWidth and ActualHeight are 0, so the requested Width and
        // Height are saved instead.
        c.W = ActualWidth > 0 ? ActualWidth : Width;
        c.H = ActualHeight > 0 ? ActualHeight : Height;
        XElement root = new XElement("Settings");
        FieldInfo[] fields = typeof(Config).GetFields();
        // Every public field of Config is written as an attribute using the invariant culture,
        // which Load reads back with the same conversion.
        for (int i = 0; i < fields.Length; i++) { FieldInfo f = fields[i]; root.SetAttributeValue(f.Name, Convert.ToString(f.GetValue(c), System.Globalization.CultureInfo.InvariantCulture)); }
        // Write errors are ignored, so a failed save leaves the previous file in place and gives
        // no message.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            new XDocument(root).Save(configPath);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
    /// <summary>
    /// Builds a colour text box that commits when Enter is pressed or focus leaves it. Valid hex
    /// text goes to changed, and the box is then reloaded from current(), so it shows the value
    /// that was stored. Invalid text, or Escape, restores the current colour. MaxLength 7 fits a
    /// "#RRGGBB" value.
    /// </summary>
    void HexInput(Panel parent, Func<Color> current, Action<Color> changed) {
        StackPanel box = new StackPanel { Width = 94, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        parent.Children.Add(box);
        TextBox input = new TextBox { Text = Hex(current()), MaxLength = 7, Height = 22, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0) };
        box.Children.Add(input);
        TextBlock hint = Ui.Text("", 11, Ui.Muted);
        hint.Visibility = Visibility.Collapsed;
        box.Children.Add(hint);
        Action commit = delegate {
            Color color;
            if (TryHex(input.Text, out color)) { changed(color); input.Text = Hex(current()); }
            else input.Text = Hex(current());
        };
        input.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Enter) commit();
            if (e.Key == System.Windows.Input.Key.Escape) input.Text = Hex(current());
        };
        input.LostKeyboardFocus += delegate { commit(); };
        input.GotKeyboardFocus += delegate { input.SelectAll(); };
    }
    /// <summary>
    /// The button stays disabled for the whole check and install. If no release is returned, or any
    /// error occurs, the button goes back to "Check for updates", but only if it still shows the
    /// checking text.
    /// </summary>
    async void CheckForUpdates(Button button) {
        try {
            button.IsEnabled = false;
            AutoUpdater.Release release = await System.Threading.Tasks.Task.Run(delegate {
                return AutoUpdater.Check();
            });
            if (release != null) {
                string latest = release.Version;
                // When a newer version exists, the user is asked whether to install it.
                if (!IsNewerVersion(latest, typeof(Overlay).Assembly.GetName().Version))
                    button.Content = T("已是最新版本", "You’re up to date");
                else if (MessageBox.Show(Window.GetWindow(button) ?? this, string.Format(T("有新版本 {0}，要下載並更新嗎？程式會自動重新啟動。", "Version {0} is available. Download and update? The app will restart automatically."), latest),
                    "SL Chat Overlay", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    await InstallUpdate(button, release);
            } else if (button.Content.ToString() == T("檢查更新中", "Checking for updates")) button.Content = T("檢查更新", "Check for updates");
        } catch { if (button.Content.ToString() == T("檢查更新中", "Checking for updates")) button.Content = T("檢查更新", "Check for updates"); }
        finally { button.IsEnabled = true; }
    }
    /// <summary>
    /// Downloads and verifies the release, then hands over to the copied helper and closes, so the
    /// helper can replace this exe and start it again. Long work stays off the UI thread; a failure
    /// keeps the current app and gives the button back.
    /// </summary>
    async System.Threading.Tasks.Task InstallUpdate(Button button, AutoUpdater.Release release) {
        // The language is read here on the UI thread, because Prepare runs later on a worker
        // thread.
        string downloading = T("下載中…", "Downloading…"), language = c.Language;
        try {
            button.Content = downloading;
            // Progress<int> is created on the UI thread, so its reports set the button label on
            // that thread.
            Progress<int> progress = new Progress<int>(percent => button.Content = downloading + " " + percent + "%");
            string dir = await System.Threading.Tasks.Task.Run(() => AutoUpdater.Download(release, progress, System.Threading.CancellationToken.None));
            button.Content = T("更新中…", "Updating…");
            // Preparing, starting the worker and waiting for it all happen before Close. If any
            // step throws, the window stays open and the warning is shown.
            await System.Threading.Tasks.Task.Run(delegate {
                AutoUpdater.Prepare(dir, release, AutoUpdater.CurrentExe, language);
                AutoUpdater.WaitForWorker(dir, AutoUpdater.StartWorker(dir));
            });
            Close();
        } catch (Exception) {
            MessageBox.Show(Window.GetWindow(button) ?? this, T("無法完成更新，已保留目前的程式。請檢查網路連線與資料夾寫入權限後再試一次。", "Update could not be completed. Your current app is kept. Check your connection and folder write permissions, then try again."),
                "SL Chat Overlay", MessageBoxButton.OK, MessageBoxImage.Warning);
            button.Content = T("檢查更新", "Check for updates");
        }
    }
    internal static bool IsNewerVersion(string latest, Version current) {
        Version parsed;
        if (!Version.TryParse(latest.Trim().TrimStart('v', 'V'), out parsed)) throw new InvalidOperationException("Invalid update version");
        parsed = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return parsed > current;
    }
    void AboutCard(StackPanel panel) {
        // Checked before Ui.Card adds its child. The cast below relies on that new last child
        // being a Border, and a 12 px top gap is added only when the card follows a button.
        bool afterButton = panel.Children.Count > 0 && panel.Children[panel.Children.Count - 1] is Button;
        StackPanel about = Ui.Card(panel, T("關於", "About"), "");
        ((Border)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, afterButton ? 12 : 0, 0, 0);
        Version v = typeof(Overlay).Assembly.GetName().Version;
        // Shows only major.minor.build, with a missing build shown as 0.
        string version = "v" + v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        Grid grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        about.Children.Add(grid);
        StackPanel left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        grid.Children.Add(left);
        StackPanel right = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        TextBlock brand = Ui.Text("SL Chat Overlay · " + version, 12, Ui.Ink);
        brand.Margin = new Thickness(0, 0, 0, 8);
        left.Children.Add(brand);
        // The variable is declared first so the click delegate can refer to the button it is
        // passed to.
        Button update = null;
        update = Ui.Button(T("檢查更新", "Check for updates"), delegate { CheckForUpdates(update); });
        update.Padding = new Thickness(10, 7, 10, 7); update.HorizontalAlignment = HorizontalAlignment.Left;
        left.Children.Add(update);
        TextBlock store = Ui.Text("Second Life Store 'norrolio'", 12, Ui.Ink);
        store.Margin = new Thickness(0, 0, 0, 5);
        right.Children.Add(store);
        TextBlock email = Ui.Text("", 12, Ui.Muted);
        Hyperlink contact = new Hyperlink(new Run("contact@store.example")) { NavigateUri = new Uri("mailto:contact@store.example"), TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand };
        // The link's colour is bound to the TextBlock's Foreground, so it changes when the text
        // colour changes.
        contact.SetBinding(Inline.ForegroundProperty, new Binding("Foreground") { Source = email });
        // A Hyperlink outside a navigation host does not open its address by itself. The handler
        // marks the event handled and starts the mailto address through the shell, ignoring
        // failures to launch it.
        contact.RequestNavigate += delegate(object sender, RequestNavigateEventArgs e) {
            e.Handled = true;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch (Win32Exception) { } catch (InvalidOperationException) { }
        };
        email.Inlines.Add(contact);
        right.Children.Add(email);
    }
    /// <summary>
    /// While a licence is required and locked, adds the licence card, with its status in a colour
    /// of its own, the folder tips and the folder button, and returns true. Otherwise adds nothing.
    /// </summary>
    bool BuildLicenseSettings(StackPanel panel) {
        if (!licenseRequired || licenseUnlocked) return false;
        StackPanel card = Ui.Card(panel, T("授權", "License"), "");
        TextBlock status = Ui.Text(LocalizedLicenseStatus(), 12, new SolidColorBrush(Color.FromRgb(199, 167, 128)));
        status.FontWeight = FontWeights.Bold;
        status.Margin = new Thickness(0, 6, 0, 8);
        card.Children.Add(status);
        // With true, the folder tips include the note about choosing the folder again after a name
        // change.
        FolderTips(card, true);
        Button browse = Ui.Button(T("選擇聊天紀錄資料夾", "Choose chat log folder"), ChooseLogFolder);
        browse.Margin = new Thickness(0, 12, 0, 0);
        card.Children.Add(browse);
        return true;
    }
    /// <summary>
    /// The licenseRequired parameter hides the field of the same name; only the argument decides
    /// whether the rename tip is added.
    /// </summary>
    void FolderTips(Panel panel, bool licenseRequired) {
        TextBlock tip = Ui.Text("• " + T("請在 SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location 找到聊天紀錄資料夾。", "Find your log folder in SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location."), 11, Ui.Muted);
        tip.Margin = new Thickness(0, 4, 0, 5);
        PreviewHint(panel, tip, "ViewerSettingsFolder.png");
        if (!licenseRequired) return;
        TextBlock rename = Ui.Text("• " + T("改名後，請點擊授權 HUD 上的 Register 更新註冊，再重新選擇新的資料夾。", "After a name change, click Register on your license HUD to update your registration, then choose your new folder again."), 11, Ui.Muted);
        rename.Margin = new Thickness(0, 0, 0, 5);
        panel.Children.Add(rename);
    }
    void PreviewHint(Panel panel, TextBlock hint, bool nearby) {
        PreviewHint(panel, hint, nearby ? "ViewerSettingsNearby.png" : "ViewerSettings.png");
    }
    /// <summary>
    /// The hint's margin moves to the row grid and the hint's own margin is set to zero, so the
    /// spacing stays the same. The eye button opens the image in a popup below the panel's parent.
    /// </summary>
    void PreviewHint(Panel panel, TextBlock hint, string resource) {
        Grid row = new Grid { Margin = hint.Margin };
        hint.Margin = new Thickness(0);
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(hint);
        Button button = Ui.Button("", delegate { });
        System.Windows.Shapes.Path eye = new System.Windows.Shapes.Path { Data = Geometry.Parse("M0,8 C4,-2 16,-2 20,8 C16,18 4,18 0,8 Z M15,8 A5,5 0 1 0 5,8 A5,5 0 1 0 15,8 Z M13,8 A3,3 0 1 0 7,8 A3,3 0 1 0 13,8 Z"), Width = 18, Height = 14, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        eye.SetBinding(System.Windows.Shapes.Shape.FillProperty, new Binding("Foreground") { Source = button });
        button.Content = eye;
        button.Width = 32; button.Height = 28; button.Padding = new Thickness(4, 5, 4, 5);
        button.Margin = new Thickness(8, 0, 0, 0); button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(button, T("設定圖片預覽", "Settings image preview"));
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        panel.Children.Add(row);
        BitmapImage loaded;
        // Images are cached per resource name. OnLoad reads the whole stream during EndInit, so
        // the stream can be disposed when the using block ends. Freeze makes the bitmap read-only,
        // so it can be shared by every preview.
        if (!sourcePreviews.TryGetValue(resource, out loaded)) {
            using (Stream image = typeof(Overlay).Assembly.GetManifestResourceStream(resource)) {
                loaded = new BitmapImage();
                loaded.BeginInit();
                loaded.CacheOption = BitmapCacheOption.OnLoad;
                loaded.StreamSource = image;
                loaded.EndInit();
                loaded.Freeze();
                sourcePreviews[resource] = loaded;
            }
        }
        Image displayed = new Image { Source = loaded, Stretch = Stretch.Uniform };
        // The image width follows the width of the panel's parent, which is also the popup's
        // placement target.
        displayed.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = panel.Parent, Mode = BindingMode.OneWay });
        RenderOptions.SetBitmapScalingMode(displayed, BitmapScalingMode.HighQuality);
        Popup popup = new Popup {
            Child = displayed, PlacementTarget = (UIElement)panel.Parent, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true
        };
        button.Tag = popup;
        // Each click toggles the popup. Nothing happens when the panel had no parent to place the
        // popup against.
        button.Click += delegate {
            if (popup.PlacementTarget == null) return;
            if (popup.IsOpen) { popup.IsOpen = false; return; }
            popup.IsOpen = true;
        };
        // Popups in the empty-state help belong to the main window, and the others belong to the
        // settings window while it exists. The owner closing, or becoming hidden, closes the
        // popup. Clicking the image, or outside the popup, also closes it.
        Window owner = Equals(panel, emptyHelp) ? this : settings ?? this;
        displayed.MouseLeftButtonDown += delegate { popup.IsOpen = false; };
        EventHandler close = delegate { popup.IsOpen = false; };
        owner.Closed += close;
        owner.IsVisibleChanged += delegate { if (!owner.IsVisible) popup.IsOpen = false; };
    }
    /// <summary>
    /// Bolds the first exact match of phrase by splitting the text into three runs. For example,
    /// "Pick A then B" with "A" becomes "Pick ", bold "A" and " then B". When there is no match,
    /// the text is left unchanged. The original text is saved before Inlines.Clear empties it.
    /// </summary>
    void RequiredHint(TextBlock text, string phrase) {
        int index = text.Text.IndexOf(phrase, StringComparison.Ordinal);
        if (index < 0) return;
        string original = text.Text;
        text.Inlines.Clear();
        text.Inlines.Add(new Run(original.Substring(0, index)));
        text.Inlines.Add(new Run(phrase) { FontWeight = FontWeights.Bold });
        text.Inlines.Add(new Run(original.Substring(index + phrase.Length)));
    }
    /// <summary>
    /// The picker starts in the remembered folder if it still exists. Otherwise it starts in a
    /// viewer-specific folder under roaming application data, and failing that in roaming
    /// application data itself.
    /// </summary>
    string InitialLogFolder() {
        string remembered = c.Folder;
        if (Directory.Exists(remembered)) return remembered;
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string firestorm = Path.Combine(roaming, "Firestorm_x64");
        if (Directory.Exists(firestorm)) return firestorm;
        return roaming;
    }
    void ChooseLogFolder() {
        try {
            // The picker's owner is the settings window. A null result means the user cancelled,
            // so nothing changes.
            string selected = Native.PickFolder(new WindowInteropHelper(settings).Handle, InitialLogFolder(), T("選擇 SL viewer 聊天紀錄資料夾", "Choose SL viewer chat log folder"), T("選擇此資料夾", "Select folder"));
            if (selected != null) ResetFolder(selected);
        } catch (COMException) { MessageBox.Show(settings, T("無法開啟資料夾選擇器，請稍後再試。", "The folder picker could not open. Please try again."), T("選擇資料夾", "Choose folder"), MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    void OpenSettings() {
        // Only one settings window exists at a time; asking again brings the existing one to the
        // front.
        if (settings != null) { settings.Activate(); return; }
        Expand(true);
        settings = new Window {
            Width = 520, Height = 820, MinWidth = 450, MinHeight = 480,
            Topmost = true, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = false, Background = Brushes.Transparent, Foreground = Ui.Ink,
            FontSize = 13, FontFamily = new FontFamily("Segoe UI"), Icon = IconAssets.Image(false)
        }; ConfigureChrome(settings);
        // The window handle exists only from SourceInitialized onwards. That is when minimizing is
        // blocked, the composition background is made transparent and the corners are rounded.
        // Rounding is repeated whenever the window is resized.
        settings.SourceInitialized += delegate { PreventMinimize(settings); ((HwndSource)PresentationSource.FromVisual(settings)).CompositionTarget.BackgroundColor = Colors.Transparent; ApplySettingsTheme(); RoundWindow(settings, 8);
        };
        settings.ContentRendered += delegate { ApplySettingsTheme(); };
        settings.SizeChanged += delegate { RoundWindow(settings, 8); };
        // Clearing these references lets the next OpenSettings build a new window. Closing also
        // saves the configuration.
        settings.Closed += delegate {
            settings = null; settingsScroll = null; sourceHint = null; graySwatches = null; last = DateTime.UtcNow; Save();
        };
        Rect area = SystemParameters.WorkArea;
        // Each size is limited to the work area minus 32 px, with a floor of 220. For example, a
        // 1366×728 area gives a width of 520 and a height of 696, while MinHeight stays 480.
        settings.MinWidth = Math.Min(450, Math.Max(220, area.Width - 32));
        settings.MinHeight = Math.Min(480, Math.Max(220, area.Height - 32));
        settings.Width = Math.Min(520, Math.Max(220, area.Width - 32));
        settings.Height = Math.Min(820, Math.Max(220, area.Height - 32));
        BuildSettings();
        // Places the window 16 px to the right of the overlay, kept inside the work area. The
        // content is built first, while settings already refers to this window.
        settings.Left = Math.Max(area.Left, Math.Min(area.Right - settings.Width, Left + Width + 16));
        settings.Top = Math.Max(area.Top, Math.Min(area.Bottom - settings.Height, Top));
        settings.Show();
    }
}
