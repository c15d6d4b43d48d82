/*
 * Self-checks for the overlay window, run against real files under the application folder and
 * against live window state. Each check calls Require, which throws at the first failed condition,
 * so a run either finishes or stops with the failing description as the exception message. Several
 * tests replace the shared config, config path and testing flag and put them back at the end. The
 * file-based tests write PASS summaries to result files only once every check before them has
 * passed. ExportPreview ends the run by rendering the window to a PNG and closing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

public partial class Overlay : Window
{
    /// <summary>
    /// Checks link painting, group-notice labelling from a transcript filename or an embedded IM
    /// tag, and the fallback when no group name is known.
    /// </summary>
    void GroupNoticeLabelTest()
    {
        // The group URL must come through as a link to itself, with no name lookup or text
        // replacement.
        string url = "secondlife:///app/group/7c1d4a2e-5b3f-4e6a-8d9c-2f1e0b7a6c35/about";
        TextBlock block = new TextBlock();
        PaintLinks(block, "Join: " + url);
        // Single() fails unless PaintLinks made exactly one Hyperlink out of the text.
        Hyperlink link = System.Linq.Enumerable.OfType<Hyperlink>(block.Inlines).Single();
        Require(link.NavigateUri.OriginalString == url && 
            System.Linq.Enumerable.OfType<Run>(link.Inlines).Single().Text == url,
            "group URL clickable without lookup or replacement");

        // The filename "_NOVA_CLOTH_(group)-2026-10.txt" must parse to the conversation "NOVA
        // CLOTH", with underscores as spaces, outer ones trimmed, and the group marker and date
        // removed.
        ChatLine notice = ChatLine.Parse("[12:20] Dana Velor (danavelor): Group Notice Sent by: DanaVelor",
            "_NOVA_CLOTH_(group)-2026-10.txt");
        Require(notice.Type == "Group Notice" && notice.Conversation == "NOVA CLOTH",
            "notice group from transcript");
        // The same TextBlock is painted several times, so the StartsWith checks below only pass if
        // PaintBody replaces what was there rather than appending to it.
        TextBlock text = new TextBlock();
        PaintBody(text, notice, true);
        Require(new TextRange(text.ContentStart, text.ContentEnd).Text.StartsWith("NOVA CLOTH: Group Notice Sent by: DanaVelor"),
            "notice label uses group and keeps content");
        // The label shows the group name, but Sender must still hold the real speaker, because
        // other code decides popups from the sender.
        Require(notice.Sender == "Dana Velor (danavelor)", "display label preserves actual sender for popup logic");
        ChatLine groupChat = ChatLine.Parse("[12:21] Dana Velor (danavelor): hello", "_NOVA_CLOTH_(group)-2026-10.txt");
        PaintBody(text, groupChat, true);
        Require(new TextRange(text.ContentStart, text.ContentEnd).Text.StartsWith("Dana Velor (danavelor): hello"),
            "group chat still shows speaker");

        // Here the group comes from the bracketed tag inside an "IM:" line, not from the filename.
        ChatLine embedded = ChatLine.Parse("[12:22] IM: [NOVA CLOTH] Dana: Group Notice Sent by: Dana", "chat.txt");
        PaintBody(text, embedded, true);
        Require(new TextRange(text.ContentStart, text.ContentEnd).Text.StartsWith("NOVA CLOTH:"),
            "embedded group notice uses group");

        // With the conversation cleared, the label must not fall back to a bare ": " prefix.
        notice.Conversation = "";
        PaintBody(text, notice, true);
        Require(!new TextRange(text.ContentStart, text.ContentEnd).Text.StartsWith(":"),
            "missing group produces no empty prefix");
    }

    /// <summary>
    /// Exercises retention migration, transcript discovery throttling, watcher-driven reads,
    /// truncation and deletion cleanup, folder switching and the avatar-name cache. It stops the
    /// main timer and sets testing so that Tick only runs when the test calls it.
    /// </summary>
    void PerformanceTest()
    {
        testing = true; demoMode = false; timer.Stop();
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "performance-fixtures");
        Directory.CreateDirectory(root); configPath = Path.Combine(root, "settings.xml");
        // A fresh Config has a limit of 15. Saving 50 and reloading must give 30, so Load clamps
        // large values. A saved 7 must come back unchanged.
        Require(new Config().MessageLimit == 15, "default retention 15");
        c.MessageLimit = 50; Save(); Load(); Require(c.MessageLimit == 30, "old retention clamped to 30");
        c.MessageLimit = 7; Save(); Load(); Require(c.MessageLimit == 7, "existing lower retention preserved");

        c.Folder = root; string file = Path.Combine(root, "chat.txt");
        File.WriteAllText(file, "old history\n");
        // Baseline marks existing history as already read. The first candidate scan then finds
        // chat.txt, and an immediate second scan must return nothing, because idle ticks are
        // throttled and do not list the folder again.
        Baseline();
        Require(TranscriptCandidates().Any(f => f.FullName == file), "initial discovery");
        Require(TranscriptCandidates().Length == 0, "idle ticks do not enumerate history");

        File.AppendAllText(file, "[12:00] Alice: live\n");
        // Waits up to 100 × 10 ms, about one second, for the file watcher to queue the appended
        // transcript. After that the file must stay a candidate on later calls as an active
        // transcript.
        for (int i = 0; i < 100 && changedTranscripts.IsEmpty; i++) System.Threading.Thread.Sleep(10);
        Require(TranscriptCandidates().Any(f => f.FullName == file), "watcher wakes modified transcript");
        Require(TranscriptCandidates().Any(f => f.FullName == file), "active transcript stays on fast polling");
        string newFile = Path.Combine(root, "Friend.txt");
        File.WriteAllText(newFile, "[12:01] Bob: new\n");
        // Resetting nextTranscriptScan to MinValue forces the periodic full scan, which must pick
        // up a file that the watcher path did not report.
        nextTranscriptScan = DateTime.MinValue;
        Require(TranscriptCandidates().Any(f => f.FullName == newFile), "fallback discovers new files");
        Tick(); Require(lastParsed != null && lastParsed.Content.Contains("new"), "new transcript is read");

        // Rewriting chat.txt with shorter content makes the file smaller than the stored read
        // position. The next Tick must start over and read the new line.
        File.WriteAllText(file, "[12:02] Alice: truncated\n");
        Tick(); Require(sourceHeads[file].Content.Contains("truncated"), "truncated active transcript recovers");
        // After deletion, a forced scan must drop both the tail position and the last parsed head
        // for that path.
        File.Delete(file); nextTranscriptScan = DateTime.MinValue; TranscriptCandidates();
        Require(!tails.ContainsKey(file) && !sourceHeads.ContainsKey(file), "deleted transcript state removed");

        // Switching c.Folder and calling Baseline must leave no active transcripts or tails from
        // the old folder.
        string next = Path.Combine(root, "other"); Directory.CreateDirectory(next); c.Folder = next; Baseline();
        Require(activeTranscripts.Count == 0 && tails.Count == 0, "folder change clears active state");

        string account = Guid.NewGuid().ToString(); string cache = Path.Combine(root, "cache.xml");
        // ReadCache is private and static, so it is reached through reflection and invoked with a
        // null target.
        MethodInfo readCache = typeof(AvatarNames).GetMethod("ReadCache", BindingFlags.NonPublic | BindingFlags.Static);
        string xml = "<llsd><map><key>" + account + "</key><map><key>username</key><string>Alice</string></map></map></llsd>";
        File.WriteAllText(cache, xml); readCache.Invoke(null, new object[] { cache });
        Require(AvatarNames.Resolve(account) == "Alice", "cache names parsed");
        DateTime time = File.GetLastWriteTimeUtc(cache);
        // "Bobby" is as long as "Alice" and the old write time is restored, so the file looks
        // unchanged by size and timestamp. The old name must remain, which proves the reparse is
        // skipped on unchanged metadata.
        File.WriteAllText(cache, xml.Replace("Alice", "Bobby")); File.SetLastWriteTimeUtc(cache, time);
        readCache.Invoke(null, new object[] { cache });
        Require(AvatarNames.Resolve(account) == "Alice", "unchanged metadata skips reparse");
        // Moving the write time forward two seconds makes the file count as changed, so the new
        // name is loaded.
        File.SetLastWriteTimeUtc(cache, time.AddSeconds(2)); readCache.Invoke(null, new object[] { cache });
        Require(AvatarNames.Resolve(account) == "Bobby", "changed cache refreshed");
        // A truncated, unparseable file must not wipe the names already loaded.
        File.WriteAllText(cache, "<invalid"); readCache.Invoke(null, new object[] { cache });
        Require(AvatarNames.Resolve(account) == "Bobby", "partial XML keeps last good names");
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "performance-result.txt"),
            "PASS: retention defaults/migration, idle scan throttling, watcher/active reads, discovery fallback, truncation/deletion/folder reset, XML version check/update/partial write");
    }

    /// <summary>
    /// Throws a plain Exception whose message is the check description, so the first failing check
    /// ends the calling test.
    /// </summary>
    static void Require(bool value, string name) { if (!value) throw new Exception(name); }

    /// <summary>
    /// Checks both Second Life item-sharing notice formats: shown by default, removed from the
    /// screen and from future input when FilterSharing turns on, and the setting persisted. The
    /// filter flag, config path and testing flag are saved first and restored at the end.
    /// </summary>
    void SharingNoticeTest()
    {
        bool originalFilter = c.FilterSharing; string originalConfig = configPath; bool originalTest = testing;
        string offered = "[09:48] [Second Life: Items successfully shared.]";
        string declined = "[09:48] Second Life: Inventory item 'norrolio / Chat Overlay [Register & Download]' offered";
        c.FilterSharing = false;
        Require(AcceptMessage(ChatLine.Parse(offered, "chat.txt")) && AcceptMessage(ChatLine.Parse(declined, "alice.txt")),
            "sharing notices visible by default");
        // Clears the message panel and per-source state, so the count below reflects only these
        // two lines.
        messages.Children.Clear(); lastBody = null; sourceHeads.Clear(); sourceHidden.Clear();
        ProcessLine("chat.txt", offered); ProcessLine("alice.txt", declined);
        Require(messages.Children.Count == 2, "both sharing notice formats arrive");
        // PruneHidden must remove notices already on screen that the filter now hides, not just
        // block new ones.
        c.FilterSharing = true; PruneHidden();
        Require(messages.Children.Count == 0 && !AcceptMessage(ChatLine.Parse(offered, "chat.txt")) &&
            !AcceptMessage(ChatLine.Parse(declined, "alice.txt")), "sharing filter prunes and hides both formats");
        // An indented continuation line that follows a hidden notice from the same source must
        // stay hidden too.
        ProcessLine("alice.txt", declined); ProcessLine("alice.txt", "  additional detail");
        Require(messages.Children.Count == 0, "hidden offer continuation cannot leak");
        // The same wording from an ordinary sender is kept, so the filter applies only to system
        // lines.
        Require(AcceptMessage(ChatLine.Parse("[09:48] Alice: Items successfully shared.", "chat.txt")) &&
            AcceptMessage(ChatLine.Parse("[09:48] Alice: Inventory item 'Gift' offered", "alice.txt")),
            "ordinary conversation is preserved");
        Require(!AcceptMessage(ChatLine.Parse("[09:48] Second Life: Inventory item 'Gift' offered.", "alice.txt")),
            "offer with final punctuation is hidden");
        // Saves to a separate fixture file so the real settings are not touched. Setting the flag
        // to false after Save and expecting true after Load proves the value came from disk.
        configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "sharing-settings.xml");
        testing = true; Save(); c.FilterSharing = false; Load(); Require(c.FilterSharing, "sharing preference persists");
        configPath = originalConfig; testing = originalTest; c.FilterSharing = originalFilter;
        messages.Children.Clear(); lastBody = null; sourceHeads.Clear(); sourceHidden.Clear();
    }

    /// <summary>
    /// Checks that the Multi and IM source toggles are independent, that legacy blocklist
    /// attributes are ignored on load and dropped on save, and that the settings layout holds in
    /// each UI language. It runs on a fresh Config and restores the previous config, path and
    /// testing flag at the end.
    /// </summary>
    void MultiSourcesTest()
    {
        Config previous = c; string previousConfig = configPath; bool previousTest = testing;
        c = new Config(); testing = true;
        configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "removed-blocklists.xml");
        c.IM = false; Require(AcceptMessage(ChatLine.Parse("[12:00] Alice: multi", "Multi-person chat.txt")), "Multi independent of IM");
        c.IM = true; c.Multi = false; Require(!AcceptMessage(ChatLine.Parse("[12:00] Alice: multi", "Multi-person chat.txt")) &&
            AcceptMessage(ChatLine.Parse("[12:00] Alice: IM", "alice.txt")), "IM independent of Multi");
        // Injects blocklist attributes into the saved XML by hand to imitate an old settings file.
        // The messages they name must still be accepted after Load.
        c.Multi = true; Save();
        System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Load(configPath);
        document.Root.SetAttributeValue("IMBlocklist", "[\"alice\"]");
        document.Root.SetAttributeValue("GroupChatBlocklist", "[\"design\"]");
        document.Root.SetAttributeValue("GroupNoticeBlocklist", "[\"design\"]");
        document.Save(configPath); Load();
        Require(AcceptMessage(ChatLine.Parse("[12:00] Alice: IM", "alice.txt")) && AcceptMessage(ChatLine.Parse("[12:00] Alice: group", "Design (group).txt")) &&
            AcceptMessage(ChatLine.Parse("[12:00] Alice: Group Notice Sent by: Alice", "Design (group).txt")), "legacy blocklists no longer hide messages");
        // Saving again must write no attribute whose name contains "Blocklist".
        Save();
        Require(!System.Xml.Linq.XDocument.Load(configPath).Root.Attributes().Any(a => a.Name.LocalName.Contains("Blocklist")), "blocklist settings no longer saved");
        string[] languages = { "en", "zh-TW", "ja", "ko", "pt-BR", "de" };
        foreach (string language in languages)
        {
            // Opens the settings window per language and forces layout, so that ActualHeight and
            // control positions are measured before they are compared.
            c.Language = language; OpenSettings(); settings.UpdateLayout();
            var root = (System.Windows.Controls.StackPanel)settingsScroll.Content;
            // The third child of the settings root is a Border that wraps the sources panel. The
            // casts throw if that layout changes.
            var login = (System.Windows.Controls.StackPanel)((System.Windows.Controls.Border)root.Children[2]).Child;
            System.Windows.Controls.CheckBox[] checks = System.Linq.Enumerable.OfType<System.Windows.Controls.CheckBox>(login.Children).ToArray();
            // The thirteen checkboxes are expected as the five source toggles in a fixed order,
            // then eight Hide choices. Every source box must match the first Hide box (index 5) in
            // margin and rendered height.
            Require(checks.Length == 13, "five sources and eight Hide choices");
            string[] sources = { "Nearby Chat", "Multi", "IM", "Group Chat", "Group Notice" };
            for (int i = 0; i < 5; i++) { Require((string)checks[i].Content == SourceLabel(sources[i]), "source order retained"); Require(checks[i].Margin == checks[5].Margin && checks[i].ActualHeight == checks[5].ActualHeight, "source spacing matches Hide choices"); }
            // The panel may hold no Button directly. Exactly two Grids are allowed, as the
            // instruction rows with image previews.
            Require(!System.Linq.Enumerable.OfType<System.Windows.Controls.Button>(login.Children).Any() &&
                System.Linq.Enumerable.OfType<System.Windows.Controls.Grid>(login.Children).Count() == 2,
                "only image preview buttons remain in instruction rows");
            var title = (System.Windows.Controls.DockPanel)((System.Windows.Controls.Grid)((System.Windows.Controls.Border)settings.Content).Child).Children[0];
            Require(title.Cursor == System.Windows.Input.Cursors.SizeAll, "settings title indicates dragging");
            if (language == "en")
            {
                string preview = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview"); Directory.CreateDirectory(preview);
                // Scrolls so the sources panel is at the top, using its offset within the scroll
                // content, before rendering the English preview.
                settingsScroll.ScrollToVerticalOffset(((System.Windows.Controls.Border)login.Parent).TranslatePoint(new System.Windows.Point(0,0), root).Y);
                settings.UpdateLayout(); Render(settings, Path.Combine(preview, "sources-no-blocklist.png"));
            }
            settings.Close();
        }
        // LocalizeMain and Apply bring the main window back in line with the restored config and
        // language.
        c = previous; configPath = previousConfig; testing = previousTest; LocalizeMain(); Apply();
    }

    /// <summary>
    /// Checks AppStorage.Migrate in a unique temporary folder. Only settings.xml and the licenses
    /// folder are copied, unchanged. Existing files in the target win, the old folder is left as a
    /// backup, and a license deleted from the target is not brought back by a later run.
    /// </summary>
    static void StorageMigrationTest()
    {
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "migration-" + Guid.NewGuid().ToString("N"));
        string old = Path.Combine(root, "old"), next = Path.Combine(root, "new");
        Directory.CreateDirectory(Path.Combine(old, "licenses"));
        File.WriteAllText(Path.Combine(old, "settings.xml"), "old settings");
        File.WriteAllBytes(Path.Combine(old, "licenses", "example.dat"), new byte[] { 1, 2, 3 });
        File.WriteAllText(Path.Combine(old, "unrelated.txt"), "do not copy");
        AppStorage.Migrate(old, next);
        Require(File.ReadAllText(Path.Combine(next, "settings.xml")) == "old settings" &&
            File.ReadAllBytes(Path.Combine(next, "licenses", "example.dat")).SequenceEqual(new byte[] { 1, 2, 3 }),
            "legacy settings and cache migrated unchanged");
        File.WriteAllText(Path.Combine(next, "settings.xml"), "new settings");
        string licensePath = Path.Combine(next, "licenses", "example.dat");
        File.WriteAllBytes(licensePath, new byte[] { 4 });
        AppStorage.Migrate(old, next);
        Require(File.ReadAllText(Path.Combine(next, "settings.xml")) == "new settings" &&
            File.ReadAllBytes(Path.Combine(next, "licenses", "example.dat")).SequenceEqual(new byte[] { 4 }),
            "migration preserves current settings and cache");
        Require(!File.Exists(Path.Combine(next, "unrelated.txt")) && File.Exists(Path.Combine(old, "settings.xml")),
            "migration only copies app preferences/licenses and preserves old backup");
        File.Delete(Path.Combine(next, "licenses", "example.dat"));
        AppStorage.Migrate(old, next);
        Require(!File.Exists(Path.Combine(next, "licenses", "example.dat")), "migration cannot restore a revoked or deleted cache");
        // A missing source folder must not throw, since any exception here would end SelfTest.
        AppStorage.Migrate(Path.Combine(root, "missing"), next);
    }

    /// <summary>
    /// Static checks that need no window: storage migration, translation coverage, tail reading,
    /// filename classification, line parsing, license signing and caching, and account-folder
    /// naming. It writes result.txt only if every check passes.
    /// </summary>
    static void SelfTest()
    {
        StorageMigrationTest();
        // Every "ja|" translation key must also exist for pt-BR and de. The text after the
        // three-character prefix is the shared key.
        foreach (string key in Translations.Keys.Where(k => k.StartsWith("ja|")))
        { string text = key.Substring(3); Require(Translations.ContainsKey("pt-BR|" + text) && Translations.ContainsKey("de|" + text), "European translation coverage: " + text); }
        string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures"); Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, "chat.txt");
        File.WriteAllText(file, "old\n", new UTF8Encoding(false));
        // Reading with the history flag set must return nothing for content already in the file,
        // so old lines are not replayed.
        Tail tail = new Tail(); Require(tail.Read(file, true) == "", "history replay");
        // "[12:30] " takes 8 bytes and each of the two CJK name characters takes 3, so writing 13
        // bytes stops after two of the second character's three bytes. The read must hold back the
        // incomplete line and must not garble the split character once the rest arrives.
        byte[] bytes = Encoding.UTF8.GetBytes("[12:30] 小貓: 你好\n");
        using (FileStream stream = new FileStream(file, FileMode.Append)) stream.Write(bytes, 0, 13);
        Require(tail.Read(file, false) == "", "partial line");
        using (FileStream stream = new FileStream(file, FileMode.Append)) stream.Write(bytes, 13, bytes.Length - 13);
        Require(tail.Read(file, false).Contains("你好"), "UTF8 split");
        // The new content is shorter than the bytes already read, so Read must detect the
        // truncation and return the whole file again.
        File.WriteAllText(file, "new\n");
        Require(tail.Read(file, false) == "new\n", "truncate");
        Require(Classify("chat-2026-10-05.txt") == "Nearby Chat" && Classify("Design (group)-2026-10.txt") == "Group" &&
            Classify("friend.txt") == "IM", "sources");
        Require(Classify("norrolioStore-2025-06.txt") == "IM",
            "user monthly IM filename");
        // Only the first colon after the sender splits the name from the content. The 24-hour time
        // 14:10 is shown with a PM suffix.
        ChatLine line = ChatLine.Parse("[2026/10/05 14:10] Alice: hello: world", "chat.txt");
        Require(line.Stamp == "2026.10.05 14:10 PM" && line.Sender == "Alice" && line.Content == "hello: world", "timestamp/name/content");
        // A 12-hour time with no date takes its date from the chat-YYYY-MM-DD filename, giving the
        // same stamp as the full form above.
        Require(ChatLine.Parse("[2:10 PM] Alice: hi", "chat-2026-10-05.txt").Stamp == "2026.10.05 14:10 PM", "filename date");
        line = ChatLine.Parse("[14:10] IM: Alice: hello", "chat.txt");
        Require(line.Type == "IM" && line.Sender == "Alice", "embedded IM");
        line = ChatLine.Parse("[14:10] IM: [Design] Alice: hello", "chat.txt");
        Require(line.Type == "Group Chat" && line.Sender == "Alice", "embedded group");
        line = ChatLine.Parse("[14:10] system notice", "chat.txt");
        Require(line.Sender == "" && line.Content == "system notice", "system messages");
        // "IM%3A" is the percent-encoded form of "IM:" and must parse the same way.
        line = ChatLine.Parse("[14:10] IM%3A Alice: hello", "chat.txt");
        Require(line.Type == "IM" && line.Sender == "Alice", "encoded embedded IM");
        line = ChatLine.Parse("[14:10] IM%3A [Design] Alice: hello", "chat.txt");
        Require(line.Type == "Group Chat" && line.Sender == "Alice", "encoded embedded group");
        // Teleport notices must show the region and coordinates as "Honeybloom (223, 43, 21)" with
        // no raw map URL.
        line = ChatLine.Parse("[05:23] [Second Life: Teleport completed from https://maps.secondlife.com/secondlife/Honeybloom/223/43/21]", "chat.txt");
        Require(line.Type == "Notice" && line.Content.Contains("Honeybloom (223, 43, 21)") && !line.Content.Contains("https://"),
            "readable teleport Notice");
        line = ChatLine.Parse("[05:35] Second Life: You paid secondlife:///app/agent/3f2a9c4e-1b7d-4e8a-9c5f-6d2e8b1a7c40/inspect L$1 for Object.", "chat.txt");
        Require(line.Type == "Notice" && !line.Content.Contains("secondlife://") && line.Content.Contains("L$1 for Object"),
            "readable payment Notice");
        Require(ChatLine.Parse("You are now at Mainstore", "chat.txt").Type == "Notice", "senderless Notice");
        Require(!IsTranscript(new FileInfo("teleport_history.txt")) && !IsTranscript(new FileInfo("search_history.txt")),
            "exclude non-chat history");
        // Builds a throwaway 2048-bit RSA key that is never saved. The token is the Base64
        // payload, a dot, then a Base64 SHA-256 signature, and Verify must also check the account
        // and project inside the payload.
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
        {
            rsa.PersistKeyInCsp = false; string account = "norrolio.meow";
            string payload = "HUDLICENSE2\nchat-overlay\n" + account + "\n" + Guid.NewGuid() + "\nenabled";
            byte[] data = Encoding.UTF8.GetBytes(payload);
            string token = Convert.ToBase64String(data) + "." + Convert.ToBase64String(rsa.SignData(data, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256")));
            Require(LicenseAccess.Verify(token, account, rsa.ToXmlString(false), "chat-overlay"), "signed license accepted");
            Require(!LicenseAccess.Verify(token, "other.resident", rsa.ToXmlString(false), "chat-overlay"), "wrong folder rejected");
            // Appending a character corrupts the signature part, so verification must fail.
            Require(!LicenseAccess.Verify(token + "X", account, rsa.ToXmlString(false), "chat-overlay"), "tampered signature rejected");
            string cachePath = Path.Combine(directory, "test-license.dat");
            string publicKey = rsa.ToXmlString(false);
            LicenseAccess.StoreResponse(token, account, publicKey, "chat-overlay", cachePath);
            Require(File.Exists(cachePath), "online license cached");
            byte[] cached = File.ReadAllBytes(cachePath);
            // A server "ERROR" reply must throw InvalidOperationException and leave the cached
            // bytes untouched, so offline use keeps working.
            try { LicenseAccess.StoreResponse("ERROR", account, publicKey, "chat-overlay", cachePath); throw new Exception("server error accepted"); }
            catch (InvalidOperationException) {}
            Require(File.ReadAllBytes(cachePath).SequenceEqual(cached), "server error preserves offline cache");
            bool rejected = false;
            // "NOT_FOUND" must throw Rejected and delete the existing cache.
            try { LicenseAccess.StoreResponse("NOT_FOUND", account, publicKey, "chat-overlay", cachePath); }
            catch (LicenseAccess.Rejected) { rejected = true; }
            Require(rejected && !File.Exists(cachePath), "deleted registration invalidates prior cache");
            LicenseAccess.StoreResponse(token, account, publicKey, "chat-overlay", cachePath);
            // "INVALID" must also remove the cache. A Rejected exception is allowed but not
            // required.
            try { LicenseAccess.StoreResponse("INVALID", account, publicKey, "chat-overlay", cachePath); }
            catch (LicenseAccess.Rejected) {}
            Require(!File.Exists(cachePath), "disabled project invalidates cache");
            LicenseAccess.StoreResponse(token, account, publicKey, "chat-overlay", cachePath);
            Require(File.Exists(cachePath), "registering again restores cache");
            File.Delete(cachePath);
        }
        // A folder ending in "_resident" maps to the first name alone, and first_last maps to
        // first.last.
        Require(LicenseAccess.Account(@"C:\logs\melnolor_resident") == "melnolor" && LicenseAccess.Account(@"C:\logs\norrolio_meow") == "norrolio.meow", "folder account normalization");
        // Underscore, single-space, mixed-case and trailing-separator spellings of an account
        // folder must all be accepted.
        foreach (string folder in new[] { @"C:\logs\norrolio_meow", @"C:\logs\norrolio meow", @"C:\logs\NORROLIO Meow\", @"C:\logs\melnolor_resident", @"C:\logs\melnolor Resident" })
            Require(LicenseAccess.IsAccountFolder(folder), "underscore and space account folders accepted");
        Require(LicenseAccess.Account(@"C:\logs\NORROLIO Meow\") == "norrolio.meow" && LicenseAccess.Account(@"C:\logs\melnolor Resident") == "melnolor", "space folders use same license and cache identity");
        // Folders with no account form, a double space or a third word must be rejected.
        foreach (string folder in new[] { @"C:\AppData", @"C:\Firestorm_x64", @"C:\Firestorm x64", @"C:\logs\norrolio  meow", @"C:\logs\norrolio meow extra", @"C:\logs\norrolio_meow extra" })
            Require(!LicenseAccess.IsAccountFolder(folder), "parent or malformed folder rejected");
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
        {
            rsa.PersistKeyInCsp = false;
            string payload = "HUDLICENSE2\nchat-overlay\nnorrolio.meow\n" + Guid.NewGuid() + "\nenabled";
            byte[] data = Encoding.UTF8.GetBytes(payload);
            string token = Convert.ToBase64String(data) + "." + Convert.ToBase64String(rsa.SignData(data, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256")));
            // A space-separated folder must resolve to the same account the token was signed for,
            // and a different name must not verify.
            Require(LicenseAccess.Verify(token, LicenseAccess.Account(@"C:\logs\norrolio meow"), rsa.ToXmlString(false), "chat-overlay"), "registered account verifies for space folder");
            Require(!LicenseAccess.Verify(token, LicenseAccess.Account(@"C:\logs\other person"), rsa.ToXmlString(false), "chat-overlay"), "space folder cannot unlock other account");
        }
        File.WriteAllText(Path.Combine(directory, "result.txt"), "PASS: signed license caching" +
            ", explicit revocation clears cache" +
            ", server errors preserve offline cache" +
            ", reactivation" +
            "; baseline, UTF8, partial lines, truncation, dates, sender parsing, embedded IM/group, nearby parser");
    }

    /// <summary>
    /// Checks hex colour parsing and formatting plus the release defaults of a new Config.
    /// Lowercase input comes back uppercase from Hex.
    /// </summary>
    void ColorHexTest()
    {
        System.Windows.Media.Color color;
        Require(TryHex("#3498db", out color) && Hex(color) == "#3498DB", "hex parse");
        Require(!TryHex("#GGGGGG", out color), "invalid hex rejected");
        Config defaults = new Config();
        Require(defaults.MessageHex == "#FFFFFF" && defaults.BackgroundHex == "#7A7A7A" && Hex(Hsb(defaults.NH, defaults.NS, defaults.NB)) == "#ADE6E6",
            "release default colors");
        Require(defaults.Folder == "" && defaults.Language == "en" && defaults.Seconds == 5 && defaults.MessageLimit == 15 && defaults.FontSize == 14 && defaults.Spacing == 14 && defaults.Alpha == 50,
            "clean release defaults");
        Require(defaults.Nearby && defaults.IM && defaults.Group && defaults.GroupNotice && !defaults.FilterTeleport && !defaults.FilterRange && !defaults.FilterPaid &&
            !defaults.FilterReceived && !defaults.FilterSharing && !defaults.FilterInventory && !defaults.FilterDeclined && !defaults.FilterOnline,
            "all sources enabled and hide defaults off");
    }

    /// <summary>
    /// If reading the DWM attribute succeeds and the window is opaque, the returned value must be
    /// 2. Otherwise a 1×1 region serves as a buffer that GetWindowRgn fills; the result must be 3
    /// with (0,0) outside the region, and the handle is always freed. The surface's own corner
    /// radius must be zero either way.
    /// </summary>
    void CheckRegion() { int cloaked; int dw = Native.DwmGetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, out cloaked, 4); if (dw == 0 && !AllowsTransparency) Require(cloaked == 2, "native Windows rounded corners"); else { IntPtr rgn = Native.CreateRoundRectRgn(0, 0, 1, 1, 1, 1); try { Require(Native.GetWindowRgn(new System.Windows.Interop.WindowInteropHelper(this).Handle, rgn) == 3 && !Native.PtInRegion(rgn, 0, 0), "fallback rounded clip"); } finally { Native.DeleteObject(rgn); } } Require(surface.CornerRadius.TopLeft == 0, "single corner owner"); }

    /// <summary>
    /// Checks the eight resize thumbs and corner drags. Bit 1 of the edge code means the left edge
    /// and bit 4 the top edge, so 5 is top-left and 10 is bottom-right. Each case starts from the
    /// saved bounds.
    /// </summary>
    void TestResize()
    {
        Require(System.Linq.Enumerable.OfType<System.Windows.Controls.Primitives.Thumb>(((System.Windows.Controls.Grid)Content).Children).Count() == 8, "eight resize handles");
        double l = Left, t = Top, w = ActualWidth, h = ActualHeight;
        foreach (int edge in new[] { 5, 6, 9, 10 })
        {
            Left = l; Top = t; Width = w; Height = h; UpdateLayout();
            bool left = (edge & 1) != 0, up = (edge & 4) != 0;
            // Dragging a left or top edge outward takes a negative delta, so each corner must grow
            // by 30 × 25. Left and Top move only when that edge is dragged.
            ResizeFromEdges(edge, left ? -30 : 30, up ? -25 : 25);
            UpdateLayout();
            Require(Math.Abs(ActualWidth - w - 30) < 1 && Math.Abs(ActualHeight - h - 25) < 1, "corner resize " + edge);
            Require(Math.Abs(Left - (left ? l - 30 : l)) < 1 && Math.Abs(Top - (up ? t - 25 : t)) < 1, "corner anchor " + edge);
        }
        Left = l; Top = t; Width = w; Height = h; UpdateLayout();
        // Pulling the top-left corner inward by 10000 must stop at MinWidth and MinHeight.
        ResizeFromEdges(5, 10000, 10000);
        UpdateLayout();
        Require(Math.Abs(ActualWidth - MinWidth) < 1 && Math.Abs(ActualHeight - MinHeight) < 1, "minimum resize limits");
        Left = l; Top = t; Width = w; Height = h; UpdateLayout();
    }

    /// <summary>
    /// A 500 ms timer lets the window finish rendering before it is moved and captured. It then
    /// stops itself, restarts the main timer and closes the window. The step check means at most
    /// one capture.
    /// </summary>
    void ExportPreview()
    {
        DispatcherTimer export = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        int step = 0;
        export.Tick += delegate
        {
            try
            {
                if (step == 0) { Left = 900; Top = 330; Render(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview", "current-overlay.png")); step = 1; export.Stop(); timer.Start(); Close(); }
            }
            catch (Exception error) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview", "failed.txt"), error.ToString()); export.Stop(); Close(); }
        };
        export.Start();
    }
}
