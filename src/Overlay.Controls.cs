/*
 * Builds the settings window's content and holds the colour and name helpers it relies on.
 * BuildSettings lays out a header and a stack of cards inside a scroll viewer. Each control writes
 * straight into the settings object c and then calls some mix of Apply, PruneHidden, TrimMessages
 * and Changed. A language change rebuilds the whole content by calling BuildSettings again. Colour
 * pickers convert between Color and hue/saturation/brightness through ColorHsb and Hsb and drive
 * three gradient sliders. The static name helpers turn transcript file names and conversation
 * names into display labels and lowercase lookup keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

partial class Overlay {
 /// <summary>
 /// Can be called again while the window is open: it replaces settings.Content, so every control
 /// and closure from an earlier build is dropped and rebuilt from the current values in c.
 /// </summary>
 void BuildSettings(){
  settings.Title=T("Chat Overlay 設定","Chat Overlay Settings");var shell=new Border{CornerRadius=new CornerRadius(0),Background=Ui.Paper,Padding=new Thickness(23)};settings.Content=shell;
  var root=new Grid();root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});root.RowDefinitions.Add(new RowDefinition());shell.Child=root;
  // The header acts as the drag handle for moving the window; DragMove is only called while the
  // left button is actually pressed.
  var header=new DockPanel{Background=Brushes.Transparent,Cursor=System.Windows.Input.Cursors.SizeAll,Margin=new Thickness(0,0,0,20)};header.MouseLeftButtonDown+=(s,e)=>{if(e.ButtonState==System.Windows.Input.MouseButtonState.Pressed)settings.DragMove();};
  var done=Ui.Button(T("完成","Done"),()=>settings.Close());DockPanel.SetDock(done,Dock.Right);header.Children.Add(done);
  var titles=new StackPanel{IsHitTestVisible=false};titles.Children.Add(Ui.Text(T("偏好設定","Preferences"),24,Ui.Ink));header.Children.Add(titles);root.Children.Add(header);
  var panel=new StackPanel{Margin=new Thickness(2,2,12,2)};settingsScroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetRow(settingsScroll,1);root.Children.Add(settingsScroll);
  var languageCard=Ui.Card(panel,T("語系","Language"),"");var languages=new UniformGrid{Columns=2,Margin=new Thickness(0,10,0,0)};languageCard.Children.Add(languages);
  // Choosing the language already in use does nothing. Any other choice relocalises the main
  // window and rebuilds this panel, so every label here is recreated in the new language.
  Action<string> changeLanguage=code=>{if(c.Language==code)return;c.Language=code;LocalizeMain();BuildSettings();Changed();};
  foreach(var x in new[]{new[]{"zh-TW","繁體中文"},new[]{"en","English"},new[]{"ja","日本語"},new[]{"ko","한국어"},new[]{"pt-BR","Português (Brasil)"},new[]{"de","Deutsch"}}){string code=x[0];var button=Ui.Button(x[1],()=>changeLanguage(code));button.Margin=new Thickness(2);languages.Children.Add(button);MarkSelected(button,c.Language==code);}
  // When BuildLicenseSettings reports that it took over the panel, only the About card follows and
  // none of the folder, message, display or colour cards are built.
  if(BuildLicenseSettings(panel)){AboutCard(panel);ApplySettingsTheme();return;}
  var sources=Ui.Card(panel,T("聊天紀錄資料夾","Chat log folder"),"");
  // The help line is left out only when a licence is required and already unlocked.
  if(!licenseRequired||!licenseUnlocked){var help=Ui.Text("• "+T("選擇帳號的聊天紀錄資料夾，選取後立即生效。","Choose your account's chat log folder. Changes apply immediately."),11,Ui.Muted);help.Margin=new Thickness(0,4,0,5);sources.Children.Add(help);}
  FolderTips(sources,licenseRequired);
  var pathText=Ui.Text(string.IsNullOrEmpty(c.Folder)?T("尚未選擇資料夾","No folder selected"):c.Folder,11,Ui.Muted);pathText.VerticalAlignment=VerticalAlignment.Center;var browse=Ui.Button("",ChooseLogFolder);
  var folderContent=new Grid();folderContent.ColumnDefinitions.Add(new ColumnDefinition());folderContent.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});folderContent.Children.Add(pathText);
  // The check mark inside the folder button shows only when a licence is required, it is unlocked,
  // and the chosen folder passes LicenseAccess.IsAccountFolder.
  var licenseCheck=new System.Windows.Shapes.Path{Data=Geometry.Parse("M0,6 L4,10 L13,0"),Stroke=Brushes.White,StrokeThickness=2.5,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Width=15,Height=13,Margin=new Thickness(10,0,2,0),VerticalAlignment=VerticalAlignment.Center,Visibility=licenseRequired&&licenseUnlocked&&LicenseAccess.IsAccountFolder(c.Folder)?Visibility.Visible:Visibility.Collapsed};
  AutomationProperties.SetName(licenseCheck,T("授權已啟用（離線）","License active (offline)"));
  Grid.SetColumn(licenseCheck,1);folderContent.Children.Add(licenseCheck);browse.Content=folderContent;browse.HorizontalContentAlignment=HorizontalAlignment.Stretch;browse.Padding=new Thickness(10);browse.Margin=new Thickness(0,12,0,0);browse.ToolTip=T("選擇資料夾","Choose folder");AutomationProperties.SetName(browse,(string)browse.ToolTip);sources.Children.Add(browse);
  // sourceHint is kept in a field so that UpdateSourceHint can refresh it later; it is filled once
  // here.
  sourceHint=Ui.Text("",11,Ui.Muted);sourceHint.Margin=new Thickness(0,8,0,0);sources.Children.Add(sourceHint);UpdateSourceHint();
  var message=Ui.Card(panel,T("訊息與通知","Messages and notices"),"");var nearbyTip=Ui.Text("• "+T("請在 SL viewer Preferences → Privacy → Logs & Transcripts 必須開啟 Save nearby chat transcript，才能讀取附近聊天。","For Nearby Chat, you must enable Save nearby chat transcript in SL viewer Preferences → Privacy → Logs & Transcripts."),11,Ui.Muted);nearbyTip.Margin=new Thickness(0,4,0,5);RequiredHint(nearbyTip,T("必須開啟","must enable"));PreviewHint(message,nearbyTip,true);var privateTip=Ui.Text("• "+T("IM／群組需要在 SL viewer Preferences → Privacy → Logs & Transcripts 必須設定 Save 為 Log and transcripts。","For IM / Group, you must set SL viewer Preferences → Privacy → Logs & Transcripts → Save to Log and transcripts."),11,Ui.Muted);privateTip.Margin=new Thickness(0,0,0,10);RequiredHint(privateTip,T("必須設定","must set"));PreviewHint(message,privateTip,false);
  // Each source toggle calls PruneHidden before Changed, so that messages from a source that has
  // just been switched off are dealt with straight away.
  SourceOption(message,"Nearby Chat",c.Nearby,v=>{c.Nearby=v;PruneHidden();Changed();});SourceOption(message,"Multi",c.Multi,v=>{c.Multi=v;PruneHidden();Changed();});SourceOption(message,"IM",c.IM,v=>{c.IM=v;PruneHidden();Changed();});SourceOption(message,"Group Chat",c.Group,v=>{c.Group=v;PruneHidden();Changed();});SourceOption(message,"Group Notice",c.GroupNotice,v=>{c.GroupNotice=v;PruneHidden();Changed();});
  // The divider's colour is bound to the window's Foreground, so it follows whatever text colour
  // the theme sets.
  var noticeDivider=new Border{Height=1,Opacity=.25,Margin=new Thickness(0,12,0,6)};noticeDivider.SetBinding(Border.BackgroundProperty,new System.Windows.Data.Binding("Foreground"){Source=settings});message.Children.Add(noticeDivider);
  Ui.Check(message,T("隱藏登入／登出通知","Hide login / logout notices"),c.FilterOnline,v=>{c.FilterOnline=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏傳送地圖完成的通知","Hide teleport completion notices"),c.FilterTeleport,v=>{c.FilterTeleport=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏聊天／繪製範圍進出通知","Hide chat range / draw distance notices"),c.FilterRange,v=>{c.FilterRange=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏付款通知","Hide outgoing payment notices"),c.FilterPaid,v=>{c.FilterPaid=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏收款通知","Hide incoming payment notices"),c.FilterReceived,v=>{c.FilterReceived=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏分享物品通知","Hide sharing items notice"),c.FilterSharing,v=>{c.FilterSharing=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏收到物品通知","Hide received item notices"),c.FilterInventory,v=>{c.FilterInventory=v;PruneHidden();Changed();});Ui.Check(message,T("隱藏拒收物品通知","Hide declined item notices"),c.FilterDeclined,v=>{c.FilterDeclined=v;PruneHidden();Changed();});
  var display=Ui.Card(panel,T("顯示方式","Display"),T("逾時淡出並收合。","Timed messages fade into an icon."));var timeGrid=new UniformGrid{Columns=4,Margin=new Thickness(0,0,0,2)};display.Children.Add(timeGrid);var timeButtons=new List<Button>();
  // The custom box is pre-filled only for a positive value other than the presets 0, 5 and 10. The
  // placeholder is hidden while the box has keyboard focus or holds text.
  var seconds=new[]{0,5,10};var timeLabels=new[]{T("一直顯示","Always"),T("5 秒","5 sec"),T("10 秒","10 sec")};var custom=new TextBox{Text=c.Seconds>0&&c.Seconds!=5&&c.Seconds!=10?c.Seconds.ToString(CultureInfo.InvariantCulture):"",MaxLength=10,Padding=new Thickness(8,5,8,5),Margin=new Thickness(2),VerticalContentAlignment=VerticalAlignment.Center,HorizontalContentAlignment=HorizontalAlignment.Center,ToolTip=T("自訂秒數","Custom sec")};AutomationProperties.SetName(custom,T("自訂秒數","Custom sec"));var customHost=new Grid();customHost.Children.Add(custom);var placeholder=Ui.Text(T("自訂秒數","Custom sec"),12,Ui.Muted);placeholder.Tag="InputPlaceholder";placeholder.Foreground=Ui.Ink;placeholder.Opacity=.65;placeholder.IsHitTestVisible=false;placeholder.HorizontalAlignment=HorizontalAlignment.Center;placeholder.VerticalAlignment=VerticalAlignment.Center;customHost.Children.Add(placeholder);Action placeholderState=()=>placeholder.Visibility=custom.IsKeyboardFocusWithin||!string.IsNullOrEmpty(custom.Text)?Visibility.Collapsed:Visibility.Visible;custom.TextChanged+=(s,e)=>placeholderState();custom.IsKeyboardFocusWithinChanged+=(s,e)=>placeholderState();placeholderState();
  var secondsError=Ui.Text(T("請輸入正整數秒數。","Enter a positive whole number of seconds."),11,Ui.Muted);secondsError.Visibility=System.Windows.Visibility.Collapsed;display.Children.Add(secondsError);
  // Highlights the preset whose value equals c.Seconds. With a custom value such as 12, no preset
  // matches and all three buttons are drawn unselected.
  Action markTimes=delegate{
   for(int m=0;m<seconds.Length;m++){int n=seconds[m];var b=timeButtons[m];var sel=c.Seconds==n;b.Tag=sel;b.Background=sel?new SolidColorBrush(AccentColor()):Brushes.White;b.Foreground=sel?ContrastInk(AccentColor()):Ui.Ink;}
  };
  // The loop variable is copied into index because a C# for variable is shared by every iteration.
  // Without the copy, each click would read seconds[3], past the end of the array. Choosing a
  // preset clears the custom box.
  for(int i=0;i<seconds.Length;i++){int index=i;var button=Ui.Button(timeLabels[i],()=>{c.Seconds=seconds[index];custom.Text="";markTimes();placeholderState();Apply();Changed();});button.Padding=new Thickness(4,8,4,8);button.Margin=new Thickness(2);timeButtons.Add(button);
timeGrid.Children.Add(button);}
  timeGrid.Children.Add(customHost);
  markTimes();
  Action commitSeconds=delegate{
   // A value that is non-numeric, zero, negative or beyond int range empties the box, shows the
   // error line and leaves c.Seconds unchanged. A valid entry is written back normalised, so "007"
   // becomes "7", and hides the error line, as does leaving the box empty.
   int t;if(int.TryParse(custom.Text,out t)&&t>0){secondsError.Visibility=Visibility.Collapsed;c.Seconds=t;custom.Text=t.ToString();markTimes();Apply();Changed();}else{secondsError.Visibility=custom.Text==""?Visibility.Collapsed:Visibility.Visible;custom.Text="";markTimes();Changed();}
  };
  // Enter only drops keyboard focus, and the LostKeyboardFocus handler below then commits the
  // value, so Enter and tabbing away take the same path.
  custom.KeyDown+=(s,e)=>{if(e.Key==Key.Enter)Keyboard.ClearFocus();};
  custom.LostKeyboardFocus+=delegate{commitSeconds();};
  var app=Ui.Card(panel,T("背景","Background"),"");
  // The track's corner radius of 11 matches the outer corners given to the first and last
  // swatches, so the row of ten tones reads as one rounded pill.
  var tones=new UniformGrid{Columns=10,Height=22};var track=new Border{CornerRadius=new CornerRadius(11),Child=tones,Margin=new Thickness(0,8,0,6)};app.Children.Add(track);graySwatches=new Border[10];
  // The swatch brightness steps from 100 down to 0 in ninths: y=0 gives 100, y=1 gives about 88.9
  // and y=9 gives 0. Because value is declared inside the loop, each click handler keeps its own
  // tone.
  for(int y=0;y<10;y++){var value=100-y*100.0/9;var swatch=new Border{CornerRadius=y==0?new CornerRadius(11,0,0,11):y==9?new CornerRadius(0,11,11,0):new CornerRadius(0),Background=new SolidColorBrush(Hsb(0,0,value)),BorderThickness=new Thickness(0),Cursor=System.Windows.Input.Cursors.Hand};graySwatches[y]=swatch;swatch.ToolTip=T("灰階 ","Gray ")+Math.Round(value)+"%";swatch.MouseLeftButtonDown+=(s,e)=>{c.Gray=value;MarkGrays();Apply();Changed();};tones.Children.Add(swatch);}MarkGrays();
  // The transparency slider shows 100−Alpha over 0..95, so Alpha stays between 5 and 100; a slider
  // value of 30 stores Alpha 70. The message-limit slider goes into the Display card, not this
  // one.
  Ui.Slider(app,T("透明度","Transparency"),0,95,100-c.Alpha,v=>{c.Alpha=100-v;Apply();Changed();});Ui.Slider(display,T("保留訊息數","Messages to keep"),1,30,c.MessageLimit,v=>{c.MessageLimit=(int)Math.Round(v);TrimMessages();Changed();});
  var text=Ui.Card(panel,T("文字","Text"),"");Ui.Slider(text,T("文字大小","Font size"),10,30,c.FontSize,v=>{c.FontSize=Math.Round(v);Apply();Changed();});Ui.Slider(text,T("訊息間距","Message spacing"),0,40,c.Spacing,v=>{c.Spacing=Math.Round(v);Apply();Changed();});
  // types holds the internal type keys and names their Chinese labels, matched by index. The
  // palette fills two columns, and the margins alternate so that the columns sit apart.
  var palette=new UniformGrid{Columns=2};text.Children.Add(palette);var types=new[]{"Nearby Chat","Multi","IM","Group Chat","Group Notice","Notice"};var names=new[]{"附近聊天","多人聊天","私訊","群組聊天","群組通知","系統通知"};
  for(int i=0;i<types.Length;i++){var type=types[i];var cell=new StackPanel{Margin=new Thickness(i%2==0?0:8,0,i%2==0?8:0,8)};palette.Children.Add(cell);
   // Each message colour is stored as the hex string produced by Hex. The Multi entry gets its own
   // label pair instead of names[i].
   ColorPalette(cell,type=="Multi"?T("多人聊天","Multi-Person"):T(names[i],type),MessageColor(type),v=>{SetMessageColor(type,Hex(v));Apply();Changed();});}
  // Unlike the per-type colours, the name colour is stored as three HSB numbers, NH, NS and NB,
  // split out through ColorHsb.
  var nameCell=new StackPanel{Margin=new Thickness(0,0,8,8)};palette.Children.Add(nameCell);ColorPalette(nameCell,T("人名顏色","Name color"),Hsb(c.NH,c.NS,c.NB),v=>{double h,s,b;ColorHsb(v,out h,out s,out b);c.NH=h;c.NS=s;c.NB=b;Apply();Changed();});
  // The preview goes through the same Add path as a real message, using a fixed file name and a
  // timestamp built in the transcript's bracketed form.
  panel.Children.Add(Ui.Button(T("預覽訊息","Preview message"),()=>Add("preview.txt","["+DateTime.Now.ToString("yyyy/MM/dd HH:mm",CultureInfo.InvariantCulture)+"]  Preview: "+T("你好，這是聊天外觀預覽。","Hello! This is a preview of your chat style."),null)));
  AboutCard(panel);ApplySettingsTheme();
 }
 /// <summary>
 /// Uses the same selected look as the time presets: an accent background, contrasting ink, and Tag
 /// set to the selected flag.
 /// </summary>
 void MarkSelected(Button button,bool selected){button.Tag=selected;button.Background=selected?new SolidColorBrush(AccentColor()):Brushes.White;button.Foreground=selected?ContrastInk(AccentColor()):Ui.Ink;}
 void MarkGrays(){
  if(graySwatches==null)return;
  // Maps c.Gray back to the swatch index and clamps it to 0..9. For example, Gray 88.9 gives
  // round(11.1×9/100) = 1, and Gray 50 gives round(4.5), which .NET's default midpoint-to-even
  // rounding makes 4.
  var index=(int)Math.Max(0,Math.Min(9,Math.Round((100-c.Gray)*9/100)));
  for(int y=0;y<10;y++){
   graySwatches[y].BorderThickness=new Thickness(y==index?1:0);
   // The ring is light (85) on swatches darker than 50 and dark (20) on lighter ones, so it
   // contrasts with the tone it marks.
   graySwatches[y].BorderBrush=y==index?new SolidColorBrush(Hsb(0,0,c.Gray<50?85:20)):Brushes.Transparent;
  }
 }
 void UpdateSourceHint(){
  if(sourceHint==null)return;
  // A read error takes the place of the counts entirely until it is cleared and this method runs
  // again.
  if(!string.IsNullOrEmpty(readError)){sourceHint.Text=readError;return;}
  sourceHint.Text=T("本次收到：","Received this session: ")+"Nearby "+received["Nearby Chat"]+" · Multi "+received["Multi"]+" · Group Chat "+received["Group Chat"]+" · Group Notice "+received["Group Notice"]+" · IM "+received["IM"]+"\n"+T("此處以實際新訊息判斷，不推斷 SL viewer 是否開啟紀錄。","Counts reflect arriving messages, not inferred viewer settings.");
 }
 /// <summary>
 /// RGB to hue 0..360, saturation 0..100 and brightness 0..100. Brightness is the top channel over
 /// 255, and saturation is the channel spread over the top channel.
 /// </summary>
 static void ColorHsb(Color color,out double h,out double s,out double b){
  double top=Math.Max(color.R,Math.Max(color.G,color.B));double low=Math.Min(color.R,Math.Min(color.G,color.B));double span=top-low;b=top/255*100;s=top==0?0:span/top*100;
  // Hue uses whichever channel is highest; when G and B tie for highest, the G branch is taken.
  // For #ADE6E6, top is 230, span is 57 and G is top, so h = 60×(57/57+2) = 180. C# % keeps the
  // sign, so a red hue with G below B comes out negative and is moved up by 360.
  h=span==0?0:top==color.R?60*(((color.G-color.B)/span)%6):top==color.G?60*((color.B-color.R)/span+2):60*((color.R-color.G)/span+4);if(h<0)h+=360;
 }
 /// <summary>
 /// HSB to a colour, the inverse of ColorHsb: hue 0..360, saturation and brightness 0..100. For
 /// example, (180, 24.78, 90.2) gives #ADE6E6.
 /// </summary>
 static Color Hsb(double h,double s,double b){
  // h is wrapped into 0..360 and then divided into six sectors, with f as the fraction within the
  // sector. Tracing (180, 24.78, 90.2): h=3, sector 3, f=0, v≈230.0, p≈173.0 and q=v.
  h=(h%360+360)%360/60;int sector=(int)h%6;double f=h-Math.Floor(h),v=b/100*255,p=v*(1-s/100),q=v*(1-s/100*f),t=v*(1-s/100*(1-f));
  // Each sector puts v, p and q or t into a different channel order. Sector 3 returns {p,q,v} =
  // 173, 230, 230, which matches the example.
  double[] rgb=sector==0?new[]{v,t,p}:sector==1?new[]{q,v,p}:sector==2?new[]{p,v,t}:sector==3?new[]{p,q,v}:sector==4?new[]{t,p,v}:new[]{v,p,q};
  return Color.FromRgb((byte)Math.Round(rgb[0]),(byte)Math.Round(rgb[1]),(byte)Math.Round(rgb[2]));
 }
 /// <summary>
 /// The XAML uses x:Name and x:Static, so Replace inserts the x namespace declaration before the
 /// default xmlns. The Track is named PART_Track, which is the part name a Slider template needs.
 /// The transparent repeat buttons still take clicks, and the thumb is filled from the slider's
 /// Foreground.
 /// </summary>
 Slider ColorBar(double maximum,double value){var s=new Slider{Minimum=0,Maximum=maximum,Value=value,Height=24,Margin=new Thickness(0,4,0,4),IsMoveToPointEnabled=true,Tag="HSB bar"};s.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Slider'><Grid><Border Height='22' CornerRadius='11' Background='{TemplateBinding Background}' BorderBrush='#55777777' BorderThickness='1'/><Track x:Name='PART_Track' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{TemplateBinding Value}' IsDirectionReversed='False'><Track.DecreaseRepeatButton><RepeatButton Command='{x:Static Slider.DecreaseLarge}' Opacity='0'/></Track.DecreaseRepeatButton><Track.Thumb><Thumb Width='22' Height='22'><Thumb.Template><ControlTemplate TargetType='Thumb'><Ellipse Fill='{Binding Foreground, RelativeSource={RelativeSource AncestorType=Slider}}' Stroke='#EEEEEE' StrokeThickness='2'><Ellipse.Effect><DropShadowEffect BlurRadius='2' ShadowDepth='0' Opacity='.6'/></Ellipse.Effect></Ellipse></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='{x:Static Slider.IncreaseLarge}' Opacity='0'/></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate>".Replace("xmlns='","xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns='"));return s;}
 void ColorPalette(Panel parent,string title,Color initial,Action<Color> changed){
  double h,s,b;ColorHsb(initial,out h,out s,out b);var row=new Grid{Margin=new Thickness(0,12,0,4)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});parent.Children.Add(row);
  var label=Ui.Text(title,12,Ui.Muted);if(title=="Multi-Person")label.TextWrapping=TextWrapping.NoWrap;label.VerticalAlignment=VerticalAlignment.Center;row.Children.Add(label);
  var hex=new StackPanel();Grid.SetColumn(hex,1);row.Children.Add(hex);
  // Hue runs over 0..360 and the other two bars over 0..100, so the bars hold the same ranges that
  // ColorHsb produces.
  var sliders=new StackPanel{Tag="HSB bars"};parent.Children.Add(sliders);Slider hue=ColorBar(360,h),sat=ColorBar(100,s),bri=ColorBar(100,b);sliders.Children.Add(hue);sliders.Children.Add(sat);sliders.Children.Add(bri);var updating=false;
  // The hue bar always shows the full red→yellow→green→cyan→blue→magenta→red spectrum. The
  // saturation bar runs from grey to the full hue at the current brightness, and the brightness
  // bar runs from black to the current hue and saturation at full brightness. updating stays true
  // while this runs, so a slider change or choose reached during repainting does not report a
  // colour.
  Action paint=delegate{showHex(hex);updating=true;paintBar(hue,new[]{Color.FromRgb(255,0,0),Color.FromRgb(255,255,0),Color.FromRgb(0,255,0),Color.FromRgb(0,255,255),Color.FromRgb(0,0,255),Color.FromRgb(255,0,255),Color.FromRgb(255,0,0)});paintBar(sat,new[]{Hsb(hue.Value,0,bri.Value),Hsb(hue.Value,100,bri.Value)});paintBar(bri,new[]{Colors.Black,Hsb(hue.Value,sat.Value,100)});updating=false;};
  Action choose=delegate{if(!updating)changed(Hsb(hue.Value,sat.Value,bri.Value));};
  // A typed hex value is split into HSB and pushed into the three bars. The bars are then
  // repainted and the colour is reported.
  HexInput(hex,()=>Hsb(hue.Value,sat.Value,bri.Value),v=>{ColorHsb(v,out h,out s,out b);hue.Value=h;sat.Value=s;bri.Value=b;paint();choose();});
  foreach(var slider in new[]{hue,sat,bri})slider.ValueChanged+=(sender,e)=>{if(!updating){paint();choose();}};
  paint();
  // showHex puts the current colour in the HEX box beside the bars; paintBar gives a bar its
  // gradient and paints its thumb, the slider's Foreground, in the current colour.
  void showHex(Panel box){((Panel)box.Children[0]).Children.OfType<TextBox>().Single().Text=Hex(Hsb(hue.Value,sat.Value,bri.Value));}
  // Stops are spaced evenly at i/(n−1): the seven hue colours sit at 0, 1/6, … 1, and a two-colour
  // bar gets 0 and 1.
  void paintBar(Slider bar,Color[] colours){var gradient=new LinearGradientBrush{StartPoint=new Point(0,.5),EndPoint=new Point(1,.5)};for(int i=0;i<colours.Length;i++)gradient.GradientStops.Add(new GradientStop(colours[i],i/(colours.Length-1.0)));bar.Background=gradient;bar.Foreground=new SolidColorBrush(Hsb(hue.Value,sat.Value,bri.Value));}
 }
 /// <summary>
 /// Strips leading underscores and a trailing -dddd-dd or -dddd-dd-dd suffix, turns underscores
 /// into spaces and collapses runs of spaces. For example, "__Team_Chat (group).txt" becomes "Team
 /// Chat (group)", and GroupLabel then leaves "Team Chat".
 /// </summary>
 internal static string TranscriptName(string file){string name=System.IO.Path.GetFileNameWithoutExtension(file).TrimStart('_');name=Regex.Replace(name,@"-\d{4}-\d{2}(?:-\d{2})?$","");name=Regex.Replace(name.Replace('_',' '),@"\s+"," ").Trim();return GroupLabel(name);}
 /// <summary>
 /// Null becomes an empty string. One or more trailing "(group)" markers are removed whatever their
 /// letter case.
 /// </summary>
 internal static string GroupLabel(string name){return Regex.Replace(name??"",@"(?:\s*\(group\))+\s*$","",RegexOptions.IgnoreCase).Trim();}
 /// <summary>
 /// Matched only at the start of the name and ignoring case: "multi-person chat" or "multi person
 /// chat", "ad-hoc conference hash", or any text followed by " conference " and four digits.
 /// </summary>
 internal static bool IsMultiName(string name){return Regex.IsMatch(name,@"^(?:multi[- ]person chat(?:\b|$)|ad-hoc conference hash|.+ conference \d{4})",RegexOptions.IgnoreCase);}
 /// <summary>
 /// Takes the last parenthesised part at the end of the name, so "Shown Name (abc.def)" gives
 /// "abc.def". With no such part, the name is returned unchanged.
 /// </summary>
 internal static string AccountName(string name){var match=Regex.Match(name,@"\(([^()]+)\)\s*$");return match.Success?match.Groups[1].Value:name;}
 internal static string ConversationKey(string name,string type){
  // For IM the key is built from the account name in the trailing parentheses, with dots becoming
  // spaces.
  name=(name??"").Trim().TrimStart('_');if(type=="IM")name=AccountName(name).Replace('.',' ');
  // Parentheses are not in this set, so a "(group)" marker survives until GroupLabel removes it
  // below.
  foreach(var ch in "\"'\\/?*:.<>|[]{}~")name=name.Replace(ch,'_');
  name=Regex.Replace(name.Replace('_',' '),@"\s+"," ").Trim().ToLowerInvariant();
  if(type!="IM")name=GroupLabel(name);
  // The 9 characters removed are " resident". For example, "Shown (abc.resident)" becomes "abc
  // resident" and then "abc".
  if(type=="IM"&&name.EndsWith(" resident",StringComparison.Ordinal))name=name.Substring(0,name.Length-9);
  return name;
 }
 /// <summary>
 /// Any type not listed here falls through to the Group Notice label.
 /// </summary>
 string SourceLabel(string type){return type=="Nearby Chat"?T("附近聊天","Nearby Chat"):type=="Multi"?T("多人聊天","Multi-Person Chat"):type=="IM"?T("私訊","IM"):type=="Group Chat"?T("群組聊天","Group Chat"):T("群組公告","Group Notice");}
 void SourceOption(Panel parent,string type,bool value,Action<bool> change){Ui.Check(parent,SourceLabel(type),value,change);}
}
