/*
 * Self-test routines on the overlay window that drive the real link painting, message filtering,
 * log tailing, settings layout and persistence code, and check each outcome with Require. They
 * share and change live state: the config object c, the message list, language, folder, license
 * flags and window size. Each test snapshots what it touches and restores it at the end. Several
 * tests write fixture files under test-fixtures and PNG previews under preview in the application
 * base directory. The settings checks find cards by their child index in the settings panel, so
 * they depend on that panel's order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using WinColor = System.Drawing.Color;
using WinFont = System.Drawing.Font;
using Point = System.Drawing.Point;

public partial class Overlay : Window
{
    void HyperlinkTest()
    {
        NoticeLinksTest();
        var body = new TextBlock();
        var line = new ChatLine { Sender="Alice", Content="Read HTTPS://example.com/a(b)?q=1 and http://example.net/test. Then javascript:alert(1) and https://" };
        PaintBody(body,line,true);
        var links = body.Inlines.OfType<Hyperlink>().ToArray();
        Require(links.Length==2,"HTTP/HTTPS URLs linked and other schemes ignored");
        // The first link must keep its balanced "(b)" and its query. The second must stop before
        // the sentence-ending period.
        Require(links[0].NavigateUri.AbsoluteUri.Contains("a(b)?q=1") && links[1].NavigateUri.AbsoluteUri=="http://example.net/test","balanced URL parentheses kept and sentence punctuation excluded");
        Require(links.All(x=>x.TextDecorations.Any(d=>d.Location==TextDecorationLocation.Underline)&&((SolidColorBrush)x.Foreground).Color==Hsb(c.NH,c.NS,c.NB)),"links underlined with name color");
        // Shifts the name hue by 60 and wraps at 360, so 330 becomes 30. The same TextBlock is
        // then repainted to prove the links take the new color rather than a cached brush. The hue
        // is put back after the check.
        double original=c.NH; c.NH=(original+60)%360; PaintBody(body,line,true);
        Require(((SolidColorBrush)body.Inlines.OfType<Hyperlink>().First().Foreground).Color==Hsb(c.NH,c.NS,c.NB),"link color follows updated name color"); c.NH=original;
        // Here the URL is wrapped in an unbalanced pair: an opening parenthesis before it, and a
        // closing parenthesis plus a period after it. Neither the closing parenthesis nor the
        // period may end up in the link.
        PaintBody(body,new ChatLine{Sender="Alice",Content="(https://example.com/a)."},false);
        Require(body.Inlines.OfType<Hyperlink>().Single().NavigateUri.AbsoluteUri=="https://example.com/a","surrounding punctuation excluded from link");
    }
    /// <summary>
    /// Flattens inline content to plain text by recursing into Spans, which includes Hyperlinks,
    /// and concatenating Run text. Any other inline kind contributes an empty string. The tests use
    /// it to read a hyperlink's display text.
    /// </summary>
    static string InlineText(InlineCollection inlines)
    {
        return string.Concat(inlines.Cast<Inline>().Select(i=>i is Run ? ((Run)i).Text : i is Span ? InlineText(((Span)i).Inlines) : ""));
    }

    void PaymentAndItemTest()
    {
        // Snapshots the three filter flags and demo mode so they can be restored after the test
        // changes them.
        bool p=c.FilterPaid, r=c.FilterReceived, i=c.FilterInventory, d=demoMode;
        string folder=c.Folder;
        c.FilterReceived=c.FilterPaid=true;
        // Five payment shapes covering both directions, with and without a trailing sender suffix,
        // and the bracketed form.
        var payments=new[]{
            "You paid 41mstore L$1: norrolioStore Resident",
            "41mstore paid you L$1: norrolio Meow",
            "[SAMPLEBUYER (samplebuyer.resident) paid you L$81.]",
            "Second Life: You paid 41mstore L$1.",
            "Second Life: 41mstore paid you L$1."
        };
        foreach(var payment in payments)
        {
            // Each line gets a timestamp prefix so it parses like a real log line. It must be
            // classed as a Notice and be rejected while both payment filters are on.
            var line=ChatLine.Parse("[12:00] "+payment,"chat.txt");
            Require(line.Type=="Notice" && !AcceptMessage(line),"payment format hidden: "+payment);
        }
        // A line with an ordinary sender prefix that merely mentions a payment must pass the
        // filter.
        Require(AcceptMessage(ChatLine.Parse("[12:00] Alice: Bob paid you L$1.","chat.txt")),"normal nearby chat about payments retained");
        c.FilterReceived=c.FilterPaid=false;
        foreach(var payment in payments) Require(AcceptMessage(ChatLine.Parse("[12:00] "+payment,"chat.txt")),"payment visible with hide off");
        // A GUID-named folder isolates each run from earlier fixtures. The log is created empty
        // before Baseline runs.
        string fixture=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","payments-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(fixture); string fixtureLog=Path.Combine(fixture,"chat.txt"); File.WriteAllText(fixtureLog,"");
        // The folder is switched and Baseline called before anything is appended, so the next Tick
        // is expected to read exactly the appended lines. Demo mode is turned off so the real
        // fixture log is tailed.
        c.Folder=fixture; messages.Children.Clear(); lastBody=null; Baseline(); demoMode=false;
        // Fifteen identical lines with the same minute stamp check that repeated payments are not
        // collapsed as duplicates.
        File.AppendAllText(fixtureLog,string.Concat(Enumerable.Repeat("[12:00] [Second Life: 41mstore paid you L$81.]\n",15)));
        Tick(); Require(messages.Children.Count==15,"all fifteen identical same-minute payments in one read retained");
        // PruneHidden must remove messages that were already shown once the filter is turned on.
        c.FilterReceived=c.FilterPaid=true; PruneHidden(); Require(messages.Children.Count==0,"toggling payment hide removes all fifteen notices");
        File.AppendAllText(fixtureLog,"[12:00] You paid 41mstore L$1: norrolioStore Resident\n[12:00] 41mstore paid you L$1: norrolio Meow\n"); Tick();
        Require(messages.Children.Count==0,"new payment suffix formats hidden while tailing");
        // Per-source state is cleared so the multiline offer below starts without a pending header
        // from earlier lines.
        c.Folder=folder; demoMode=d; sourceHeads.Clear(); sourceHidden.Clear(); lastBody=null;
        c.FilterInventory=false;
        // An inventory URL whose name query is percent-encoded. Each %20 should be shown as a
        // space.
        const string u="secondlife:///app/inventory/1413dfa6-215d-e34c-0732-f0f7e19b27ba/select?name=Gacha%20at%20Kawaii%20Secrets";
        // A header line with no text, followed by indented continuation lines. Together they must
        // form one notice, not an empty header plus separate entries.
        ProcessLine("chat.txt","[12:00] Second Life:");
        ProcessLine("chat.txt","  Resident has given you this notecard:");
        ProcessLine("chat.txt","  "+u);
        ProcessLine("chat.txt","  Do you want to keep it?");
        Require(messages.Children.Count==1,"multiline item offer uses one notice without blank header");
        var link=lastBody.Inlines.OfType<Hyperlink>().Single();
        // The link text must be the decoded name value, while the link keeps the original scheme.
        Require(InlineText(link.Inlines)=="Gacha at Kawaii Secrets" && link.NavigateUri.Scheme=="secondlife","inventory URL shown as clickable decoded item name");
        c.FilterInventory=true; PruneHidden(); Require(messages.Children.Count==0,"received item hide removes full multiline offer");
        // A fresh offer arriving while the hide is on: every line, including the indented
        // continuations, must be dropped, not just the header.
        ProcessLine("chat.txt","[12:01] Second Life:");
        ProcessLine("chat.txt","  Resident has given you this notecard:");
        ProcessLine("chat.txt","  "+u);
        ProcessLine("chat.txt","  Do you want to keep it?");
        Require(messages.Children.Count==0,"received item hide blocks all later offer lines");
        // Restores the filters and clears messages and per-source state so later tests start
        // empty.
        c.FilterPaid=p; c.FilterReceived=r; c.FilterInventory=i; messages.Children.Clear(); lastBody=null; sourceHeads.Clear(); sourceHidden.Clear();
    }

    void AppearanceUpdateTest()
    {
        // The manifest carries the current project and a key. Parsing succeeds only when the
        // requested key matches that key.
        string manifest="{\"project\":\""+LicenseAccess.Project()+"\",\"key\":\"latest_version\",\"value\":\"1.1\"}";
        Require(LicenseAccess.ParsePublicConfig(manifest,"latest_version")=="1.1","public config version parsed");
        bool rejected=false;
        // Asking for a different key than the response holds must throw rather than return a
        // value.
        try { LicenseAccess.ParsePublicConfig(manifest,"download_url"); } catch(InvalidOperationException) { rejected=true; }
        Require(rejected,"mismatched config response rejected");
        Require(!IsNewerVersion("1.0",new Version(1,0,0,0)) && IsNewerVersion("v1.0.1",new Version(1,0,0,0)) && !IsNewerVersion("0.9",new Version(1,0,0,0)),"update versions normalized and ordered");
        bool invalid=false;
        // An unparseable version must throw rather than quietly compare as not newer.
        try { IsNewerVersion("NOT_FOUND",new Version(1,0,0,0)); } catch(InvalidOperationException) { invalid=true; }
        Require(invalid,"invalid version is not reported as current");
        var names=new[]{"Nearby Chat","Group Chat","Group Notice","IM","Notice"};
        var originals=new[]{c.NearbyHex,c.GroupChatHex,c.GroupNoticeHex,c.IMHex,c.NoticeHex};
        // Gives each type a distinct color: 0x123450+j yields #123450 through #123454. The IM
        // entry, at index 3, gets #123453, the value checked after reload.
        for(int j=0;j<names.Length;j++) SetMessageColor(names[j],"#"+(0x123450+j).ToString("X6"));
        for(int j=0;j<names.Length;j++)
        {
            var t=new TextBlock(); PaintBody(t,new ChatLine{Type=names[j],Sender="Alice",Content="Test https://example.com"},true);
            Require(Hex(((SolidColorBrush)t.Foreground).Color)=="#"+(0x123450+j).ToString("X6"),"independent message color "+names[j]);
            // Links keep the name color even though the body now uses the per-type color.
            Require(((SolidColorBrush)t.Inlines.OfType<Hyperlink>().Single().Foreground).Color==Hsb(c.NH,c.NS,c.NB),"links preserve name color");
        }
        var path=configPath; var testState=testing;
        // Points saving at a fixture file with the testing flag set. IMHex is blanked before Load,
        // so the expected value can only come from the saved file.
        configPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","six-colors.xml"); testing=true; Save(); c.IMHex=""; Load();
        Require(c.IMHex=="#123453","per-source color persisted and restored");
        configPath=path; testing=testState;
        for(int j=0;j<names.Length;j++) SetMessageColor(names[j],originals[j]);
        // English is forced because later checks compare English button text.
        string originalLanguage=c.Language; c.Language="en"; OpenSettings(); settings.UpdateLayout(); var panel=(StackPanel)settingsScroll.Content;
        // Panel child indexes used below: 0 language, 3 appearance, 4 background, 5 colors,
        // second-last the import button, last the about card.
        var colorsPanel=(StackPanel)((Border)panel.Children[5]).Child;
        var grid=colorsPanel.Children.OfType<UniformGrid>().Single();
        Require(grid.Columns==2 && grid.Children.Count==7,"seven color pickers in two columns");
        foreach(StackPanel picker in grid.Children) {
            var bars=picker.Children.OfType<StackPanel>().Single();
            Require(bars.Tag as string=="HSB bars" && bars.Children.OfType<Slider>().Count()==3,"three HSB bars per color without sample square");
            var text=((StackPanel)picker.Children.OfType<Grid>().Single().Children.OfType<StackPanel>().Single().Children[0]).Children.OfType<TextBox>().Single();
            Require(text.Height==22,"HEX input matches visible color bar height");
            // Applying the theme twice must leave the HEX box at 13, proving the font increase
            // does not compound.
            double fixedFont=text.FontSize; ApplySettingsTheme(); ApplySettingsTheme();
            Require(text.FontSize==fixedFont && fixedFont==13,"settings font increase is applied only once");
            var sample=new FormattedText("#FFD08C",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(text.FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal),text.FontSize,Brushes.Black);
            // A full seven-character code measured in the box's own font must fit the inner width,
            // after padding and 2 px of slack.
            Require(sample.Width < text.ActualWidth-text.Padding.Left-text.Padding.Right-2,"complete HEX code fits input");
            // Moving the first bar must update the HEX text to the slider's current foreground
            // color without any further step.
            var slider=bars.Children.OfType<Slider>().First(); slider.Value=90;
            Require(text.Text==Hex(((SolidColorBrush)slider.Foreground).Color),"HEX and colored thumb update immediately while bar changes");
        }
        var appPanel=(StackPanel)((Border)panel.Children[3]).Child;
        var appearanceGrid=appPanel.Children.OfType<UniformGrid>().Single();
        var apply=appearanceGrid.Children.OfType<Button>().First();
        var lang=(StackPanel)((Border)panel.Children[0]).Child;
        var languageButton=lang.Children.OfType<UniformGrid>().Single().Children.OfType<Button>().First();
        var importSettings=(Button)panel.Children[panel.Children.Count-2];
        Require(apply.FontSize==languageButton.FontSize && apply.FontSize==importSettings.FontSize,"language duration and preview buttons share font size");
        // Appearance grid child 3 is the custom-duration Grid that holds the placeholder
        // TextBlock.
        var customDuration=((Grid)appearanceGrid.Children[3]).Children.OfType<TextBlock>().Single();
        Require(customDuration.FontSize==apply.FontSize,"custom duration placeholder shares button font size");
        Require(empty.FontSize==13 && ((TextBlock)((Grid)((Grid)surface.Child).Children[0]).Children[0]).FontSize==13,"main title and waiting/locked prompts match spacing label size");
        var bg=(StackPanel)((Border)panel.Children[4]).Child;
        Require(bg.Children.OfType<Border>().Single().Child is UniformGrid && ((UniformGrid)bg.Children.OfType<Border>().Single().Child).Children.Count==10,"ten grayscale choices");
        Require(!bg.Children.OfType<CheckBox>().Any(),"frosted glass option removed");
        Require(new Config().IMHex=="#FFC673","default IM color");
        // Blur is cleared before Apply; the check below expects Apply to force it back on.
        CreateBubble(); c.Blur=false; Apply();
        // The bubble width is compared to 41.58 with a 0.01 tolerance. The icon must still be 28
        // wide.
        Require(c.Blur && Math.Abs(bubble.Width-41.58)<.01 && ((Image)((Border)bubble.Content).Child).Width==28,"fixed frost and larger bubble with unchanged icon");
        var bubbleColor=((SolidColorBrush)((Border)bubble.Content).Background).Color;
        // Alpha is a percentage scaled to a byte, so 50 gives Math.Round(127.5) = 128 and 100
        // gives 255.
        Require(bubbleColor.A==(byte)Math.Round(c.Alpha*2.55) && bubbleColor.R==BackgroundColor().R,"bubble matches background opacity and shade");
        // Index -20 reads the extended window style. Bit 0x80 is the tool-window flag, which would
        // drop the taskbar button.
        Require(settings.ShowInTaskbar && (Native.GetWindowLongPtr(new WindowInteropHelper(settings).Handle,-20).ToInt64()&0x80)==0,"settings retains normal taskbar entry");
        var about=(StackPanel)((Border)panel.Children[panel.Children.Count-1]).Child;
        var aboutGrid=about.Children.OfType<Grid>().Single();
        Require(aboutGrid.ColumnDefinitions.Count==2 && ((StackPanel)aboutGrid.Children[0]).Children.OfType<Button>().Single().Content as string=="Check for updates","about contact column and explicit update button");
        var aboutRight=(StackPanel)aboutGrid.Children[1];
        Require(aboutRight.Margin.Left==8,"About right column aligns with right color bars");
        var contactText=aboutRight.Children.OfType<TextBlock>().Last();
        var contactLink=contactText.Inlines.OfType<Hyperlink>().Single();
        // The contact link must be a mailto URI, be underlined, and use the same brush as its
        // surrounding text.
        Require(contactLink.NavigateUri.AbsoluteUri=="mailto:contact@store.example" && contactLink.TextDecorations.Any(d=>d.Location==TextDecorationLocation.Underline) && contactLink.Foreground==contactText.Foreground,"email is underlined mailto and follows text color");
        settings.Close();
        string oldLicense=licenseStatus;
        // Status strings are assigned directly to check how LocalizedLicenseStatus words each case
        // while the language is English.
        licenseStatus="Please choose the chat log folder named \"name_lastname\" or \"name lastname\"";
        Require(LocalizedLicenseStatus().StartsWith("Please choose"),"wrong folder does not claim missing license");
        licenseStatus="No license found. Please click the Register button on your license HUD, and choose the folder again";
        Require(LocalizedLicenseStatus().StartsWith("No license found."),"unregistered account prompts Register");
        licenseStatus=oldLicense; c.Language=originalLanguage;
    }

    void ResolutionLayoutTest()
    {
        string originalLanguage=c.Language; double originalFont=c.FontSize; double originalWidth=this.Width,originalHeight=this.Height;
        var logs=new List<string>();
        // Six languages times three window sizes gives eighteen passes, each added to the log.
        foreach(string language in new[]{"en","zh-TW","ja","ko","pt-BR","de"}) {
            foreach(Size s in new[]{new Size(520,820),new Size(520,480),new Size(450,320)}) {
                // Minimum sizes are lowered to 220 so the window can really shrink to 450×320
                // instead of being clamped.
                c.Language=language; OpenSettings(); settings.MinHeight=220; settings.MinWidth=220; settings.Width=s.Width; settings.Height=s.Height; settings.UpdateLayout();
                // Scrolling must stay available, with content taller than the viewport, at every
                // size tested.
                Require(settingsScroll.ViewportHeight>0 && settingsScroll.ScrollableHeight>0,"short screens retain usable settings scrolling");
                var panel=(StackPanel)settingsScroll.Content; Require(panel.ActualWidth<=settingsScroll.ActualWidth,"settings cards fit available width");
                var colors=(StackPanel)((Border)panel.Children[5]).Child;
                foreach(StackPanel picker in colors.Children.OfType<UniformGrid>().Single().Children) {
                    var text=((StackPanel)picker.Children.OfType<Grid>().Single().Children.OfType<StackPanel>().Single().Children[0]).Children.OfType<TextBox>().Single();
                    var sample=new FormattedText("#FFD08C",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(text.FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal),text.FontSize,Brushes.Black);
                    Require(sample.Width < text.ActualWidth-text.Padding.Left-text.Padding.Right-2,"HEX fits at "+language+" "+s);
                }
                // Only the English, smallest-height pass scrolls to the end and saves a
                // screenshot.
                if(language=="en" && s.Height==320) { settingsScroll.ScrollToEnd(); settings.UpdateLayout(); string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview"); Directory.CreateDirectory(dir); Render(settings,Path.Combine(dir,"settings-small-screen.png")); }
                logs.Add(language+" "+s+": PASS"); settings.Close();
            }
        }
        c.Language=originalLanguage;
        // Three font sizes are each tried in a 300×170 main window with a long mixed-script line.
        foreach(double font in new[]{10.0,14.0,30.0}) {
            c.FontSize=font; this.Width=300; this.Height=170; messages.Children.Clear(); lastBody=null;
            Add("chat.txt","[12:00] Alice: Long text with emoji 🩷 and https://example.com/long/path and 中文測試文字 wraps without truncating the message.",null);
            // Apply runs before UpdateLayout so the new font size is in effect when wrapping and
            // the viewport are measured.
            Apply(); this.UpdateLayout(); Require(lastBody.TextWrapping==TextWrapping.Wrap && scroll.ViewportWidth>0,"main view wraps at minimum width and font "+font);
        }
        messages.Children.Clear(); lastBody=null; c.FontSize=originalFont; this.Width=originalWidth; this.Height=originalHeight; Apply();
        // Writes the pass log next to the other fixtures.
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","resolution-layout-result.txt"),logs.ToArray());
    }

    void EmptyStateHelpTest()
    {
        string originalFolder=c.Folder,originalLanguage=c.Language; bool originalRequired=licenseRequired,originalUnlocked=licenseUnlocked;
        // The license is set to unlocked and not required, so the empty state shows logging help
        // instead of the locked prompt.
        licenseRequired=false;
        licenseUnlocked=true;
        // The folder is created so the empty state refers to a folder that exists.
        c.Folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","preview_resident"); Directory.CreateDirectory(c.Folder);
        messages.Children.Clear(); lastBody=null; empty.Visibility=Visibility.Visible;
        foreach(string language in new[]{"en","zh-TW","ja","ko","pt-BR","de"})
        {
            // The order LocalizeMain, Apply, UpdateLayout is needed so IsVisible and the font
            // values reflect the current language.
            c.Language=language; LocalizeMain(); Apply(); this.UpdateLayout();
            Require(emptyHelp.Children.OfType<TextBlock>().Count()==2 && emptyHelp.IsVisible,"localized empty help has two plain text rows");
            Require(!emptyHelp.Children.OfType<Grid>().Any() && empty.FontWeight==FontWeights.Bold,"empty heading is bold and preview buttons removed");
            foreach(var help in emptyHelp.Children.OfType<TextBlock>()) Require(help.FontSize==empty.FontSize && ((SolidColorBrush)help.Foreground).Color==((SolidColorBrush)SettingsMutedBrush()).Color,"help size matches heading and color matches settings");
            // Preview images are saved for two of the languages only.
            if(language=="en" || language=="zh-TW") { string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview"); Directory.CreateDirectory(dir); Render(this,Path.Combine(dir,"empty-help-"+language+".png")); }
        }
        // Adding one message must hide the help.
        Add("chat.txt","[12:00] Alice: New message",null); this.UpdateLayout(); Require(!emptyHelp.IsVisible,"help disappears once messages arrive");
        // Returns to the empty view but locked: the locked state must win and keep the help
        // collapsed.
        messages.Children.Clear(); lastBody=null; empty.Visibility=Visibility.Visible; licenseRequired=true; licenseUnlocked=false; Apply();
        Require(emptyHelp.Visibility==Visibility.Collapsed,"logging help does not replace locked state");
        // Restores the folder, language and license flags, then re-localizes and reapplies so the
        // window matches its pre-test state.
        c.Folder=originalFolder; c.Language=originalLanguage; licenseRequired=originalRequired; licenseUnlocked=originalUnlocked; LocalizeMain(); Apply();
    }
}
