/*
 * Provides the shared look and the small control builders used to put together the settings UI. A
 * XAML resource dictionary, parsed at runtime, restyles buttons, text boxes, scroll bars, check
 * boxes and sliders with rounded, softly shadowed templates. The static helpers each create one
 * control, connect its event to a caller's delegate and, where given a parent panel, append it
 * there. Card adds a bordered card to the parent but returns the inner StackPanel, so callers fill
 * that panel, and anyone walking the parent sees Border children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

internal static class Ui {
  /// <summary>
  /// Shared brushes for primary text, secondary text and the page background; every control using
  /// them refers to the same instance.
  /// </summary>
  internal static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(47,51,59));
  internal static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(121,126,137));
  internal static readonly Brush Paper = new SolidColorBrush(Color.FromRgb(239,241,245));

  /// <summary>
  /// Each call parses the XAML again and returns a new dictionary. Because the styles have no
  /// x:Key, they apply implicitly to every control of their target type within the scope where the
  /// dictionary is merged.
  /// </summary>
  internal static ResourceDictionary Resources() {
    return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
 <Style TargetType='{x:Type Button}'>
  <Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='Foreground' Value='#343842'/><Setter Property='Background' Value='#F7F8FA'/><Setter Property='BorderBrush' Value='#FFFFFF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='14,9'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Button}'>
   <Border x:Name='Shell' CornerRadius='14' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'>
    <Border.Effect><DropShadowEffect Color='#909090' BlurRadius='10' ShadowDepth='2' Opacity='.13'/></Border.Effect>
    <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
   </Border>
   <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shell' Property='Opacity' Value='.78'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='Shell' Property='Opacity' Value='.55'/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
 </Style>
 <Style TargetType='{x:Type TextBox}'>
  <Setter Property='Background' Value='#F7F8FA'/><Setter Property='Foreground' Value='#343842'/><Setter Property='BorderBrush' Value='#55FFFFFF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='CaretBrush' Value='#343842'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type TextBox}'><Border CornerRadius='14' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Padding='{TemplateBinding Padding}'><ScrollViewer x:Name='PART_ContentHost' Focusable='False' HorizontalScrollBarVisibility='Hidden' VerticalScrollBarVisibility='Hidden'/></Border></ControlTemplate></Setter.Value></Setter>
 </Style>
 <Style TargetType='{x:Type ScrollBar}'>
  <Setter Property='Width' Value='6'/><Setter Property='MinWidth' Value='0'/><Setter Property='Background' Value='Transparent'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'>
   <Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='{TemplateBinding Orientation}' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{TemplateBinding Value}' ViewportSize='{TemplateBinding ViewportSize}'>
    <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Focusable='False'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
    <Track.Thumb><Thumb MinHeight='28'><Thumb.Template><ControlTemplate><Border CornerRadius='3' Background='#809A9A9A' Margin='1,0'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
    <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Focusable='False'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
   </Track>
  </ControlTemplate></Setter.Value></Setter>
 </Style>
 <Style TargetType='{x:Type CheckBox}'>
  <Setter Property='Foreground' Value='#343842'/><Setter Property='Margin' Value='0,8,0,0'/><Setter Property='Cursor' Value='Hand'/>
  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type CheckBox}'>
   <DockPanel><Border x:Name='Box' Width='19' Height='19' CornerRadius='6' BorderBrush='#C7C7C7' BorderThickness='1' Background='#F7F8FA' Margin='0,0,10,0'><TextBlock x:Name='Mark' Text='✓' Foreground='White' FontSize='12' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/></Border><ContentPresenter VerticalAlignment='Center'/></DockPanel>
   <ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Box' Property='Background' Value='#707070'/><Setter TargetName='Box' Property='BorderBrush' Value='#707070'/><Setter TargetName='Mark' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers>
  </ControlTemplate></Setter.Value></Setter>
 </Style>
 <Style TargetType='{x:Type Slider}'>
  <Setter Property='Height' Value='26'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Slider}'>
   <Grid><Border Height='3' Background='#D8D8D8' CornerRadius='2' VerticalAlignment='Center'/>
    <Track x:Name='PART_Track' Minimum='{TemplateBinding Minimum}' Maximum='{TemplateBinding Maximum}' Value='{TemplateBinding Value}' Orientation='Horizontal'>
     <Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
     <Track.Thumb><Thumb Width='17' Height='17'><Thumb.Template><ControlTemplate><Border CornerRadius='9' Background='#FAFBFC' BorderBrush='#C5C5C5' BorderThickness='1'><Border.Effect><DropShadowEffect BlurRadius='5' ShadowDepth='1' Opacity='.16'/></Border.Effect></Border></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
     <Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
    </Track>
   </Grid>
  </ControlTemplate></Setter.Value></Setter>
 </Style>
</ResourceDictionary>");
  }

  /// <summary>
  /// The action runs on every Click and is called directly, so it must be non-null by the time the
  /// button is clicked.
  /// </summary>
  internal static Button Button(string text, Action action) {
    Button b = new Button { Content = text, Margin = new Thickness(0, 2, 0, 2) };
    b.Click += delegate { action(); };
    return b;
  }

  /// <summary>
  /// Wrapping is always on, so long labels and translated strings grow downward instead of being
  /// clipped.
  /// </summary>
  internal static TextBlock Text(string text, double size, Brush brush) {
    return new TextBlock { Text = text, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap };
  }

  /// <summary>
  /// Builds a title line at size 17 and, only when subtitle is non-empty, a smaller muted line with
  /// extra space below. It wraps them in a rounded, shadowed Border with a 16-pixel bottom margin
  /// and appends that Border to parent. The inner panel is returned so the caller can add the
  /// card's controls under the title.
  /// </summary>
  internal static StackPanel Card(Panel parent, string title, string subtitle) {
    StackPanel panel = new StackPanel();
    panel.Children.Add(Text(title, 17, Ink));
    if (!string.IsNullOrEmpty(subtitle)) {
      TextBlock sub = Text(subtitle, 11, Muted);
      sub.Margin = new Thickness(0,4,0,10);
      panel.Children.Add(sub);
    }
    Border card = new Border {
      Background = new SolidColorBrush(Color.FromRgb(246,247,249)),
      CornerRadius = new CornerRadius(18),
      BorderThickness = new Thickness(1),
      BorderBrush = Brushes.White,
      Padding = new Thickness(18),
      Margin = new Thickness(0,0,0,16),
      Child = panel,
      Effect = new DropShadowEffect { Color = Color.FromRgb(138,145,162), BlurRadius = 16, ShadowDepth = 4, Opacity = .10 }
    };
    parent.Children.Add(card);
    return panel;
  }

  /// <summary>
  /// IsChecked is set in the initializer, before the handlers are attached, so building the box
  /// does not call changed. Later checking or unchecking calls it with true or false.
  /// </summary>
  internal static CheckBox Check(Panel parent, string text, bool value, Action<bool> changed) {
    CheckBox box = new CheckBox { Content = text, IsChecked = value };
    box.Checked += delegate { changed(true); };
    box.Unchecked += delegate { changed(false); };
    parent.Children.Add(box);
    return box;
  }

  /// <summary>
  /// The label shows the rounded value, for example "Size  14" for 13.6, while changed receives the
  /// unrounded slider value. Value is set before ValueChanged is subscribed, so no callback fires
  /// during construction. IsMoveToPointEnabled makes a click on the track jump the thumb there
  /// instead of stepping toward it.
  /// </summary>
  internal static void Slider(Panel parent, string text, double min, double max, double value, Action<double> changed) {
    TextBlock label = Text(text + "  " + Math.Round(value), 12, Muted);
    label.Margin = new Thickness(0,10,0,2);
    parent.Children.Add(label);
    Slider slider = new Slider { Minimum = min, Maximum = max, Value = value, IsMoveToPointEnabled = true, SmallChange = 1 };
    slider.ValueChanged += delegate {
      // The label text is rebuilt on every change so it keeps matching the thumb, before the
      // caller is told.
      label.Text = text + "  " + Math.Round(slider.Value);
      changed(slider.Value);
    };
    parent.Children.Add(slider);
  }
}
