/*
 * Self-tests that drive the overlay's real settings window, chat rendering, message grouping,
 * filtering and window behaviour through the same methods the app uses, checking each result with
 * Require and a message. Most tests save the fields and config values they change, such as license
 * flags, folder, language, source toggles and message limit. They then build UI through
 * OpenSettings, Add or ProcessLine, inspect the resulting visual tree by child index and type, and
 * restore what they saved, clearing messages and lastBody so the next test starts empty. PopupTest
 * calls ten of these tests in a fixed order before its own window checks, then writes a result
 * file and closes; LicenseTest does the same for the locked state. FadeTest and GlassTest instead
 * place a topmost coloured window behind the overlay and start a DispatcherTimer whose ticks run
 * on a FadeCheck or GlassCheck holder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public partial class Overlay : Window
{
    /// <summary>
    /// Checks the settings folder card and source card under locked and unlocked license states,
    /// closing the settings after each phase. Cards are found by fixed position, with root child 1
    /// as the folder card and child 2 as the source card, so reordering cards in the settings
    /// builder breaks these casts.
    /// </summary>
    private void SourceHelpTest()
    {
        // Saved so the license state and folder can be put back once the folder-card checks
        // finish.
        string oldStatus = licenseStatus;
        bool oldRequired = licenseRequired;
        bool oldUnlocked = licenseUnlocked;
        string oldFolder = c.Folder;
        // Forces the locked state so the folder card shows the license failure instruction instead
        // of the tick.
        licenseRequired = true;
        licenseUnlocked = false;
        // One status per failure kind; each is pushed into licenseStatus and rendered in a fresh
        // settings window.
        string[] failures = new string[]
        {
            "Please choose the chat log folder named \"name_lastname\" or \"name lastname\"",
            "No license found. Please click the Register button on your license HUD, and choose the folder again",
            "No license found or server unavailable. Click Register on your license HUD, then choose the folder again."
        };
        foreach (string failure in failures)
        {
            licenseStatus = failure;
            OpenSettings();
            StackPanel failureRoot = (StackPanel)settingsScroll.Content;
            StackPanel failureCard = (StackPanel)((Border)failureRoot.Children[1]).Child;
            Require(((TextBlock)failureCard.Children[1]).FontWeight == FontWeights.Bold, "license failure instruction is bold");
            // The colour check is skipped for the server-unavailable status, so only the other two
            // statuses must keep #C7A780 after ApplySettingsTheme.
            if (!failure.Contains("server unavailable"))
            {
                ApplySettingsTheme();
                Require(Hex(((SolidColorBrush)((TextBlock)failureCard.Children[1]).Foreground).Color) == "#C7A780", "instruction color survives theme updates");
            }
            settings.Close();
        }
        // Unlocked with an account-style folder name so the folder button shows the success tick
        // instead of an instruction.
        licenseUnlocked = true;
        c.Folder = "C:\\logs\\jane_doe";
        OpenSettings();
        StackPanel unlockedRoot = (StackPanel)settingsScroll.Content;
        StackPanel unlockedCard = (StackPanel)((Border)unlockedRoot.Children[1]).Child;
        // Single() requires exactly one Button in the card; its content Grid holds the path field
        // and the tick Path.
        Grid field = (Grid)unlockedCard.Children.OfType<Button>().Single().Content;
        System.Windows.Shapes.Path tick = field.Children.OfType<System.Windows.Shapes.Path>().Single();
        Require(tick.Visibility == Visibility.Visible && tick.Stroke == Brushes.White, "successful licensed folder has a white tick");
        // Re-theming must not recolour the tick; the == compare checks for the very Brushes.White
        // object, not just a white colour.
        ApplySettingsTheme();
        Require(tick.Stroke == Brushes.White, "tick remains white after theme updates");
        settings.Close();
        licenseStatus = oldStatus;
        licenseRequired = oldRequired;
        licenseUnlocked = oldUnlocked;
        c.Folder = oldFolder;
        // Checks the folder guard on its own: generic parent folders fail, while lowercase
        // name_surname folders pass, with or without a trailing _resident part.
        Require(!LicenseAccess.IsAccountFolder("C:\\AppData") && !LicenseAccess.IsAccountFolder("C:\\Roaming\\Firestorm_x64") && LicenseAccess.IsAccountFolder("C:\\logs\\jane_doe") && LicenseAccess.IsAccountFolder("C:\\logs\\samsmith_resident"), "account folder guard rejects parent folders and accepts account folders");

        // English is forced because the bold-run checks below match exact English words.
        string oldLanguage = c.Language;
        c.Language = "en";
        OpenSettings();
        // UpdateLayout gives the cards real ActualWidth values, which the preview width
        // comparisons below need.
        settings.UpdateLayout();
        StackPanel root = (StackPanel)settingsScroll.Content;
        StackPanel sourceCard = (StackPanel)((Border)root.Children[2]).Child;
        // Rows tagged "Source option" are checkbox rows; the remaining Grids are instruction rows,
        // each expected to hold one TextBlock and one preview Button.
        Grid[] instructionRows = sourceCard.Children.OfType<Grid>().Where(row => !object.Equals(row.Tag, "Source option")).ToArray();
        Require(instructionRows.Length == 2, "two instruction rows have preview buttons");
        TextBlock[] instructions = instructionRows.Select(row => row.Children.OfType<TextBlock>().Single()).ToArray();
        Require(instructions[0].Inlines.OfType<Run>().Any(r => r.Text == "must enable" && r.FontWeight == FontWeights.Bold) && instructions[1].Inlines.OfType<Run>().Any(r => r.Text == "must set" && r.FontWeight == FontWeights.Bold), "logging requirements explicitly bold");
        // Take(5) keeps only the first five checkboxes, so any later checkbox in the card is not
        // checked for tooltips.
        CheckBox[] checks = sourceCard.Children.OfType<CheckBox>().Take(5).ToArray();
        Require(checks.Length == 5 && checks.All(check => check.ToolTip == null), "source checkboxes no longer have image tooltips");
        Button[] previewButtons = instructionRows.Select(row => row.Children.OfType<Button>().Single()).ToArray();
        // Each preview Button stores its Popup in Tag, and the Popup's child is the Image.
        Image[] previews = previewButtons.Select(button => (Image)((Popup)button.Tag).Child).ToArray();
        // Images must be the cached sourcePreviews bitmaps by reference, and the two rows must use
        // different bitmaps.
        Require(!object.ReferenceEquals(previews[0].Source, previews[1].Source) && object.ReferenceEquals(previews[0].Source, sourcePreviews["ViewerSettingsNearby.png"]) && object.ReferenceEquals(previews[1].Source, sourcePreviews["ViewerSettings.png"]), "Nearby instruction shows preference-2 and IM/group instruction shows preference-1");
        foreach (Button button in previewButtons)
        {
            Popup popup = (Popup)button.Tag;
            Require(button.ToolTip == null && !popup.IsOpen, "image does not open on hover");
            // Raising ClickEvent directly runs the Click handlers without mouse input; the popup
            // is then closed so the next button starts from a closed state.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Require(popup.IsOpen, "click opens preview");
            popup.IsOpen = false;
        }
        foreach (Image preview in previews)
        {
            BitmapSource bitmap = (BitmapSource)preview.Source;
            // The bitmap must be frozen, and the image width must match the card's outer Border
            // within 0.1 device-independent units.
            Require(bitmap.IsFrozen && Math.Abs(preview.Width - ((Border)sourceCard.Parent).ActualWidth) < 0.1, "embedded tooltip width equals outer card width");
            // Measuring at the fixed width with unlimited height lets the Image pick its height
            // from the bitmap; for example, a 400x200 pixel bitmap at width 300 should give height
            // 150, a ratio of 0.5 on both sides of the check.
            preview.Measure(new Size(preview.Width, double.PositiveInfinity));
            Require(Math.Abs(preview.DesiredSize.Height / preview.DesiredSize.Width - (double)bitmap.PixelHeight / bitmap.PixelWidth) < 0.001, "tooltip preserves image aspect ratio");
        }
        // Root child 1 is the folder card again, now in the unlocked layout.
        StackPanel folderCard = (StackPanel)((Border)root.Children[1]).Child;
        Image folderTip = (Image)((Popup)folderCard.Children.OfType<Grid>().Single().Children.OfType<Button>().Single().Tag).Child;
        Require(object.ReferenceEquals(folderTip.Source, sourcePreviews["ViewerSettingsFolder.png"]), "unlocked folder tip shows preference-3");
        Require(folderCard.Children.OfType<Button>().Single().Content is Grid, "whole path field is clickable without separate arrow");
        // The folder is swapped twice to exercise both branches of InitialLogFolder, then
        // restored.
        string savedFolder = c.Folder;
        // A real directory is created under the app folder so the existing-folder branch has
        // something to find.
        string existing = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "picker-existing");
        Directory.CreateDirectory(existing);
        c.Folder = existing;
        Require(InitialLogFolder() == existing, "picker prefers existing folder");
        // With an empty folder, the expected start is the Roaming app-data folder, or its
        // Firestorm_x64 subfolder when that exists on this machine.
        c.Folder = "";
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string firestorm = Path.Combine(roaming, "Firestorm_x64");
        Require(InitialLogFolder() == (Directory.Exists(firestorm) ? firestorm : roaming), "picker prefers Firestorm with Roaming fallback");
        c.Folder = savedFolder;
        settings.Close();

        // Re-locks so the folder tip image and its width are also checked in the locked layout.
        bool savedRequired = licenseRequired;
        bool savedUnlocked = licenseUnlocked;
        licenseRequired = true;
        licenseUnlocked = false;
        OpenSettings();
        settings.UpdateLayout();
        StackPanel lockedRoot = (StackPanel)settingsScroll.Content;
        StackPanel lockedCard = (StackPanel)((Border)lockedRoot.Children[1]).Child;
        Image lockedTip = (Image)((Popup)lockedCard.Children.OfType<Grid>().Single().Children.OfType<Button>().Single().Tag).Child;
        Require(object.ReferenceEquals(lockedTip.Source, sourcePreviews["ViewerSettingsFolder.png"]) && Math.Abs(lockedTip.Width - ((Border)lockedCard.Parent).ActualWidth) < 0.1, "locked folder tip shows preference-3 at outer card width");
        settings.Close();
        licenseRequired = savedRequired;
        licenseUnlocked = savedUnlocked;
        // Language is restored only now because it stayed English through the locked-card check.
        c.Language = oldLanguage;
    }

    /// <summary>
    /// Checks how PaintBody splits parsed lines into Runs and Hyperlinks for emoji, item, teleport
    /// and payment notices. It then checks how Add and PruneHidden treat multiline notices and
    /// online/offline lines.
    /// </summary>
    private void NoticeLinksTest()
    {
        TextBlock emoji = new TextBlock();
        // The input mixes a single-codepoint emoji, a heart with variation selector U+FE0F and a
        // zero-width-joiner sequence. The rendered text must equal the input minus its timestamp,
        // so no sequence may be split or dropped.
        PaintBody(emoji, ChatLine.Parse("[12:00] Alice: Hi 🩷 ❤\uFE0F 👩\u200D💻 https://example.com/test", "chat.txt"), true);
        Require(InlineText(emoji.Inlines) == "Alice: Hi 🩷 ❤\uFE0F 👩\u200D💻 https://example.com/test", "emoji font handling preserves text and sequences");
        // Only the run containing the pink heart is required to name the emoji font family.
        Require(emoji.Inlines.OfType<Run>().Any(r => r.Text.Contains("🩷") && r.FontFamily.Source.StartsWith("Segoe UI Emoji")), "pink heart explicitly uses local emoji font");
        Require(emoji.Inlines.OfType<Hyperlink>().Single().NavigateUri.Host == "example.com", "emoji handling preserves clickable links");
        PaymentAndItemTest();
        // A random GUID gives an avatar link with no known name, so its label is expected to fall
        // back to "Resident".
        string agent = "secondlife:///app/agent/" + Guid.NewGuid().ToString() + "/inspect";
        string place = "https://maps.secondlife.com/secondlife/Atlantis%20Universe/186/238/3695";
        TextBlock body = new TextBlock();
        PaintBody(body, ChatLine.Parse("[12:00] [Second Life: Mailer owned by " + agent + " gave you 'Gift' ( " + place + " ).]", "chat.txt"), true);
        Hyperlink[] links = body.Inlines.OfType<Hyperlink>().ToArray();
        // The place URL becomes a label made of the decoded region and coordinates; for example,
        // Atlantis%20Universe/186/238/3695 becomes "📌 Atlantis Universe (186, 238, 3695)".
        Require(links.Length == 2 && new TextRange(links[0].ContentStart, links[0].ContentEnd).Text == "Resident" && new TextRange(links[1].ContentStart, links[1].ContentEnd).Text == "📌 Atlantis Universe (186, 238, 3695)", "received item preserves avatar and place links with offline Resident fallback");
        PaintBody(body, ChatLine.Parse("[12:00] [Second Life: You decline 'Gift' ( " + place + " ) from Mailer.]", "chat.txt"), true);
        Require(body.Inlines.OfType<Hyperlink>().Single().NavigateUri.AbsoluteUri == place, "declined item place link preserved");
        // A bracketed URL followed by its own label must give one link showing that label, kept as
        // written with no added spaces, and not the raw URL as well.
        PaintBody(body, ChatLine.Parse("[12:00] [Second Life: Teleport completed from [" + place + " Atlantis Universe (186,238,3695)]]", "chat.txt"), true);
        Require(body.Inlines.OfType<Hyperlink>().Count() == 1 && InlineText(body.Inlines) == "Teleport completed from 📌 Atlantis Universe (186,238,3695)", "teleport labeled URL displayed once as clickable label: " + InlineText(body.Inlines) + " / links=" + body.Inlines.OfType<Hyperlink>().Count());
        PaintBody(body, ChatLine.Parse("[12:00] [Second Life: " + agent + " paid you L$299.]", "chat.txt"), true);
        Require(body.Inlines.OfType<Hyperlink>().Single().NavigateUri.Scheme == "secondlife" && InlineText(body.Inlines) == "Resident paid you L$299.", "incoming payment Resident profile link");
        // For an outgoing payment, a bracketed [url name] pair must use the supplied name rather
        // than Resident as the link text.
        PaintBody(body, ChatLine.Parse("[12:00] [Second Life: You paid [" + agent + " examplestore] L$149.]", "chat.txt"), true);
        Require(new TextRange(body.Inlines.OfType<Hyperlink>().Single().ContentStart, body.Inlines.OfType<Hyperlink>().Single().ContentEnd).Text == "examplestore", "outgoing payment supplied name linked");
        // Clearing the panel and lastBody lets the continuation below join a known previous
        // message.
        messages.Children.Clear();
        lastBody = null;
        Add("chat.txt", "[12:00] Second Life: You decline 'Gift' ( " + place + " )", null);
        // An indented line with no timestamp continues the previous notice; the joined text must
        // keep exactly one place link.
        Add("chat.txt", "  from Mailer.", null);
        Require(InlineText(lastBody.Inlines).Contains("from Mailer.") && lastBody.Inlines.OfType<Hyperlink>().Count() == 1, "multiline notice retains text and links");
        messages.Children.Clear();
        lastBody = null;
        bool filterOnline = c.FilterOnline;
        // The filter is off while adding so both notices are rendered first; turning it on and
        // calling PruneHidden must then remove them.
        c.FilterOnline = false;
        Add("chat.txt", "[12:00] rivermoon: is online.", null);
        Add("chat.txt", "[12:01] rivermoon: is offline.", null);
        c.FilterOnline = true;
        PruneHidden();
        Require(messages.Children.Count == 0, "hide removes existing nearby colon online/offline notices");
        // Only the sender-colon status form is filtered; a speaker's sentence that merely ends in
        // "is online." is kept.
        Require(AcceptMessage(ChatLine.Parse("[12:00] Alice: Bob is online.", "chat.txt")), "ordinary nearby discussion preserved");
        c.FilterOnline = filterOnline;
    }

    /// <summary>
    /// Checks that group chat and group notices are filtered by separate options, and that each
    /// continuation line follows the accept or hide decision of its header line. sourceHeads is
    /// cleared at both ends so no state carries over between tests.
    /// </summary>
    private void GroupNoticeTest()
    {
        bool group = c.Group;
        bool groupNotice = c.GroupNotice;
        bool nearby = c.Nearby;
        messages.Children.Clear();
        lastBody = null;
        sourceHeads.Clear();
        c.Group = false;
        c.GroupNotice = true;
        // Ordinary chat from this file is rejected while c.Group is false, which the checks below
        // rely on.
        string file = "Design (group).txt";
        ChatLine notice = ChatLine.Parse("[12:00] Alice: Group Notice Sent by: Alice", file);
        Require(notice.Type == "Group Notice" && AcceptMessage(notice), "notice enabled without group chat");
        Require(!AcceptMessage(ChatLine.Parse("[12:00] Alice: ordinary chat", file)), "group chat independently disabled");
        // ProcessLine takes raw log lines; the two indented lines must merge into the notice,
        // leaving one block that holds both subject and body.
        ProcessLine(file, "[12:00] Alice: Group Notice Sent by: Alice");
        ProcessLine(file, "  Subject: Opening");
        ProcessLine(file, "  Come join us");
        Require(messages.Children.Count == 1 && lastParsed.Content.Contains("Subject: Opening") && lastParsed.Content.Contains("Come join us"), "notice subject and multiline body retained");
        // The ordinary chat is hidden, so its continuation must be dropped rather than appended to
        // the last visible message, which is the notice.
        ProcessLine(file, "[12:01] Alice: ordinary chat");
        ProcessLine(file, "  ordinary continuation");
        Require(!lastParsed.Content.Contains("ordinary continuation"), "hidden chat continuation cannot leak into notice");
        ProcessLine(file, "[12:02] Alice: Group Notice Sent by: Alice");
        Require(messages.Children.Count == 2, "separate announcements stay separate");
        // Swaps the options to check the reverse case, including removal of notices that are
        // already rendered.
        c.Group = true;
        c.GroupNotice = false;
        PruneHidden();
        Require(messages.Children.Count == 0, "disabling notices removes existing announcements");
        Require(AcceptMessage(ChatLine.Parse("[12:03] Alice: ordinary chat", file)) && !AcceptMessage(notice), "chat enabled without notices");
        // For a hidden notice, neither the header nor its indented subject may appear, so the
        // panel stays empty.
        ProcessLine(file, "[12:04] Alice: Group Notice Sent by: Alice");
        ProcessLine(file, "  Hidden subject");
        Require(messages.Children.Count == 0, "hidden notices include all continuations");
        c.GroupNotice = true;
        c.Nearby = false;
        // A notice embedded in a chat.txt IM line is still accepted with Nearby off, because it is
        // judged by the notice option.
        Require(AcceptMessage(ChatLine.Parse("[12:05] IM: [Design] Alice: Group Notice Sent by: Alice", "chat.txt")), "embedded notice uses own source option");
        c.Group = group;
        c.GroupNotice = groupNotice;
        c.Nearby = nearby;
        messages.Children.Clear();
        lastBody = null;
        sourceHeads.Clear();
    }

    /// <summary>
    /// Checks block grouping: each block is a StackPanel tagged with the ChatLine of its first
    /// message, and only the first message body carries the sender.
    /// </summary>
    private void GroupingTest()
    {
        GroupNoticeLabelTest();
        messages.Children.Clear();
        lastBody = null;
        c.MessageLimit = 20;
        Add("chat.txt", "[12:00] Alice: first", null);
        Add("chat.txt", "[12:01] Alice: second", null);
        // Two messages from the same sender in one file make one block with three children; the
        // checks below read indices 1 and 2 as the two message bodies.
        Require(messages.Children.Count == 1 && ((StackPanel)messages.Children[0]).Children.Count == 3, "consecutive same sender grouped");
        StackPanel block = (StackPanel)messages.Children[0];
        Require(((TextBlock)block.Children[2]).Inlines.Count == 1, "sender shown once");
        // A line starting with a space is a continuation; it joins the latest message after a
        // newline, giving "second\ncontinued".
        Add("chat.txt", " continued", null);
        Require(lastParsed.Content == "second\ncontinued", "multiline continuation kept in group");
        // Bob and then Alice again give three blocks in all: Alice, Bob, Alice.
        Add("chat.txt", "[12:02] Bob: third", null);
        Add("chat.txt", "[12:03] Alice: fourth", null);
        Require(messages.Children.Count == 3, "intervening sender separates blocks");
        // Alice.txt and Other.txt are separate conversations, so the same sender still starts a
        // new block in each, five blocks in all.
        Add("Alice.txt", "[12:04] Alice: IM", null);
        Add("Other.txt", "[12:05] Alice: different IM conversation", null);
        Require(messages.Children.Count == 5, "type and conversation boundaries retained");
        messages.Children.Clear();
        lastBody = null;
        Add("chat.txt", "[12:00] Alice: first", null);
        Add("chat.txt", "[12:01] Alice: second", null);
        Add("chat.txt", "[12:02] Alice: third", null);
        // With three messages and a limit of 2, the oldest message is dropped from inside the
        // block, so the block's tag becomes the "second" message.
        c.MessageLimit = 2;
        TrimMessages();
        block = (StackPanel)messages.Children[0];
        Require(block.Children.Count == 3 && ((ChatLine)block.Tag).Content == "second", "limit counts original messages");
        // The new first message regains its sender run, so its body has two inlines.
        Require(((TextBlock)block.Children[1]).Inlines.Count == 2, "trimmed first message restores sender");
        c.MessageLimit = 20;
        // Apply rebuilds the theme; the block object taken before must still be tagged with
        // "second".
        Apply();
        Require(((ChatLine)block.Tag).Content == "second", "theme rebuild preserves group");
        messages.Children.Clear();
        lastBody = null;
    }

    /// <summary>
    /// Fills the panel with 20 messages so it overflows, scrolls to the end and compares the last
    /// body's bottom edge with the scroll viewer's bottom edge, allowing 2 units of difference.
    /// </summary>
    private void ScrollAlignmentTest()
    {
        messages.Children.Clear();
        lastBody = null;
        // Each line has a different sender, so each one starts its own block.
        for (int i = 0; i < 20; i++) Add("chat.txt", "[12:00] Person " + i + ": Test message " + i, null);
        Apply();
        UpdateLayout();
        scroll.ScrollToEnd();
        // An empty action invoked at ApplicationIdle returns only after higher-priority dispatcher
        // work such as layout and render has run, so the ScrollToEnd offset is applied before
        // anything is measured.
        Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
        UpdateLayout();
        // Both bottom edges are mapped into surface coordinates so they can be compared directly.
        double textBottom = lastBody.TranslatePoint(new Point(0, lastBody.ActualHeight), surface).Y;
        double scrollBottom = scroll.TranslatePoint(new Point(0, scroll.ActualHeight), surface).Y;
        Require(scroll.ScrollableHeight > 0, "scroll alignment tested with overflowing content");
        Require(Math.Abs(textBottom - scrollBottom) <= 2, "scrollbar bottom aligns with final text block");
        // The last block has no bottom margin while the first keeps c.Spacing, so the spacing sits
        // between blocks and not below the final one.
        Require(((StackPanel)messages.Children[messages.Children.Count - 1]).Margin.Bottom == 0, "no trailing message margin");
        Require(((StackPanel)messages.Children[0]).Margin.Bottom == c.Spacing, "spacing between messages retained");
        string previewDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview");
        Directory.CreateDirectory(previewDir);
        // Renders the window to a PNG in the preview folder so the alignment can be inspected by
        // eye.
        Render(this, Path.Combine(previewDir, "scroll-alignment.png"));
        messages.Children.Clear();
        lastBody = null;
    }

    /// <summary>
    /// Runs ten tests in the order listed, then checks the overlay window itself: minimize is
    /// blocked, taskbar thumbnails are excluded, some messages expand a collapsed overlay and some
    /// do not, and the locked state has its own look. Finally it writes popup-result.txt and closes
    /// the window.
    /// </summary>
    private void PopupTest()
    {
        EmptyStateHelpTest();
        AppearanceUpdateTest();
        ResolutionLayoutTest();
        HyperlinkTest();
        SourceHelpTest();
        SharingNoticeTest();
        MultiSourcesTest();
        GroupNoticeTest();
        GroupingTest();
        ScrollAlignmentTest();
        // Setting Minimized must be undone at once, leaving the window Normal.
        WindowState = WindowState.Minimized;
        Require(WindowState == WindowState.Normal, "native minimize disabled");
        testing = true;
        demoMode = true;
        configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "popup-settings.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        // The account name in this folder matches the sender of the first message below, which
        // must be kept without expanding the overlay.
        c.Folder = "C:\\test\\jane_doe";
        c.MessageLimit = 20;
        messages.Children.Clear();
        // The overlay starts collapsed so each following message shows whether it expands it.
        Collapse(false);
        // Both the overlay and the bubble are read through their native handles, so both windows
        // must already have been created.
        foreach (Window window in new Window[] { this, bubble })
        {
            // GWL_EXSTYLE: WS_EX_TOOLWINDOW set, WS_EX_APPWINDOW clear
            long style = Native.GetWindowLongPtr(new WindowInteropHelper(window).Handle, -20).ToInt64();
            Require((style & 0x80L) != 0 && (style & 0x40000L) == 0, "floating windows excluded from taskbar thumbnails");
        }
        // last is moved a minute back; the own message must leave it unchanged, so it does not
        // count as new activity.
        last = DateTime.UtcNow.AddMinutes(-1);
        DateTime before = last;
        Add("chat.txt", "[12:00] Jane Doe (jane.doe): own message", null);
        Require(collapsed && messages.Children.Count == 1 && last == before, "self message retained without popup");
        // While the viewer is flagged as the foreground window, another sender's message is still
        // stored but the overlay stays collapsed.
        testFirestormForeground = true;
        Add("chat.txt", "[12:01] Alice: foreground message", null);
        Require(collapsed && messages.Children.Count == 2, "foreground Firestorm suppresses popup");
        testFirestormForeground = false;
        Add("chat.txt", "[12:02] Alice: background message", null);
        // The count stays at 2 because the 12:02 line joins the 12:01 block, which has the same
        // sender.
        Require(!collapsed && messages.Children.Count == 2, "other sender restores popup");
        // Locked with a one-second timeout and last a minute old, UpdateVisibility must still keep
        // the overlay expanded and show the lock glyph with a white foreground.
        licenseRequired = true;
        licenseUnlocked = false;
        c.Seconds = 1;
        last = DateTime.UtcNow.AddMinutes(-1);
        Apply();
        UpdateVisibility();
        Require(!collapsed && lockGlyph.Visibility == Visibility.Visible && Foreground == Brushes.White, "locked overlay stays expanded with white lock");
        licenseRequired = false;
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "popup-result.txt"), "PASS: HTTP/HTTPS links, punctuation and dynamic name color; scrollbar/text bottom alignment; independent group chat/notices, multiline notice filtering; same-sender grouping, conversation boundaries, multiline continuation, original-message limit, theme repaint; self retained/no popup, Firestorm foreground no popup, other sender popup, locked expanded/white lock");
        Close();
    }

    /// <summary>
    /// Checks the locked state: chat is withheld, settings show only three cards, and language
    /// choice still works without lifting the lock.
    /// </summary>
    private void LicenseTest()
    {
        configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "license-settings.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        testing = true;
        demoMode = true;
        licenseRequired = true;
        licenseUnlocked = false;
        messages.Children.Clear();
        lastBody = null;
        // Added while locked, so no block may appear.
        Add("chat.txt", "[12:00] Alice: secret", null);
        Require(messages.Children.Count == 0, "locked chat withheld");
        OpenSettings();
        Require(settings != null && settingsScroll != null, "locked settings open");
        StackPanel root = (StackPanel)settingsScroll.Content;
        Require(root.Children.Count == 3, "language, licensing folder and about cards before unlock");
        StackPanel languageCard = (StackPanel)((Border)root.Children[0]).Child;
        // Child 1 of the language card is the grid holding the six language buttons.
        UniformGrid languages = (UniformGrid)languageCard.Children[1];
        Require(languages.Children.Count == 6, "all languages available while locked");
        Button first = (Button)languages.Children[0];
        // The first button must select zh-TW and retitle the settings window in that language,
        // while the settings still show only three cards.
        first.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Require(c.Language == "zh-TW" && settings.Title == "Chat Overlay 設定", "locked language selection applies");
        Require(((StackPanel)settingsScroll.Content).Children.Count == 3, "language switch preserves lock");
        settings.Close();
        licenseRequired = false;
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "license-result.txt"), "PASS: locked chat not rendered, language selectable with language/license/about cards available");
        Close();
    }

    /// <summary>
    /// Sets zero seconds, alpha 50 and blur, then shows an orange-red topmost window behind the
    /// overlay. It reapplies settings and starts a 30 ms timer whose ticks run fade.Tick, with step
    /// starting at 0.
    /// </summary>
    private void FadeTest()
    {
        FadeCheck fade = new FadeCheck();
        fade.owner = this;
        demoMode = true;
        c.Seconds = 0;
        c.Alpha = 50;
        c.Blur = true;
        // Offsetting by 30 and growing by 60 makes the background extend 30 units past each edge
        // of the overlay.
        fade.behind = new Window { Left = Left - 30, Top = Top - 30, Width = Width + 60, Height = Height + 60, WindowStyle = WindowStyle.None, Background = Brushes.OrangeRed, Topmost = true };
        fade.behind.Show();
        // Activate is called after Show so the overlay is the active window over the new
        // background.
        Activate();
        Apply();
        fade.step = 0;
        fade.check = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        fade.check.Tick += fade.Tick;
        fade.check.Start();
    }

    /// <summary>
    /// Works like FadeTest, but with twelve alternating coloured columns behind an overlay at alpha
    /// 15 with blur, so the blur mixes visible stripes; the timer ticks once a second.
    /// </summary>
    private void GlassTest()
    {
        GlassCheck glass = new GlassCheck();
        glass.owner = this;
        demoMode = true;
        Grid stripes = new Grid();
        for (int i = 0; i < 12; i++)
        {
            stripes.ColumnDefinitions.Add(new ColumnDefinition());
            // Even columns are orange-red and odd columns sky-blue, six of each.
            Border stripe = new Border { Background = i % 2 == 0 ? Brushes.OrangeRed : Brushes.SkyBlue };
            Grid.SetColumn(stripe, i);
            stripes.Children.Add(stripe);
        }
        glass.behind = new Window { Left = Left - 30, Top = Top - 30, Width = Width + 60, Height = Height + 60, WindowStyle = WindowStyle.None, Content = stripes, Topmost = true };
        glass.behind.Show();
        Activate();
        c.Alpha = 15;
        c.Blur = true;
        Apply();
        glass.step = 0;
        glass.check = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        glass.check.Tick += glass.Tick;
        glass.check.Start();
    }

    private sealed partial class FadeCheck
    {
        /// <summary>
        /// Holds what Tick needs between timer calls: the overlay under test, the background
        /// window, a step counter and the timer itself.
        /// </summary>
        public Overlay owner;
        public Window behind;
        public int step;
        public DispatcherTimer check;
    }

    private sealed partial class GlassCheck
    {
        /// <summary>
        /// Same per-run state as FadeCheck, used by the glass timer's Tick.
        /// </summary>
        public Overlay owner;
        public Window behind;
        public int step;
        public DispatcherTimer check;
    }
}
