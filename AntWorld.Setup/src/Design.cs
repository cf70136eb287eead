/*
 * Holds the shared look of the setup UI: the design frame size, the palette and its brushes, and
 * two font families. It also provides factories for frozen asset images, wrapped text blocks and
 * template-styled buttons. ArtworkScene and TrailProgress draw with these values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace AntWorld.Setup;

internal static class Design
{
    /// <summary>
    /// These are logical frame units, and ArtworkScene clips its drawing to this size.
    /// </summary>
    internal const double Width = 1160, Height = 740;
    internal static readonly Color Cream = Color.FromRgb(255, 245, 219), Gold = Color.FromRgb(255, 202, 82), Ink = Color.FromRgb(48, 34, 19), Green = Color.FromRgb(180, 216, 108);
    internal static readonly Brush CreamBrush = new SolidColorBrush(Cream), GoldBrush = new SolidColorBrush(Gold), InkBrush = new SolidColorBrush(Ink), SoftBrush = new SolidColorBrush(Color.FromRgb(219,228,203));
    /// <summary>
    /// Display is looked up inside the application's Assets folder through a pack URI base and a
    /// #family reference. Body is requested by system font name.
    /// </summary>
    internal static readonly FontFamily Display = new(new Uri("pack://application:,,,/"), "./Assets/#Chewy"), Body = new("Segoe UI");

    /// <summary>
    /// The image is read from the application's Assets folder. BeginInit and EndInit bracket the
    /// setup. OnLoad reads the whole image at EndInit, and Freeze makes it immutable, so it can be
    /// shared.
    /// </summary>
    internal static BitmapImage Image(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri("pack://application:,,,/Assets/" + name);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A null brush falls back to Cream. BlockLineHeight forces every line to the given height:
    /// 1.04 × size for the display font and 1.5 × size for body text, so size 20 body text gets 30
    /// px lines.
    /// </summary>
    internal static TextBlock Text(string text, double size, Brush? brush = null, bool display = false) =>
        new() { Text = text, FontSize = size, Foreground = brush ?? CreamBrush, FontFamily = display ? Design.Display : Body, TextWrapping = TextWrapping.Wrap, LineHeight = size * (display ? 1.04 : 1.5), LineStackingStrategy = LineStackingStrategy.BlockLineHeight };

    internal static Button Button(string label, RoutedEventHandler click, bool primary = false)
    {
        // The Shadow border sits 5 px below Face. Hover dims Face and drops the shadow to 8 px,
        // pressing hides the shadow, keyboard focus gives a 3 px white border, and disabling fades
        // the whole control. The template is parsed again for each button.
        const string template = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>
              <Grid RenderTransformOrigin='0.5,0.5'>
                <Grid.RenderTransform><TranslateTransform Y='0'/></Grid.RenderTransform>
                <Border Name='Shadow' CornerRadius='17' Background='#40201209' Margin='0,5,0,-5'/>
                <Border Name='Face' CornerRadius='17' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1.5'>
                  <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/>
                </Border>
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'>
                  <Setter TargetName='Face' Property='Opacity' Value='0.91'/>
                  <Setter TargetName='Shadow' Property='Margin' Value='0,8,0,-8'/>
                </Trigger>
                <Trigger Property='IsPressed' Value='True'><Setter TargetName='Shadow' Property='Opacity' Value='0'/><Setter TargetName='Face' Property='Opacity' Value='0.8'/></Trigger>
                <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Face' Property='BorderBrush' Value='#FFFFFFFF'/><Setter TargetName='Face' Property='BorderThickness' Value='3'/></Trigger>
                <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>";
        // A primary button gets the display font, a gold fill, dark text and a larger size. Other
        // buttons get a nearly clear cream fill and cream text.
        var button = new Button { Content = label, FontFamily = primary ? Design.Display : Body, FontSize = primary ? 24 : 14, FontWeight = primary ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = primary ? InkBrush : CreamBrush, Background = primary ? GoldBrush : new SolidColorBrush(Color.FromArgb(18,255,245,219)), BorderBrush = primary ? new SolidColorBrush(Color.FromRgb(255,224,141)) : new SolidColorBrush(Color.FromArgb(65,255,245,219)),
            Padding = new Thickness(primary ? 28 : 20, primary ? 15 : 12, primary ? 28 : 20, primary ? 15 : 12), Cursor = System.Windows.Input.Cursors.Hand, Template = (ControlTemplate)XamlReader.Parse(template), HorizontalAlignment = HorizontalAlignment.Left, MinHeight = primary ? 60 : 42 };
        // The label is also exposed as the automation name for assistive tools.
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        button.Click += click;
        // The hover lift is added only when the system client-area animation setting is on.
        if (SystemParameters.ClientAreaAnimation)
        {
            var lift = new TranslateTransform(); button.RenderTransform = lift;
            // Each BeginAnimation replaces the running one and starts from the current value, so a
            // quick enter and leave reverses the lift smoothly.
            button.MouseEnter += (_, _) => lift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-3, TimeSpan.FromMilliseconds(170)));
            button.MouseLeave += (_, _) => lift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(190)));
        }
        return button;
    }
}
