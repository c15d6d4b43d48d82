using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Xml.XPath;
using DialogResult=System.Windows.Forms.DialogResult;
using NotifyIcon=System.Windows.Forms.NotifyIcon;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;
using KeyEventHandler=System.Windows.Input.KeyEventHandler;
using Application=System.Windows.Application;
using Brushes=System.Windows.Media.Brushes;
using Color=System.Windows.Media.Color;
using Cursors=System.Windows.Input.Cursors;
using Button=System.Windows.Controls.Button;
using Clipboard=System.Windows.Clipboard;
using ComboBox=System.Windows.Controls.ComboBox;
using ContextMenu=System.Windows.Controls.ContextMenu;
using FontFamily=System.Windows.Media.FontFamily;
using Image=System.Windows.Controls.Image;
using MenuItem=System.Windows.Controls.MenuItem;
using MessageBox=System.Windows.MessageBox;
using Path=System.IO.Path;
using TextBox=System.Windows.Controls.TextBox;
using Timer=System.Windows.Threading.DispatcherTimer;
using ContextMenuStrip=System.Windows.Forms.ContextMenuStrip;
using ToolTip=System.Windows.Controls.ToolTip;
using ToolStripMenuItem=System.Windows.Forms.ToolStripMenuItem;

public partial class Overlay : Window {
 // Settings as loaded from configPath; the tests swap both for fixtures.
 Config c=new Config(); string configPath;
 Window settings,bubble; ScrollViewer settingsScroll,scroll; StackPanel messages,emptyHelp; Border surface; Border[] graySwatches;
 TextBlock empty,lockGlyph,sourceHint,lastBody; Button gear,close; NotifyIcon tray; Timer timer,saveTimer; AnimationClock fade;
 // Tailing state per transcript path. The watcher flags changes from its own threads, hence the concurrent set.
 FileSystemWatcher transcriptWatcher; ConcurrentDictionary<string,byte> changedTranscripts=new ConcurrentDictionary<string,byte>(StringComparer.OrdinalIgnoreCase);
 Dictionary<string,Tail> tails=new Dictionary<string,Tail>(StringComparer.OrdinalIgnoreCase);
 Dictionary<string,ChatLine> sourceHeads=new Dictionary<string,ChatLine>(StringComparer.OrdinalIgnoreCase);
 Dictionary<string,bool> sourceHidden=new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
 Dictionary<string,DateTime> activeTranscripts=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 // This session's counts, with a key for every type ChatLine.Parse gives, since Add counts without a check.
 Dictionary<string,int> received=new Dictionary<string,int>{{"Nearby Chat",0},{"Multi",0},{"IM",0},{"Group Chat",0},{"Group Notice",0},{"Notice",0}};
 Dictionary<string,DateTime> receivedAt=new Dictionary<string,DateTime>();
 Dictionary<string,System.Windows.Media.Imaging.BitmapImage> sourcePreviews=new Dictionary<string,System.Windows.Media.Imaging.BitmapImage>();
 static readonly Dictionary<string,string> Translations=MakeTranslations();
 static readonly string[] EmojiFontFallbacks={"Segoe UI Emoji","Segoe UI Symbol","Segoe UI"};
 ChatLine lastParsed; string lastLineFile,readError="",licenseStatus="";
 bool licenseRequired=LicenseAccess.Required,licenseUnlocked,collapsed,transitioning,manuallyExpanded,closing,testing,demoMode,testFirestormForeground;
 int transitionId; DateTime last=DateTime.UtcNow,pointerLeft,nextTranscriptScan,sessionStart,nameRefresh;
 internal Overlay(string configPath) {
  this.configPath=configPath; Load();
  // Title is what SingleInstance.Signal looks for. MinWidth and MinHeight are the floors Load clamps to.
  Title="SL Chat Overlay"; WindowStyle=WindowStyle.None; AllowsTransparency=true; Background=Brushes.Transparent; ResizeMode=ResizeMode.NoResize; Topmost=true; ShowInTaskbar=false; ShowActivated=false;
  Icon=IconAssets.Image(false); FontFamily=new FontFamily("Segoe UI"); MinWidth=300; MinHeight=170; Left=c.X; Top=c.Y; Width=c.W; Height=c.H;
  // The right margin keeps the header's buttons clear of the 22-pixel corner thumbs.
  var header=new Grid{Background=Brushes.Transparent,Margin=new Thickness(0,0,14,8)};
  foreach(var width in new[]{new GridLength(1,GridUnitType.Star),GridLength.Auto,GridLength.Auto,GridLength.Auto}) header.ColumnDefinitions.Add(new ColumnDefinition{Width=width});
  header.Children.Add(new TextBlock{Text="SL Chat Overlay",FontSize=13,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
  lockGlyph=new TextBlock{Text="🔒",FontSize=12,Margin=new Thickness(6,0,6,0),VerticalAlignment=VerticalAlignment.Center}; Grid.SetColumn(lockGlyph,1); header.Children.Add(lockGlyph);
  gear=HeaderButton("⚙",OpenSettings); Grid.SetColumn(gear,2); header.Children.Add(gear);
  close=HeaderButton("✕",Close); Grid.SetColumn(close,3); header.Children.Add(close);
  header.MouseLeftButtonDown+=(s,e)=>{if(e.ButtonState==MouseButtonState.Pressed)DragMove();};
  messages=new StackPanel(); scroll=new ScrollViewer{Content=messages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}; Grid.SetRow(scroll,1);
  // The help rows sit in one panel with the heading and hide with it once Add collapses empty,
  // whatever visibility BuildEmptyHelp gave them.
  empty=new TextBlock{FontSize=13,TextWrapping=TextWrapping.Wrap}; emptyHelp=new StackPanel{Margin=new Thickness(0,10,0,0)};
  var emptyState=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,6,0)}; emptyState.Children.Add(empty); emptyState.Children.Add(emptyHelp); Grid.SetRow(emptyState,1);
  emptyState.SetBinding(VisibilityProperty,new System.Windows.Data.Binding("Visibility"){Source=empty});
  var layout=new Grid(); layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); layout.RowDefinitions.Add(new RowDefinition());
  layout.Children.Add(header); layout.Children.Add(scroll); layout.Children.Add(emptyState);
  // The window's region owns the rounded corners, so the surface itself stays square.
  surface=new Border{CornerRadius=new CornerRadius(0),Padding=new Thickness(14,10,8,10),Child=layout};
  var root=new Grid(); root.Children.Add(surface); AddResizeHandles(root); Content=root;
  timer=new Timer{Interval=TimeSpan.FromMilliseconds(100)}; timer.Tick+=delegate{Tick();};
  saveTimer=new Timer{Interval=TimeSpan.FromSeconds(1)}; saveTimer.Tick+=delegate{saveTimer.Stop();Save();};
  tray=new NotifyIcon{Icon=IconAssets.TrayIcon(),Text="SL Chat Overlay",Visible=true};
  SourceInitialized+=delegate{PreventMinimize(this);ExcludeFloatingWindowFromTaskbar(this);RoundWindow(this,8);SetWindowBackdrop(this,true);};
  SizeChanged+=delegate{RoundWindow(this,8);Changed();}; LocationChanged+=delegate{Changed();};
  MouseLeave+=delegate{pointerLeft=DateTime.UtcNow;};
  Closing+=delegate{closing=true;CancelFade();timer.Stop();saveTimer.Stop();Save();if(bubble!=null)bubble.Close();if(settings!=null)settings.Close();tray.Dispose();if(transcriptWatcher!=null)transcriptWatcher.Dispose();};
  // The start trusts the licence cache only; RefreshLicense then localizes and applies the window.
  Baseline(); RefreshLicense(false); timer.Start();
 }
 private Button HeaderButton(string glyph,Action click) {
  // A bare template keeps the application's pill button style out of the header, and the glyph
  // follows the window's text colour.
  var button=new Button{Content=glyph,FontSize=14,Padding=new Thickness(6,0,6,0),Cursor=Cursors.Hand,VerticalAlignment=VerticalAlignment.Center,
   Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='Transparent' Padding='{TemplateBinding Padding}'><ContentPresenter/></Border></ControlTemplate>")};
  button.SetBinding(ForegroundProperty,new System.Windows.Data.Binding("Foreground"){Source=this});
  button.Click+=delegate{click();}; return button;
 }
 /// <summary>
 /// No arguments starts the overlay. --apply-update JOB is the copied helper's run, --update-ready
 /// JOB the replaced exe's first start, and each test flag runs one self-test mode beside the user's
 /// overlay, with its settings and results under test-fixtures and preview beside the exe.
 /// </summary>
 [STAThread]
 static int Main(string[] args) {
  string mode=args.Length>0?args[0]:"", dir=AppDomain.CurrentDomain.BaseDirectory;
  if(mode=="--apply-update"&&args.Length>1) return AutoUpdater.RunWorker(args[1]);
  var modes=new Dictionary<string,Action<Overlay>>{
   {"--timed-self-test",o=>{foreach(string old in new[]{"sampleresident-2026-10.txt","Uh oh (group)-2026-10.txt"})File.Delete(Path.Combine(dir,old));o.c.Folder=dir;o.c.Seconds=1;o.c.FilterRange=true;o.c.FilterTeleport=true;o.Baseline();o.RefreshLicense(false);o.TimedSelfTest();o.selfTestTimer.Start();}},
   {"--performance-test",o=>{o.PerformanceTest();o.Close();}},{"--popup-test",o=>o.PopupTest()},{"--license-test",o=>o.LicenseTest()},
   {"--fade-test",o=>o.FadeTest()},{"--glass-test",o=>o.GlassTest()},{"--integration-test",o=>o.IntegrationTest()},{"--export-preview",o=>o.ExportPreview()}};
  Action<Overlay> test;
  bool testMode=modes.TryGetValue(mode,out test)||mode=="--self-test";
  // Each test run starts from default settings of its own.
  if(testMode) { Directory.CreateDirectory(Path.Combine(dir,"test-fixtures")); Directory.CreateDirectory(Path.Combine(dir,"preview")); File.Delete(Path.Combine(dir,"test-fixtures","settings.xml")); }
  else { mode=""; AppStorage.MigrateLegacy(); AutoUpdater.Cleanup(); }
  if(mode=="--self-test") { try { SelfTest(); return 0; } catch(Exception) { return 1; } }
  using(var instance=new SingleInstance(mode)) {
   if(!instance.Owner) { instance.Signal(); return 0; }
   var app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose,Resources=Ui.Resources()};
   var overlay=new Overlay(testMode?Path.Combine(dir,"test-fixtures","settings.xml"):Path.Combine(AppStorage.Root,"settings.xml"));
   // A test mode starts once the window shows; any exception it throws ends the run with code 1.
   if(test!=null) { overlay.ContentRendered+=delegate{test(overlay);}; app.DispatcherUnhandledException+=(s,e)=>{e.Handled=true;app.Shutdown(1);}; }
   // The replaced exe confirms the update only once it owns the instance and its window has rendered.
   if(args.Length>1&&args[0]=="--update-ready") overlay.ContentRendered+=delegate{AutoUpdater.Acknowledge(args[1]);};
   instance.Listen(overlay);
   int code=app.Run(overlay);
   return code!=0?code:Environment.ExitCode;
  }
 }
 /// <summary>
 /// zh-TW shows the Chinese text; another language its entry in Translations, or the English.
 /// </summary>
 string T(string zh,string en) { string text; return c.Language=="zh-TW"?zh:Translations.TryGetValue(c.Language+"|"+en,out text)?text:en; }
 private static void ApplyEmojiFonts(InlineCollection inlines) {
  // The collection is copied first because runs are inserted and removed while it is walked.
  foreach(Inline item in inlines.ToArray()) {
   Span span=item as Span;
   if(span!=null) {
    ApplyEmojiFonts(span.Inlines); continue;
   }
   Run run=item as Run;
   if(run==null||string.IsNullOrEmpty(run.Text)) continue;
   string text=run.Text;
   // Each run is split into maximal stretches of emoji and non-emoji code points, and a code point
   // above 65535 spans two UTF-16 chars. For example, "hi 😀" becomes "hi " plus "😀" with the emoji
   // font list.
   for(int i=0;i<text.Length;) {
    int code=char.ConvertToUtf32(text,i);
    bool emoji=EmojiCharacter(code);
    int next=i+(code>65535?2:1);
    while(next<text.Length) {
     int nextCode=char.ConvertToUtf32(text,next);
     if(EmojiCharacter(nextCode)!=emoji) break;
     next+=nextCode>65535?2:1;
    }
    Run part=new Run(text.Substring(i,next-i));
    // Foreground is copied only when it is set locally, so inherited colours stay inherited.
    if(run.ReadLocalValue(TextElement.ForegroundProperty)!=DependencyProperty.UnsetValue)
     part.Foreground=run.Foreground;
    if(emoji)
     part.FontFamily=new FontFamily(string.Join(", ",EmojiFontFallbacks));
    inlines.InsertBefore(run,part);
    i=next;
   }
   inlines.Remove(run);
  }
 }
 /// <summary>
 /// Pictographs, emoticons, dingbats and symbols, plus the variation selector, joiner, keycap and
 /// tag marks, so a pictograph's sequence stays in one run. A keycap's base (0-9, # or *) is not
 /// among them, so "1️⃣" becomes "1" plus the marks in the emoji run.
 /// </summary>
 private static bool EmojiCharacter(int code) {
  return (code>=0x1F000&&code<=0x1FAFF)||(code>=0x2600&&code<=0x27BF)||(code>=0x2B00&&code<=0x2BFF)||(code>=0x2300&&code<=0x23FF)
   ||(code>=0xE0020&&code<=0xE007F)||code==0xFE0F||code==0x200D||code==0x20E3;
 }
 private void PaintLinks(TextBlock body,string text) {
  text=Regex.Replace(text,"</?nolink>","",RegexOptions.IgnoreCase);
  int index=0;
  string pattern="\\[(?<url>(?:secondlife://|https?://)[^\\s\\]]+)\\s+(?<label>[^\\]]+)\\]"+
                 "|(?<url>(?:https?://|secondlife://)[^\\s<>\"'。，“”]+)";
  foreach(Match match in Regex.Matches(text,pattern,RegexOptions.IgnoreCase)) {
   string raw=match.Groups["url"].Value;
   bool bracketed=match.Groups["label"].Success;
   if(!bracketed) while(raw.Length>0) {
    char last=raw[raw.Length-1];
    // Trailing chat punctuation is prose; closing brackets are trimmed only
    // when they are unbalanced within the link.
    if(".,;!，、；！？".IndexOf(last)>=0
     || (last==')' && raw.Count(x=>x==')')>raw.Count(x=>x=='('))
     || (last==']' && raw.Count(x=>x==']')>raw.Count(x=>x=='['))
     || (last=='}' && raw.Count(x=>x=='}')>raw.Count(x=>x=='{')))
     raw=raw.Substring(0,raw.Length-1); else break;
   }
   // A skipped match leaves index unchanged, so its text is shown as plain text in the next run.
   Uri uri; if(!Uri.TryCreate(raw,UriKind.Absolute,out uri)) continue;
   // Accept web links plus agent, inventory selection, group and location
   // app links; anything else stays plain text.
   Match agent=Regex.Match(raw,"^secondlife:///app/agent/(?<id>[0-9a-f-]{36})/(?:inspect|about|username|completename|displayname)$",RegexOptions.IgnoreCase);
   Match inventory=Regex.Match(raw,"^secondlife:///app/inventory/[0-9a-f-]{36}/select(?:\\?(?<query>.*))?$",RegexOptions.IgnoreCase);
   bool group=Regex.IsMatch(raw,"^secondlife:///app/group/[0-9a-f-]{36}/about$",RegexOptions.IgnoreCase);
   bool location=Regex.IsMatch(raw,"^secondlife://(?:/app/(?:teleport|worldmap)/|[^/\\s]+/)[^\\s]+$",RegexOptions.IgnoreCase);
   if(uri.Scheme!="http"&&uri.Scheme!="https"&&!agent.Success&&!location&&!inventory.Success&&!group) continue;
   // Never navigate a hostless web URI; secondlife links may have no host.
   if(uri.Scheme!="secondlife"&&string.IsNullOrEmpty(uri.Host)) continue;
   string display=bracketed?match.Groups["label"].Value:raw;
   // Unlabelled inventory links show their name parameter with '+' read as a space, so
   // name=Red+Hat%21 shows "Red Hat!". Without a name they show "Item".
   if(!bracketed&&inventory.Success) { Match named=Regex.Match(inventory.Groups["query"].Value,"(?:^|&)name=(?<name>[^&]*)",RegexOptions.IgnoreCase);
    display=named.Success?Uri.UnescapeDataString(named.Groups["name"].Value.Replace("+"," ")):"Item"; }
   if(!bracketed&&agent.Success) display=AvatarNames.Resolve(agent.Groups["id"].Value);
   // Map links show the region name and coordinates; location links get a pin.
   Match map=Regex.Match(raw,"^https?://(?:maps\\.secondlife\\.com|slurl\\.com)/secondlife/(?<region>[^\\s/]+)/(?<x>\\d+)/(?<y>\\d+)/(?<z>\\d+)/?$",RegexOptions.IgnoreCase);
   if(map.Success) {
    // For example, maps.secondlife.com/secondlife/Ahern/128/128/20 shows "📌 Ahern (128, 128, 20)".
    // A bracketed label is kept but still gets the pin.
    if(!bracketed) display=Uri.UnescapeDataString(map.Groups["region"].Value)+" ("+map.Groups["x"].Value+", "+map.Groups["y"].Value+", "+map.Groups["z"].Value+")";
    display="📌 "+display;
   } else if(location) display="📌 "+display;
   if(match.Index>index) body.Inlines.Add(new Run(text.Substring(index,match.Index-index)));
   var link=new Hyperlink(new Run(display)){NavigateUri=uri,Foreground=new SolidColorBrush(Hsb(c.NH,c.NS,c.NB)),
    TextDecorations=TextDecorations.Underline,Cursor=Cursors.Hand,ToolTip=raw};
   // Marking the event handled stops the Hyperlink's own navigation, and the shell opens the URI
   // with its registered handler.
   link.RequestNavigate+=(s,e)=>{ e.Handled=true;
    try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri){UseShellExecute=true}); }
    // A missing shell handler ends navigation quietly.
    catch(Win32Exception) { } catch(InvalidOperationException) { } };
   body.Inlines.Add(link);
   // Bare links advance only by the trimmed URL, so trimmed punctuation such as ")." is emitted as
   // plain text by the next run. Bracketed links consume the whole "[url label]".
   index=match.Index+(bracketed?match.Length:raw.Length);
  }
  if(index<text.Length) body.Inlines.Add(new Run(text.Substring(index)));
 }
 /// <summary>
 /// Repaints body from line: text in its type's colour, a lead line prefixed "Name: " in the name
 /// colour (the group for a group notice, nothing when there is no name), then the content with
 /// its links; notices use RawContent where it is set, so their links stay clickable.
 /// </summary>
 private void PaintBody(TextBlock body,ChatLine line,bool lead) {
  body.Inlines.Clear(); body.Foreground=new SolidColorBrush(MessageColor(line.Type));
  string name=line.Type=="Group Notice"?line.Conversation:line.Sender;
  if(lead&&!string.IsNullOrEmpty(name)) body.Inlines.Add(new Run(name+": "){Foreground=new SolidColorBrush(Hsb(c.NH,c.NS,c.NB))});
  PaintLinks(body,line.RawContent??line.Content??"");
  ApplyEmojiFonts(body.Inlines);
 }
 /// <summary>
 /// Children[0] is the header and Children[1] the first body. The row's tag and stamp follow the
 /// first body, and only that body is painted as the lead line.
 /// </summary>
 private void RepaintRow(StackPanel row) { var first=(ChatLine)((TextBlock)row.Children[1]).Tag; row.Tag=first; ((TextBlock)((DockPanel)row.Children[0]).Children[1]).Text=first.Stamp; for(int i=1;i<row.Children.Count;i++){var b=(TextBlock)row.Children[i];b.FontSize=c.FontSize;PaintBody(b,(ChatLine)b.Tag,i==1);} }
 /// <summary>
 /// Puts c on the window: the surface in the background colour at c.Alpha percent with white or
 /// black text by the settings window's test, every row repainted in place, the lock, the bubble,
 /// the empty-state help, the frosted backdrop and an open settings window.
 /// </summary>
 private void Apply() {
  // The background is the neutral gray of c.Gray, which the swatches set.
  c.Blur=true; c.BackgroundHex=Hex(Hsb(0,0,c.Gray));
  Color background=BackgroundColor(); background.A=(byte)Math.Round(c.Alpha*2.55); surface.Background=new SolidColorBrush(background);
  Foreground=Luminance(BackgroundColor())/2.55<50?Brushes.White:Brushes.Black;
  foreach(StackPanel row in messages.Children) { RepaintRow(row); PaintTag((Border)((DockPanel)row.Children[0]).Children[0]); }
  LayoutMessages();
  // While locked the lock shows, and the logging help stays away from the unlock prompt.
  bool locked=licenseRequired&&!licenseUnlocked; lockGlyph.Visibility=locked?Visibility.Visible:Visibility.Collapsed; emptyHelp.Visibility=locked?Visibility.Collapsed:Visibility.Visible;
  UpdateBubbleAppearance(); UpdateEmptyHelpTheme(); SetWindowBackdrop(this,true); ApplySettingsTheme();
 }
 /// <summary>
 /// Restarting the timer on every change delays the save until changes stop for one full interval.
 /// </summary>
 private void Changed() { saveTimer.Stop(); saveTimer.Start(); }
 /// <summary>
 /// Settings are activated after the overlay so that they end up in front.
 /// </summary>
 internal void BringToFront() { if(closing) return; Expand(true); Activate(); Native.SetForegroundWindow(new WindowInteropHelper(this).Handle); if(settings!=null){settings.Activate();Native.SetForegroundWindow(new WindowInteropHelper(settings).Handle);} }
 private static void ExcludeFloatingWindowFromTaskbar(Window window) {
  // The handle is zero until the window's source exists, which is why the bubble calls this from
  // SourceInitialized.
  IntPtr handle=new WindowInteropHelper(window).Handle; if(handle==IntPtr.Zero)return;
  long style=Native.GetWindowLongPtr(handle,-20).ToInt64();
  Native.SetWindowLongPtr(handle,-20,new IntPtr((style|0x80)&~0x40000));
  Native.SetWindowPos(handle,IntPtr.Zero,0,0,0,0,0x37);
 }
 /// <summary>
 /// Rounds a window's corners: the system's own rounding where it offers it and the window is not
 /// layered, otherwise a rounded window region, set again only when the window's size changed.
 /// </summary>
 private static void RoundWindow(Window window,int radius) {
  IntPtr handle=new WindowInteropHelper(window).Handle; if(handle==IntPtr.Zero)return;
  // Attribute 33 is the corner preference; 2 asks for rounded corners.
  int round=2;
  if(!window.AllowsTransparency&&Native.DwmSetWindowAttribute(handle,33,ref round,4)==0) return;
  Native.Rect bounds,current; if(!Native.GetWindowRect(handle,out bounds)) return;
  int width=bounds.Right-bounds.Left,height=bounds.Bottom-bounds.Top;
  IntPtr probe=Native.CreateRoundRectRgn(0,0,1,1,1,1);
  try { if(Native.GetWindowRgn(handle,probe)!=0&&Native.GetRgnBox(probe,out current)!=0&&Math.Abs(current.Right-width)<=1&&Math.Abs(current.Bottom-height)<=1) return; }
  finally { Native.DeleteObject(probe); }
  PresentationSource source=PresentationSource.FromVisual(window);
  double scale=source!=null&&source.CompositionTarget!=null?source.CompositionTarget.TransformToDevice.M11:1;
  int diameter=(int)Math.Round(radius*2*scale);
  // A round region comes out a pixel short on the right and bottom, hence the extra pixel.
  IntPtr region=Native.CreateRoundRectRgn(0,0,width+1,height+1,diameter,diameter);
  if(Native.SetWindowRgn(handle,region,true)==0) Native.DeleteObject(region);
 }
 /// <summary>
 /// Frosted: the frame is extended over the client area and the content behind is blurred (accent
 /// state 3, blur-behind). Otherwise the blur is turned off (state 0).
 /// </summary>
 private static void SetWindowBackdrop(Window window,bool frosted) {
  IntPtr handle=new WindowInteropHelper(window).Handle; if(handle==IntPtr.Zero)return;
  if(frosted) { var margins=new Native.Margins{Left=-1,Right=-1,Top=-1,Bottom=-1}; Native.DwmExtendFrameIntoClientArea(handle,ref margins); }
  var accent=new Native.Accent{State=frosted?3:0}; int size=System.Runtime.InteropServices.Marshal.SizeOf(accent);
  IntPtr data=System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
  try {
   System.Runtime.InteropServices.Marshal.StructureToPtr(accent,data,false);
   // Attribute 19 is the accent policy.
   var composition=new Native.Composition{Attribute=19,Data=data,Size=size}; Native.SetWindowCompositionAttribute(handle,ref composition);
  } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(data); }
 }
 /// <summary>
 /// These windows have no minimized state: a change to Minimized, from code or from the shell, is
 /// undone as soon as it is made.
 /// </summary>
 private static void PreventMinimize(Window window) {
  var state=DependencyPropertyDescriptor.FromProperty(WindowStateProperty,typeof(Window));
  EventHandler restore=delegate{ if(window.WindowState==WindowState.Minimized) window.WindowState=WindowState.Normal; };
  state.AddValueChanged(window,restore); window.Closed+=delegate{state.RemoveValueChanged(window,restore);};
 }
 private void CreateBubble() {
  if(bubble!=null) return;
  bubble=new Window(){Title="SL Chat Overlay Bubble",Width=41.58,Height=41.58,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,Background=Brushes.Transparent,Topmost=true,ShowInTaskbar=false,ShowActivated=false,Icon=IconAssets.Image(false)};
  var container=new Border(){CornerRadius=new CornerRadius(8),Background=Brushes.Transparent,Child=new Image(){Source=IconAssets.Image(true),Width=28,Height=28}};
  bubble.Content=container;
  container.MouseEnter+=(s,e)=>Expand(true);
  // Clicks on the bubble are swallowed; it expands only on hover.
  container.PreviewMouseDown+=(s,e)=>e.Handled=true;
  container.PreviewMouseUp+=(s,e)=>e.Handled=true;
  bubble.SourceInitialized+=(s,e)=>{PreventMinimize(bubble);
   ExcludeFloatingWindowFromTaskbar(bubble);
   UpdateBubbleAppearance();RoundWindow(bubble,8);};
  bubble.SizeChanged+=(s,e)=>RoundWindow(bubble,8);
  UpdateBubbleMenu();
 }
 private void UpdateBubbleAppearance() {
  if(bubble==null) return;
  Border container=bubble.Content as Border;
  // c.Alpha is read as a percentage, so 40 gives an alpha of 102 out of 255.
  if(container!=null){ Color color=BackgroundColor(); color.A=(byte)Math.Round(c.Alpha*2.55); container.Background=new SolidColorBrush(color); }
  SetWindowBackdrop(bubble,true);
 }
 private void UpdateBubbleMenu() {
  bubble.ToolTip=T("移上圖標展開聊天","Hover to expand chat");
  // The bubble has no context menu of its own; the tray icon carries the menu.
  bubble.ContextMenu=null;
 }
 private void UpdateEmptyHelpTheme() {
  if(emptyHelp==null) return;
  bool required=licenseRequired && !licenseUnlocked;
  empty.FontWeight=required?FontWeights.Normal:FontWeights.Bold;
  if(!required) empty.Foreground=SettingsMutedBrush(); else empty.ClearValue(TextBlock.ForegroundProperty);
  foreach(TextBlock line in emptyHelp.Children.OfType<TextBlock>()) { line.Foreground=SettingsMutedBrush(); line.FontSize=empty.FontSize; }
 }
 private void BuildEmptyHelp() {
  if(emptyHelp==null) return;
  emptyHelp.Children.Clear();
  TextBlock nearby=Ui.Text("• "+T("請在 SL viewer Preferences → Privacy → Logs & Transcripts 必須開啟 Save nearby chat transcript，才能讀取附近聊天。","For Nearby Chat, you must enable Save nearby chat transcript in SL viewer Preferences → Privacy → Logs & Transcripts."),13,Ui.Muted);
  nearby.Margin=new Thickness(0,0,0,8); RequiredHint(nearby,T("必須開啟","must enable")); emptyHelp.Children.Add(nearby);
  TextBlock im=Ui.Text("• "+T("IM／群組需要在 SL viewer Preferences → Privacy → Logs & Transcripts 必須設定 Save 為 Log and transcripts。","For IM / Group, you must set SL viewer Preferences → Privacy → Logs & Transcripts → Save to Log and transcripts."),13,Ui.Muted);
  RequiredHint(im,T("必須設定","must set")); emptyHelp.Children.Add(im);
  emptyHelp.Visibility=licenseRequired && !licenseUnlocked ? Visibility.Collapsed : Visibility.Visible;
  UpdateEmptyHelpTheme();
 }
 private void LocalizeMain() {
  BuildEmptyHelp(); gear.ToolTip=T("設定","Settings"); close.ToolTip=T("結束","Quit");
  AutomationProperties.SetName(gear,gear.ToolTip as string); AutomationProperties.SetName(close,close.ToolTip as string);
  empty.Text=licenseRequired && !licenseUnlocked ? T("在設定中選擇聊天紀錄資料夾以解鎖。","Choose your chat log folder in Settings to unlock.") :
   (Directory.Exists(c.Folder)?T("如果對話內容沒出現…","If chat messages do not appear…"):T("選擇聊天紀錄資料夾開始接收訊息","Choose a chat log folder to receive messages"));
  var menu=new ContextMenuStrip();
  // Dispatcher.Invoke runs the tray handlers on the window's thread.
  menu.Items.Add(T("顯示 / 設定","Show / Settings"),null,(s,a)=>this.Dispatcher.Invoke(new Action(()=>{Expand(true);OpenSettings();})));
  menu.Items.Add(T("結束","Quit"),null,(s,a)=>this.Dispatcher.Invoke(new Action(Close)));
  // The new menu is attached before the old one is disposed.
  var old=tray.ContextMenuStrip; tray.ContextMenuStrip=menu; if(old!=null) old.Dispose();
  if(bubble!=null) UpdateBubbleMenu();
 }
 private void AddResizeHandles(Grid root) {
  // Edge bits: 1 left, 2 right, 4 top, 8 bottom; four sides, then four corners.
  int[] order={1,2,4,8,5,6,9,10};
  foreach(int edges in order) {
   bool left=(edges&1)!=0,right=(edges&2)!=0,top=(edges&4)!=0,bottom=(edges&8)!=0;
   bool corner=(left||right)&&(top||bottom);
   // Side strips are inset 22 pixels at each end, leaving the 22-pixel squares at the corners to
   // the corner thumbs.
   Thumb handle=new Thumb(){Width=left||right?(corner?22:7):double.NaN,Height=top||bottom?(corner?22:7):double.NaN,
    HorizontalAlignment=left?HorizontalAlignment.Left:right?HorizontalAlignment.Right:HorizontalAlignment.Stretch,
    VerticalAlignment=top?VerticalAlignment.Top:bottom?VerticalAlignment.Bottom:VerticalAlignment.Stretch,
    Margin=corner?new Thickness(0):(left||right?new Thickness(0,22,0,22):new Thickness(22,0,22,0)),
    Cursor=corner?((left&&top)||(right&&bottom)?Cursors.SizeNWSE:Cursors.SizeNESW):(left||right?Cursors.SizeWE:Cursors.SizeNS)};
   // A Transparent background, unlike no background, is hit-testable, so the invisible thumb still
   // receives drags.
   handle.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Border Background='Transparent'/></ControlTemplate>");
   AutomationProperties.SetName(handle,"Resize "+edges);
   handle.DragDelta+=(s,e)=>ResizeFromEdges(edges,e.HorizontalChange,e.VerticalChange);
   root.Children.Add(handle);
  }
 }
 private void ResizeFromEdges(int edges,double dx,double dy) {
  double startWidth=ActualWidth>0?ActualWidth:Width,startHeight=ActualHeight>0?ActualHeight:Height,value;
  // Dragging a left or top edge moves the window by the size actually lost, so the opposite edge
  // stays put even at the minimum. With width 400, MinWidth 300 and dx 150, the width becomes 300
  // and Left grows by 100.
  if((edges&1)!=0) { value=Math.Max(MinWidth,startWidth-dx); Left+=startWidth-value; Width=value; }
  else if((edges&2)!=0) Width=Math.Max(MinWidth,startWidth+dx);
  if((edges&4)!=0) { value=Math.Max(MinHeight,startHeight-dy); Top+=startHeight-value; Height=value; }
  else if((edges&8)!=0) Height=Math.Max(MinHeight,startHeight+dy);
  Changed();
 }
 private void Collapse(bool animate=true) {
  // While a license is required and not unlocked, the overlay never collapses.
  if(licenseRequired && !licenseUnlocked) return;
  // Collapsing is refused while settings are open, during a transition or while closing.
  if(collapsed||transitioning||closing||settings!=null) return;
  manuallyExpanded=false;
  // Any later Expand bumps transitionId, so a fade that finishes after it finds a stale id and
  // leaves the window shown.
  transitioning=true; int id=transitionId=transitionId+1;
  // The bubble takes the overlay's top-left position before the overlay hides.
  CreateBubble(); bubble.Left=Left; bubble.Top=Top; Action finish=()=>{ if(id!=transitionId||!transitioning)return; transitioning=false; collapsed=true; Hide(); if(bubble!=null)bubble.Show();}; if(animate)FadeCollapse(finish);else finish();
 }
 private void Expand(bool manual=false) {
  if(closing) return;
  // The opacity animation is cleared first because a held animation would override setting Opacity
  // to 1.
  CancelFade(); transitionId++; transitioning=false; manuallyExpanded=manual; pointerLeft=DateTime.MinValue; last=DateTime.UtcNow; bool wasCollapsed=collapsed||!IsVisible; collapsed=false; if(bubble!=null)bubble.Hide(); surface.BeginAnimation(OpacityProperty,null); surface.Opacity=1; if(!IsVisible)Show();
  Apply(); if(wasCollapsed)surface.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(200)));
 }
 /// <summary>
 /// Fades the surface out and runs finish when the fade ends; a fade stopped by CancelFade never
 /// runs it.
 /// </summary>
 private void FadeCollapse(Action finish) {
  CancelFade();
  AnimationClock clock=new DoubleAnimation(surface.Opacity,0,TimeSpan.FromMilliseconds(150)).CreateClock();
  clock.Completed+=delegate{ if(fade!=clock)return; fade=null; finish(); };
  fade=clock; surface.ApplyAnimationClock(OpacityProperty,clock);
 }
 private void CancelFade() { if(fade==null)return; AnimationClock clock=fade; fade=null; clock.Controller.Stop(); surface.ApplyAnimationClock(OpacityProperty,null); }
 /// <summary>
 /// Only lines that ShouldPopup accepts reset the idle clock. The expansion is non-manual, so the
 /// idle timeout rather than pointer-leave collapses it again.
 /// </summary>
 private void OnArrival() { if(!ShouldPopup(lastParsed))return; last=DateTime.UtcNow; if(collapsed||transitioning)Expand(false); }
 /// <summary>
 /// Auto-collapse is off while settings are open or when Seconds is zero or less. A manual
 /// expansion collapses 0.6 s after the pointer leaves. Otherwise the overlay collapses once
 /// Seconds pass without a popup-worthy line while it is not hovered.
 /// </summary>
 private void UpdateVisibility() { if(licenseRequired && !licenseUnlocked) return; if(settings==null && c.Seconds>0) { bool hover=IsVisible && IsMouseOver && !testing;
  if(manuallyExpanded&&!hover&&pointerLeft!=DateTime.MinValue&&(DateTime.UtcNow-pointerLeft).TotalSeconds>.6) Collapse(true);
  else if((DateTime.UtcNow - last).TotalSeconds>=c.Seconds && !hover) Collapse(true); } } 
 private void Add(string file,string text,ChatLine known=null) {
  if(licenseRequired && !licenseUnlocked) return;
  // A line starting with a space continues the previous entry from the same file. It is appended
  // to that line's body, content and raw content, and the row is repainted. The received counts
  // are not incremented for it.
  if(text.StartsWith(" ") && lastBody!=null && lastLineFile==file) {
   lastParsed.Body=lastParsed.Body+"\n"+text.TrimStart(' ').TrimEnd('\r'); lastParsed.Content=lastParsed.Content+"\n"+text.TrimStart(' ').TrimEnd('\r'); if(lastParsed.RawContent!=null)lastParsed.RawContent=lastParsed.RawContent+"\n"+text.TrimStart(' ').TrimEnd('\r'); RepaintRow((StackPanel)lastBody.Parent); OnArrival(); scroll.ScrollToEnd();
  } else {
   ChatLine parsed=known??ChatLine.Parse(text,file);
   // Consecutive lines from one file by the same sender, with the same type, source and
   // conversation, share one row without a new header. Group notices and lines with no sender
   // always start a new row.
   if(lastBody!=null&&messages.Children.Count>0&&lastLineFile==file&&parsed.Type!="Group Notice"
    &&!string.IsNullOrEmpty(parsed.Sender)
    &&parsed.Type==lastParsed.Type
    &&parsed.SourceType==lastParsed.SourceType&&parsed.ConversationKey==lastParsed.ConversationKey
    &&parsed.Sender==lastParsed.Sender) {
    StackPanel parent=(StackPanel)lastBody.Parent;
    TextBlock continuation=new TextBlock(){Tag=parsed,TextWrapping=TextWrapping.Wrap,FontSize=c.FontSize,Margin=new Thickness(0,6,0,0)};
    PaintBody(continuation,parsed,false); parent.Children.Add(continuation);
    lastBody=continuation; lastParsed=parsed; TrimMessages(); scroll.ScrollToEnd();
    received[parsed.Type]=received[parsed.Type]+1;receivedAt[parsed.Type]=DateTime.Now;
    OnArrival(); return;
   }
   StackPanel row=new StackPanel(){Tag=parsed,Margin=new Thickness(0,0,0,c.Spacing)};
   DockPanel head=new DockPanel(){LastChildFill=true};
   head.Children.Add(new Border(){Background=new SolidColorBrush(Color.FromRgb(41,39,37)),CornerRadius=new CornerRadius(4),Padding=new Thickness(5,2,5,2),Margin=new Thickness(0,0,7,0),Child=new TextBlock(){Text=parsed.Type,Foreground=new SolidColorBrush(Color.FromRgb(239,239,239)),FontSize=10}});
   head.Children.Add(new TextBlock(){Text=parsed.Stamp,FontSize=11,Opacity=.6,VerticalAlignment=VerticalAlignment.Center});
   PaintTag((Border)head.Children[0]); row.Children.Add(head);
   var body=new TextBlock(){Tag=parsed,TextWrapping=TextWrapping.Wrap,FontSize=c.FontSize,Margin=new Thickness(0,6,0,0)}; PaintBody(body,parsed,true); row.Children.Add(body);
   messages.Children.Add(row); lastBody=body; lastLineFile=file; lastParsed=parsed; TrimMessages(); empty.Visibility=Visibility.Collapsed; scroll.ScrollToEnd();
   received[parsed.Type]=received[parsed.Type]+1;receivedAt[parsed.Type]=DateTime.Now;
   OnArrival();
  }
 }
 public static string Classify(String path) { // chat=Nearby, (group)=Group, multi-name=Multi, else IM
  string n=TranscriptName(path);
  if(Regex.IsMatch(n,"^chat$",RegexOptions.IgnoreCase)) return "Nearby Chat";
  // "(group)" is looked for in the raw file name, not in the name from TranscriptName.
  if(Path.GetFileNameWithoutExtension(path).IndexOf("(group)",StringComparison.OrdinalIgnoreCase)>=0) return "Group";
  return IsMultiName(n)?"Multi":"IM";
 }
 /// <summary>
 /// History and error files sit beside the transcripts and are never tailed.
 /// </summary>
 static bool IsTranscript(FileInfo file) => !file.Name.EndsWith("_history.txt",StringComparison.OrdinalIgnoreCase) && !file.Name.Equals("error.txt",StringComparison.OrdinalIgnoreCase);
 private void Baseline() {
  if(transcriptWatcher!=null) { transcriptWatcher.Dispose(); transcriptWatcher=null; }
  changedTranscripts.Clear(); activeTranscripts.Clear(); nextTranscriptScan=DateTime.MinValue; tails.Clear(); sourceHeads.Clear(); sourceHidden.Clear(); sessionStart=DateTime.UtcNow;
  if(!Directory.Exists(c.Folder)) return;
  // Watcher events arrive on worker threads and may fire after Baseline has replaced the watcher;
  // the ReferenceEquals check drops events from an old one.
  try { transcriptWatcher=new FileSystemWatcher(c.Folder,"*.txt"){NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite}; transcriptWatcher.Changed+=(s,e)=>{if(ReferenceEquals(transcriptWatcher,s))changedTranscripts[e.FullPath]=0;}; transcriptWatcher.Created+=(s,e)=>{if(ReferenceEquals(transcriptWatcher,s))changedTranscripts[e.FullPath]=0;};
   transcriptWatcher.Renamed+=(s,e)=>{if(ReferenceEquals(transcriptWatcher,s)){changedTranscripts[e.OldFullPath]=0;changedTranscripts[e.FullPath]=0;}}; transcriptWatcher.EnableRaisingEvents=true; } catch(IOException) { } catch(UnauthorizedAccessException) { } catch(ArgumentException) { }
  // Tails start at each file's current length, so only text appended after this call is shown and
  // existing history is not replayed.
  try { foreach(var file in new DirectoryInfo(c.Folder).GetFiles("*.txt").Where(IsTranscript)) tails[file.FullName]=new Tail{Position=file.Length}; } catch(IOException) { } catch(UnauthorizedAccessException) { }
 }
}
