/*
 * Runs a scripted end-to-end check of the overlay on a 250 ms dispatcher timer, where each tick
 * advances a step counter and only a few step numbers do work. Ticks in between do nothing and
 * give the log watcher and the collapse timer time to react. Step 1 checks message filtering and
 * writes log files. Step 3 checks that those files became messages and checks resizing. Steps 8 to
 * 10 check the collapse icon, hover, settings, translations and config persistence, then write a
 * pass line. Any exception writes a failure line, stops the timer, closes the window and sets a
 * non-zero exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

public partial class Overlay : Window {
  /// <summary>
  /// Kept as a field so both the pass path and the failure path can stop the timer from inside its
  /// own Tick handler.
  /// </summary>
  System.Windows.Threading.DispatcherTimer selfTestTimer;
  void TimedSelfTest() {
    string dir = AppDomain.CurrentDomain.BaseDirectory;
    selfTestTimer = new System.Windows.Threading.DispatcherTimer();
    selfTestTimer.Interval = TimeSpan.FromMilliseconds(250);
    // The counter is captured by the Tick delegate, so it lives across ticks; step 2 and steps 4
    // to 7 fall through to the else branch and do nothing.
    int step = 0;
    selfTestTimer.Tick += delegate {
      step++;
      try {
        if (step == 1) {
	          // All four notice filters are switched on before the checks, so each of the next
	          // four lines must be rejected by AcceptMessage.
	          c.FilterDeclined = c.FilterInventory = c.FilterReceived = c.FilterPaid = true;
	          Require(!AcceptMessage(ChatLine.Parse("[04:12] [Second Life: You paid Nina (harbor.sample) L$90.]","chat.txt")),"payment filter");
	          Require(!AcceptMessage(ChatLine.Parse("[03:24] [Second Life: Kito (demouser) paid you L$399.]","chat.txt")),"receipt filter");
	          Require(!AcceptMessage(ChatLine.Parse("[04:12] Second Life: Mailer owned by secondlife:///app/agent/uuid/about gave you <nolink>gift</nolink>","chat.txt")),"gift filter");
	          Require(!AcceptMessage(ChatLine.Parse("[04:12] Second Life: You decline office from Mailer.","chat.txt")),"declined filter");
	          c.FilterOnline = true;
	          // The online filter must hide presence notices in the nearby log, in an IM log and
	          // in the bracketed system form, while a named speaker's line that only mentions
	          // online or offline stays.
	          Require(!AcceptMessage(ChatLine.Parse("[10:51] sampleresident is online.","chat.txt")),"online notice hidden");
	          Require(!AcceptMessage(ChatLine.Parse("[10:51] sampleresident is offline.","Alice.txt")),"offline notice hidden from IM log");
	          Require(!AcceptMessage(ChatLine.Parse("[10:51] [Second Life: sampleresident is offline.]","chat.txt")),"wrapped offline notice hidden");
	          Require(AcceptMessage(ChatLine.Parse("[10:51] Alice: Bob is online.","chat.txt")),"ordinary chat mentioning online retained");
	          Require(AcceptMessage(ChatLine.Parse("[10:51] Alice: is offline.","Alice.txt")),"IM speaker text retained");
	          c.FilterOnline = false;
	          // With the filter off, the same presence line must pass again, which shows the
	          // rejection depends on the setting.
	          Require(AcceptMessage(ChatLine.Parse("[10:51] sampleresident is online.","chat.txt")),"notice visible when filter disabled");
	          ColorHexTest();
	          // A "left chat range" line is dropped whether or not a colon follows the name, but a
	          // longer sentence containing the phrase is kept.
	          Require(!AcceptMessage(ChatLine.Parse("[04:02] Maya: left chat range.","chat.txt")),"named range notice filtered");
	          Require(AcceptMessage(ChatLine.Parse("[04:02] Maya: I left chat range yesterday.","chat.txt")),"ordinary chat retained");
	          Require(!AcceptMessage(ChatLine.Parse("[04:02] Maya left chat range.","chat.txt")),"range notice filtered");
	          Require(!AcceptMessage(ChatLine.Parse("[04:02] Second Life: Teleport completed from https://maps.secondlife.com/secondlife/test/1/2/3","chat.txt")),"teleport notice filtered");
	          // Only parsed lines were tested so far, so the message list must still be empty;
	          // entries already in the logs must not have been replayed.
	          Require(messages.Children.Count == 0, "no history replay");
	          // Appending to the nearby log and creating an IM file and a group-named file should
	          // yield three new messages by step 3, half a second later.
	          File.AppendAllText(Path.Combine(dir,"chat.txt"),"[2026/10/05 14:10] Alice: nearby live\n");
        File.WriteAllText(Path.Combine(dir,"sampleresident-2026-10.txt"),"[02:33] sampleresident: 測試\n");
        File.WriteAllText(Path.Combine(dir,"Uh oh (group)-2026-10.txt"),"[02:33] sampleresident: 測試\n");
      } else if (step == 3) {
        // Three children means one each for the nearby line, the IM file and the group file.
        Require(messages.Children.Count == 3, "nearby IM and group arrive");
        StackPanel item = (StackPanel)messages.Children[0];
        // The first child of each item is a DockPanel header with two children, the source tag and
        // a second element.
        Require(((DockPanel)item.Children[0]).Children.Count == 2, "source tag restored");
        c.FontSize = 14; c.Spacing = 14;
        // Apply must push the new size and spacing onto items already shown: font 14 on the text
        // block and 14 as the bottom margin.
        Apply();
        Require(((TextBlock)item.Children[1]).FontSize == 14 && item.Margin.Bottom == 14, "text defaults");
        TestResize();
	      } else {
	        if (step == 8) {
	          // By step 8 (about two seconds in) the window must have collapsed into the bubble,
	          // whose width must be within half a pixel of 41.58. The long message records the
	          // state to help find a failure.
	          Require(collapsed && !IsVisible && bubble.IsVisible && Math.Abs(bubble.Width-41.58)<.51,
	            "small icon after timer: collapsed=" + collapsed + ", visible=" + IsVisible +
	            ", bubble=" + (bubble == null ? "null" : bubble.IsVisible + " width=" + bubble.Width) +
	            ", transitioning=" + transitioning + ", elapsed=" + (DateTime.UtcNow-last).TotalSeconds);
	          Border body = (Border)bubble.Content;
	          // A left-button preview press on the bubble body must not expand the overlay.
	          body.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=Mouse.PreviewMouseDownEvent});
	          Require(collapsed,"icon click does nothing");
	          // A mouse-enter on the bubble body must show the main window and hide the bubble.
	          body.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice,Environment.TickCount){RoutedEvent=Mouse.MouseEnterEvent});
	          Require(IsVisible && !bubble.IsVisible,"hover expansion");
	          // Dating the pointer-leave one second back lets UpdateVisibility treat the pointer
	          // as gone long enough, so step 9 expects the window collapsed again.
	          pointerLeft = DateTime.UtcNow.AddSeconds(-1);
	          UpdateVisibility();
	        } else if (step == 9) {
	          Require(collapsed,"leave recollapses");
	          // A new nearby line appended while collapsed should expand the window by step 10 and
	          // make the fourth message.
	          File.AppendAllText(Path.Combine(dir,"chat.txt"),"[14:12] Alice: new arrival\n");
	        } else if (step == 10) {
	          Require(IsVisible && !collapsed && messages.Children.Count == 4, "new message restores");
	          // Seconds of 0 must keep the overlay visible even though the last message is two
	          // minutes old and the pointer left a minute ago.
	          c.Seconds = 0;
	          last = DateTime.UtcNow.AddMinutes(-2);
	          pointerLeft = DateTime.UtcNow.AddMinutes(-1);
	          UpdateVisibility();
	          Require(IsVisible, "always visible");
	          OpenSettings();
	          Require(settings.Title == "Chat Overlay Settings","English default");
	          StackPanel sp=(StackPanel)settingsScroll.Content;
	          // The settings page is a StackPanel of cards. Each child is a Border, so its Child
	          // is the card's inner panel, and index 3 holds the timing controls.
	          StackPanel timed=(StackPanel)((Border)sp.Children[3]).Child;
	          UniformGrid timeGrid=timed.Children.OfType<UniformGrid>().Single();
	          Require(timeGrid.Children.Count==4,"three presets plus custom seconds field");
	          TextBox custom=(TextBox)((Grid)timeGrid.Children[3]).Children[0];
	          custom.Text="45";
	          // The custom seconds value is committed only on lost keyboard focus, so the test
	          // raises that event instead of relying on typing.
	          custom.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice,Environment.TickCount,custom,null){RoutedEvent=Keyboard.LostKeyboardFocusEvent});
	          Require(c.Seconds==45,"custom seconds committed");
	          custom.Text="-2";
	          custom.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice,Environment.TickCount,custom,null){RoutedEvent=Keyboard.LostKeyboardFocusEvent});
	          // A negative entry is rejected and the previous 45 stays.
	          Require(c.Seconds==45,"invalid seconds do not change timer");
	          ((Button)timeGrid.Children[1]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
	          // The second preset button sets 5 seconds and clears the custom field.
	          Require(c.Seconds==5 && custom.Text=="","preset replaces custom value");
	          custom.Text="73";
	          custom.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice,Environment.TickCount,custom,null){RoutedEvent=Keyboard.LostKeyboardFocusEvent});
	          Save(); Load(); Require(c.Seconds==73,"custom seconds persist");
	          // With a license required and already unlocked, the rebuilt folder card (page index
	          // 1) must not show the account-choice instruction.
	          c.Seconds=0; licenseRequired=true; licenseUnlocked=true; BuildSettings();
	          StackPanel page=(StackPanel)settingsScroll.Content;
	          foreach (object child in ((StackPanel)((Border)page.Children[1]).Child).Children) {
	            TextBlock line = child as TextBlock;
	            Require(line == null || !line.Text.Contains("Choose your account"),"unlocked folder instruction removed");
	          }
	          licenseRequired=false; BuildSettings();
          // The settings panel background must be fully opaque (alpha 255) whatever the overlay's
          // own transparency.
          Require(((SolidColorBrush)((Border)settings.Content).Background).Color.A==255,"opaque settings regardless of overlay transparency");
          c.Language="zh-TW"; LocalizeMain(); BuildSettings();
          Require(settings.Title=="Chat Overlay 設定","Chinese option");
          c.Language="ja"; LocalizeMain(); BuildSettings();
          // The expected strings compare the title and one looked-up label against the translation
          // for each language.
          Require(settings.Title=="Chat Overlay 設定" && T("文字大小","Font size")=="文字サイズ","Japanese translation");
          c.Language="ko"; LocalizeMain(); BuildSettings();
          Require(settings.Title=="Chat Overlay 설정" && T("文字大小","Font size")=="글자 크기","Korean translation");
          c.Language="pt-BR"; LocalizeMain(); BuildSettings();
          Require(T("文字大小","Font size")=="Tamanho da fonte","Portuguese translation");
          Save(); Load();
          Require(c.Language=="pt-BR","Portuguese persistence");
          // Removing the GroupNotice attribute from the saved file imitates an older config. Load
          // must then turn on GroupNotice because Group is set.
          XDocument legacy=XDocument.Load(configPath);
          legacy.Root.Attribute("GroupNotice").Remove();
          legacy.Save(configPath);
          Load();
          Require(c.Group && c.GroupNotice,"old Group selection migrates to chat and notices");
          c.GroupNotice=false;
          Save();
          Load();
          Require(c.Group && !c.GroupNotice,"group options persist independently");
          c.Language="de"; LocalizeMain(); BuildSettings();
          Require(T("文字大小","Font size")=="Schriftgröße","German translation");
          Save(); Load();
          Require(c.Language=="de","German persistence");
          // The language is set before closing settings, so the later Save stores it. A limit of 1
          // must trim the list at once, not on the next message.
          c.Language="zh-TW"; settings.Close(); c.MessageLimit=1; TrimMessages();
          Require(messages.Children.Count==1,"message limit trims immediately");
          // Changing the language in memory after Save shows that Load restores the saved value.
          CheckRegion(); Save(); c.Language="en"; Load();
          Require(c.Language=="zh-TW","saved language retained after migration");
          File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","integration-result.txt"),"PASS: nearby, IM and group, source tags, 14 font/spacing, corner resize, 41.58px icon background, click ignored, hover expands, leaving collapses, new arrival, always visible, six language settings, persistence, rounded blur mask");
          selfTestTimer.Stop(); Close();
        }
      }
      } catch (Exception ex) {
        // Any exception from any step ends up here, so the result file holds either the pass line
        // or the failure text, never both from one run.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-fixtures","integration-result.txt"),"FAIL: "+ex);
        selfTestTimer.Stop(); Close(); Environment.ExitCode=1;
      }
    };
  }
}
