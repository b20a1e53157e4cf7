/*
 * Builds the application's whole look in code, in a light or a dark variant. Apply first stores
 * named colour brushes in the application resources. It then builds styles for buttons, text, text
 * inputs, password boxes, combo boxes, progress bars, check boxes, date pickers, scroll bars,
 * context menus and menu items, partly in code and partly from XAML parsed at run time. Styles
 * keyed by control type apply to every such control; the others are stored under string keys for
 * callers to pick. The static helpers below build controls that lean on these resources, so Apply
 * has to run before them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObbeRex.Frontend.Common;

public static class ProductTheme
{
    /// <summary>
    /// Each call replaces every resource it writes with a new object. Code-built setters copy the
    /// brush objects stored earlier in this same call. The parsed XAML uses DynamicResource
    /// instead, so it follows whatever brush is stored later. The order inside this method
    /// therefore matters: the brushes first, then the base button style, then the styles based on
    /// it.
    /// </summary>
    public static void Apply(global::System.Windows.Application app, bool dark)
    {
        // In each pair, the first colour is the dark-mode value and the second the light-mode
        // value. Every brush below is a new SolidColorBrush. An element that holds an old brush
        // directly keeps its old colour. An element that looks the key up through a resource
        // reference picks up the replacement.
        var page = dark ? System.Windows.Media.Color.FromRgb(0x12, 0x12, 0x14) : System.Windows.Media.Colors.White;
        var text = dark ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(0x14, 0x14, 0x16);
        var card = dark ? System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x23) : System.Windows.Media.Color.FromRgb(0xF7, 0xF7, 0xF9);
        var secondary = dark ? System.Windows.Media.Color.FromRgb(0xAC, 0xAC, 0xB3) : System.Windows.Media.Color.FromRgb(0x7E, 0x7E, 0x86);
        var outline = dark ? System.Windows.Media.Color.FromRgb(0x43, 0x43, 0x48) : System.Windows.Media.Color.FromRgb(0xDE, 0xDE, 0xE2);
        var selection = dark ? System.Windows.Media.Color.FromRgb(0x1F, 0x33, 0x4E) : System.Windows.Media.Color.FromRgb(0xE4, 0xF1, 0xFF);

        app.Resources["PageBrush"] = new System.Windows.Media.SolidColorBrush(page);
        app.Resources["TextBrush"] = new System.Windows.Media.SolidColorBrush(text);
        app.Resources["CardBrush"] = new System.Windows.Media.SolidColorBrush(card);
        app.Resources["SecondaryTextBrush"] = new System.Windows.Media.SolidColorBrush(secondary);
        app.Resources["OutlineBrush"] = new System.Windows.Media.SolidColorBrush(outline);
        app.Resources["SelectionBrush"] = new System.Windows.Media.SolidColorBrush(selection);
        // The accent is the only colour that is the same in both modes.
        app.Resources["AccentBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x30, 0x7D, 0xF5));
        // Uses the shared brushes from the library, not new ones: white on the dark page and black
        // on the light page. The scroll-bar thumb in the parsed XAML reads this key.
        app.Resources["ScrollThumbBrush"] = dark ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        // In dark mode this matches PageBrush exactly; in light mode it differs from it.
        app.Resources["GroupedPageBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x12, 0x12, 0x14) : Color.FromRgb(0xF2, 0xF2, 0xF7));
        app.Resources["GroupedCardBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x1C, 0x1C, 0x1E) : Color.FromRgb(0xFF, 0xFF, 0xFF));
        app.Resources["SegmentBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x33, 0x33, 0x36) : Color.FromRgb(0xE3, 0xE3, 0xE8));

        // Default text style.
        var textStyle = new Style(typeof(System.Windows.Controls.TextBlock));
        // Keyed by the TextBlock type, so it applies to TextBlocks with no style of their own in
        // scope. A locally set FontSize, as in the Text helper, still wins.
        textStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 16.0));
        app.Resources[typeof(System.Windows.Controls.TextBlock)] = textStyle;

        // Default pill-shaped prominent Button.
        var buttonStyle = new Style(typeof(System.Windows.Controls.Button));
        // Base look for every Button: white text on a black fill, no border, semibold 16-point
        // text. The named button styles below build on this object through BasedOn.
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.ForegroundProperty, System.Windows.Media.Brushes.White));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.BackgroundProperty, System.Windows.Media.Brushes.Black));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.BorderThicknessProperty, new System.Windows.Thickness(0.0)));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.FontSizeProperty, 16.0));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.FontWeightProperty, System.Windows.FontWeights.SemiBold));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.PaddingProperty, new System.Windows.Thickness(17.0, 10.0, 17.0, 10.0)));
        // MinHeight 44 pairs with the corner radius of 22 below. Half of 44 is 22, so a button at
        // its minimum height has fully round ends.
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.MinHeightProperty, 44.0));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.MarginProperty, new System.Windows.Thickness(0.0, 4.0, 8.0, 6.0)));
        buttonStyle.Setters.Add(new Setter(System.Windows.Controls.Button.CursorProperty, System.Windows.Input.Cursors.Hand));
        buttonStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
        // The style sets the selector, and the template's presenter binds to it. A selector set on
        // a single button therefore replaces this one.
        buttonStyle.Setters.Add(new Setter(ContentControl.ContentTemplateSelectorProperty, new ButtonTextTemplateSelector()));
        var buttonBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        buttonBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(22.0));
        // Binds four Border properties to the button properties of the same names. The ternary
        // picks the Border property from the same string that names the binding path, so each name
        // must exist on both types. A name other than the first three falls through to Padding.
        foreach (var property in new[] { "Background", "BorderBrush", "BorderThickness", "Padding" })
        {
            buttonBorder.SetBinding(
                property == "Background" ? Border.BackgroundProperty :
                property == "BorderBrush" ? Border.BorderBrushProperty :
                property == "BorderThickness" ? Border.BorderThicknessProperty : Border.PaddingProperty,
                new System.Windows.Data.Binding(property) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        }
        var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        // RecognizesAccessKey turns an underscore in string content into an access key. The two
        // alignment bindings pass the button's content alignment on to the presenter, so the
        // Center setters above centre the content by default.
        contentPresenter.SetBinding(ContentPresenter.ContentTemplateSelectorProperty, new System.Windows.Data.Binding(nameof(Button.ContentTemplateSelector)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        contentPresenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding(nameof(Button.HorizontalContentAlignment)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        contentPresenter.SetBinding(FrameworkElement.VerticalAlignmentProperty, new System.Windows.Data.Binding(nameof(Button.VerticalContentAlignment)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        buttonBorder.AppendChild(contentPresenter);
        buttonStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = buttonBorder }));
        // This implicit TextBlock style lives in the button style's resources, so it is the
        // nearest one for text inside a button. It makes that text wrap and centre. It sets no
        // font size, so the text takes the button's inherited 16.
        var wrappingText = new Style(typeof(System.Windows.Controls.TextBlock));
        wrappingText.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap));
        wrappingText.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center));
        buttonStyle.Resources[typeof(System.Windows.Controls.TextBlock)] = wrappingText;
        // Disabled buttons fade to 0.42 opacity. The combo box and combo item templates use the
        // same value, while menu items use 0.48.
        var disabledTrigger = new Trigger { Property = Control.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(Control.OpacityProperty, 0.42));
        buttonStyle.Triggers.Add(disabledTrigger);
        // The accent border appears only for keyboard focus, not for mouse clicks: it is the
        // button's focus visual, which WPF draws only when focus arrives from the keyboard, as a
        // 2-wide border over the button's own.
        var keyboardFocusBorder = new FrameworkElementFactory(typeof(Border));
        // The radius of 22 repeats the pill radius, so the focus ring follows the button's
        // outline.
        keyboardFocusBorder.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(22.0));
        // This reads AccentBrush from the resources, so the brushes above must be stored before
        // any style is built. The border keeps the brush object it was given, so calling Apply
        // again only affects controls that pick up the newly stored style.
        keyboardFocusBorder.SetValue(Border.BorderBrushProperty, app.Resources["AccentBrush"]);
        keyboardFocusBorder.SetValue(Border.BorderThicknessProperty, new System.Windows.Thickness(2.0));
        // The focus visual style has no target type. Its template is only the border, with no
        // content.
        var keyboardFocusVisual = new Style();
        keyboardFocusVisual.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate { VisualTree = keyboardFocusBorder }));
        buttonStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, keyboardFocusVisual));
        // Stored under the Button type, so every Button without an explicit style gets the pill
        // look.
        app.Resources[typeof(System.Windows.Controls.Button)] = buttonStyle;

        // Specialised styles for rating segments and plain buttons.
        var ratingButtonStyle = new Style(typeof(System.Windows.Controls.Button), buttonStyle);
        // Rating segments replace the pill template with a border of radius 10. It binds only
        // Background and Padding, and always centres its content. The disabled trigger and the
        // focus visual still come from the base style through BasedOn.
        var selectedContentBorder = new FrameworkElementFactory(typeof(Border));
        selectedContentBorder.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(10.0));
        selectedContentBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Button.Background)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        selectedContentBorder.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding(nameof(Button.Padding)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var selectedContentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        selectedContentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        selectedContentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        selectedContentBorder.AppendChild(selectedContentPresenter);
        ratingButtonStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = selectedContentBorder }));
        // The segment and text brushes are copied from this Apply call. Rating buttons already on
        // screen keep these colours until the style is applied again.
        ratingButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["SegmentBrush"]));
        ratingButtonStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        ratingButtonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0.0)));
        // 48 rather than the base 44, so segments are a little taller than ordinary buttons.
        ratingButtonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 48.0));
        ratingButtonStyle.Setters.Add(new Setter(Control.PaddingProperty, new System.Windows.Thickness(12.0)));
        app.Resources["RatingButtonStyle"] = ratingButtonStyle;
        var plainButtonStyle = new Style(typeof(System.Windows.Controls.Button), buttonStyle);
        // A transparent fill with text-coloured foreground. The pill template, the hand cursor and
        // the semibold 16-point text all come from the base style.
        plainButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
        plainButtonStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        plainButtonStyle.Setters.Add(new Setter(Control.PaddingProperty, new System.Windows.Thickness(10.0, 8.0, 10.0, 8.0)));
        plainButtonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0.0)));
        app.Resources["PlainButtonStyle"] = plainButtonStyle;
        // The branded call to action keeps the pill template but is filled with the accent colour.
        var brandedPrimaryButtonStyle = new Style(typeof(System.Windows.Controls.Button), buttonStyle);
        // Only the fill changes. The white foreground, the pill shape and the focus ring are
        // inherited from the base button style.
        brandedPrimaryButtonStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["AccentBrush"]));
        app.Resources["TORROZA_branded_primary_button"] = brandedPrimaryButtonStyle;
        // Plan prices, and the secondary lead line under a card heading.
        var priceHeaderStyle = new Style(typeof(System.Windows.Controls.TextBlock), textStyle);
        // BasedOn the default text style, so the 16-point size from that style is overridden here
        // to 30. Keyed styles like this one apply only where an element names them.
        priceHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 30.0));
        priceHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.Bold));
        priceHeaderStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, app.Resources["TextBrush"]));
        // The 0,4,0,12 margin is the same one the Text helper gives every block, so the price
        // lines up with the text around it.
        priceHeaderStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 4, 0, 12)));
        app.Resources["ProductPriceHeader"] = priceHeaderStyle;
        // Adds only the secondary colour, wrapping and the shared margin. The 16-point size comes
        // from the default text style.
        var cardLeadStyle = new Style(typeof(System.Windows.Controls.TextBlock), textStyle);
        cardLeadStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, app.Resources["SecondaryTextBrush"]));
        cardLeadStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap));
        cardLeadStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 4, 0, 12)));
        app.Resources["ProductCardLead"] = cardLeadStyle;
        // Text input: padded, rounded corners, hint text while empty.
        var textBoxStyle = new Style(typeof(System.Windows.Controls.TextBox));
        // The 12 padding matches the 12 margin of the hint text below, so the hint sits where
        // typed text begins.
        textBoxStyle.Setters.Add(new Setter(Control.PaddingProperty, new System.Windows.Thickness(12.0)));
        textBoxStyle.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
        textBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        textBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["CardBrush"]));
        textBoxStyle.Setters.Add(new Setter(Control.BorderBrushProperty, app.Resources["OutlineBrush"]));
        // The bottom margin of 14 is shared with the password box, so the two kinds of input stack
        // with the same gaps.
        textBoxStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new System.Windows.Thickness(1.0))); textBoxStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0,4,0,14)));
        // The rounded border takes its colours and thickness from the TextBox through template
        // bindings. A later local Background or BorderBrush on one box therefore still shows.
        var textBoxBorder = new FrameworkElementFactory(typeof(Border));
        textBoxBorder.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(12.0));
        textBoxBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(TextBox.Background)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        textBoxBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(TextBox.BorderBrush)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        textBoxBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding(nameof(TextBox.BorderThickness)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var textBoxGrid = new FrameworkElementFactory(typeof(Grid));
        // PART_ContentHost is the part name TextBox looks for to host its editing area. Without it
        // the template would show no editable text.
        var scrollViewer = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer), "PART_ContentHost");
        scrollViewer.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(0)); textBoxGrid.AppendChild(scrollViewer);
        // The hint shares the grid cell with the content host and is added after it, so it draws
        // on top. IsHitTestVisible false lets clicks pass through to the editor underneath.
        var hint = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock), "Hint");
        hint.SetValue(UIElement.IsHitTestVisibleProperty, false);
        hint.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        hint.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, app.Resources["SecondaryTextBrush"]);
        hint.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, System.Windows.TextWrapping.Wrap);
        hint.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(12));
        // The hint text is the TextBox's Tag. The Input helper stores its hint there, so a TextBox
        // built another way shows no hint unless its Tag is set.
        hint.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(TextBox.Tag)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        textBoxGrid.AppendChild(hint); textBoxBorder.AppendChild(textBoxGrid);
        var textBoxTemplate = new ControlTemplate(typeof(System.Windows.Controls.TextBox)) { VisualTree = textBoxBorder };
        // The hint becomes visible only while Text equals the empty string. The first typed
        // character hides it again, and clearing the box shows it.
        var emptyTextTrigger = new Trigger { Property = System.Windows.Controls.TextBox.TextProperty, Value = "" }; emptyTextTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Hint")); textBoxTemplate.Triggers.Add(emptyTextTrigger);
        textBoxStyle.Setters.Add(new Setter(Control.TemplateProperty, textBoxTemplate));
        app.Resources[typeof(System.Windows.Controls.TextBox)] = textBoxStyle;
        // A PasswordBox gets the same colours, padding, font size and margins as a TextBox. Its
        // template has no hint layer.
        var passwordBoxStyle = new Style(typeof(System.Windows.Controls.PasswordBox));
        passwordBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        passwordBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["CardBrush"]));
        passwordBoxStyle.Setters.Add(new Setter(Control.BorderBrushProperty, app.Resources["OutlineBrush"]));
        passwordBoxStyle.Setters.Add(new Setter(Control.PaddingProperty, new System.Windows.Thickness(12.0)));
        passwordBoxStyle.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
        // 46 matches the single-line minimum height that Input gives a TextBox, so a password
        // field lines up with the fields beside it.
        passwordBoxStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 46.0));
        passwordBoxStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0,4,0,14)));
        var passwordBorder = new FrameworkElementFactory(typeof(Border));
        passwordBorder.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(12.0));
        passwordBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(System.Windows.Controls.PasswordBox.Background)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        passwordBorder.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(System.Windows.Controls.PasswordBox.BorderBrush)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        passwordBorder.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding(nameof(System.Windows.Controls.PasswordBox.BorderThickness)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        // The content host sits directly in the border. PasswordBox needs the same
        // PART_ContentHost part name to show its input.
        passwordBorder.AppendChild(new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer), "PART_ContentHost"));
        passwordBoxStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(System.Windows.Controls.PasswordBox)) { VisualTree = passwordBorder }));
        app.Resources[typeof(System.Windows.Controls.PasswordBox)] = passwordBoxStyle;

        // The parsed dictionary holds styles keyed by the ComboBoxItem and ComboBox types, and the
        // loop copies each entry over any entry with the same key. The combo's ToggleButton binds
        // IsChecked two-way to IsDropDownOpen, so a press opens or closes the list. It is not
        // focusable, so focus stays on the combo itself. The selected content leaves a 40 right
        // margin for the arrow. PART_EditableTextBox and PART_Popup are the part names ComboBox
        // uses, and the editable box replaces the selected content only when IsEditable is true.
        // The popup takes the combo's actual width.
        foreach (var resource in new[] { (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Style TargetType=""{x:Type ComboBoxItem}"">
    <Style.Resources>
      <Style TargetType=""{x:Type TextBlock}"">
        <Setter Property=""TextWrapping"" Value=""Wrap""/>
        <Setter Property=""Margin"" Value=""0""/>
      </Style>
    </Style.Resources>
    <Setter Property=""Foreground"" Value=""{DynamicResource TextBrush}""/>
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""Padding"" Value=""12,10""/>
    <Setter Property=""MinHeight"" Value=""44""/>
    <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""item_border"" CornerRadius=""8"" Background=""{TemplateBinding Background}""
                  Padding=""{TemplateBinding Padding}"" SnapsToDevicePixels=""True"">
            <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                              VerticalAlignment=""Center"" RecognizesAccessKey=""True""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True"">
              <Setter TargetName=""item_border"" Property=""Background"" Value=""{DynamicResource SelectionBrush}""/>
            </Trigger>
            <Trigger Property=""IsSelected"" Value=""True"">
              <Setter TargetName=""item_border"" Property=""Background"" Value=""{DynamicResource SelectionBrush}""/>
            </Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.42""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type ComboBox}"">
    <Style.Resources>
      <Style TargetType=""{x:Type TextBlock}"">
        <Setter Property=""TextTrimming"" Value=""CharacterEllipsis""/>
        <Setter Property=""Margin"" Value=""0""/>
      </Style>
    </Style.Resources>
    <Setter Property=""Foreground"" Value=""{DynamicResource TextBrush}""/>
    <Setter Property=""Background"" Value=""{DynamicResource CardBrush}""/>
    <Setter Property=""BorderBrush"" Value=""{DynamicResource OutlineBrush}""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""MinHeight"" Value=""44""/>
    <Setter Property=""FontSize"" Value=""16""/>
    <Setter Property=""Padding"" Value=""12,8""/>
    <Setter Property=""HorizontalContentAlignment"" Value=""Left""/>
    <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
    <Setter Property=""ScrollViewer.HorizontalScrollBarVisibility"" Value=""Disabled""/>
    <Setter Property=""ScrollViewer.VerticalScrollBarVisibility"" Value=""Auto""/>
    <Setter Property=""ScrollViewer.CanContentScroll"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid x:Name=""selector_layout"" SnapsToDevicePixels=""True"">
            <ToggleButton x:Name=""selector_toggle"" Focusable=""False"" ClickMode=""Press""
                          Foreground=""{TemplateBinding Foreground}"" Background=""{TemplateBinding Background}""
                          BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}""
                          IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
              <ToggleButton.Template>
                <ControlTemplate TargetType=""{x:Type ToggleButton}"">
                  <Border CornerRadius=""12"" Background=""{TemplateBinding Background}""
                          BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"">
                    <Path Width=""12"" Height=""7"" HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Margin=""0,0,14,0""
                          Data=""M 1,1 L 6,6 L 11,1"" Stroke=""{TemplateBinding Foreground}"" StrokeThickness=""1.8""
                          StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round"" Stretch=""Fill""/>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter x:Name=""selected_content"" Margin=""12,2,40,2"" IsHitTestVisible=""False"" ClipToBounds=""True""
                              HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                              VerticalAlignment=""Center"" Content=""{TemplateBinding SelectionBoxItem}""
                              ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                              ContentTemplateSelector=""{TemplateBinding ItemTemplateSelector}""
                              ContentStringFormat=""{TemplateBinding SelectionBoxItemStringFormat}""
                              TextElement.Foreground=""{TemplateBinding Foreground}""/>
            <TextBox x:Name=""PART_EditableTextBox"" Visibility=""Hidden"" Style=""{x:Null}""
                     Margin=""12,2,40,2"" Padding=""0"" Background=""Transparent"" BorderThickness=""0""
                     VerticalContentAlignment=""Center"" Foreground=""{TemplateBinding Foreground}""
                     IsReadOnly=""{TemplateBinding IsReadOnly}"" Focusable=""True"">
              <TextBox.Template>
                <ControlTemplate TargetType=""{x:Type TextBox}""><ScrollViewer x:Name=""PART_ContentHost""/></ControlTemplate>
              </TextBox.Template>
            </TextBox>
            <Popup x:Name=""PART_Popup"" Placement=""Bottom"" AllowsTransparency=""True"" Focusable=""False""
                   IsOpen=""{TemplateBinding IsDropDownOpen}"" PlacementTarget=""{Binding RelativeSource={RelativeSource TemplatedParent}}"">
              <Border x:Name=""dropdown_border"" CornerRadius=""12"" Padding=""4"" Margin=""0,4,0,0""
                      Background=""{DynamicResource CardBrush}"" BorderBrush=""{DynamicResource OutlineBrush}"" BorderThickness=""1""
                      Width=""{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}""
                      MaxHeight=""{TemplateBinding MaxDropDownHeight}"" TextElement.Foreground=""{DynamicResource TextBrush}"">
                <ScrollViewer CanContentScroll=""True"" VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"">
                  <ItemsPresenter x:Name=""ItemsPresenter"" KeyboardNavigation.DirectionalNavigation=""Contained""/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsKeyboardFocusWithin"" Value=""True"">
              <Setter TargetName=""selector_toggle"" Property=""BorderBrush"" Value=""{DynamicResource AccentBrush}""/>
            </Trigger>
            <Trigger Property=""IsDropDownOpen"" Value=""True"">
              <Setter TargetName=""selector_toggle"" Property=""BorderBrush"" Value=""{DynamicResource AccentBrush}""/>
            </Trigger>
            <Trigger Property=""IsEditable"" Value=""True"">
              <Setter Property=""IsTabStop"" Value=""False""/>
              <Setter TargetName=""selected_content"" Property=""Visibility"" Value=""Hidden""/>
              <Setter TargetName=""PART_EditableTextBox"" Property=""Visibility"" Value=""Visible""/>
            </Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""selector_layout"" Property=""Opacity"" Value=""0.42""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>") })
            foreach (var key in resource.Keys) app.Resources[key] = resource[key];
        var progressStyle = new Style(typeof(ProgressBar));
        // The filled part of the bar uses the text colour and the track uses the outline colour.
        // Both are copied from this call.
        progressStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        progressStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["OutlineBrush"]));
        progressStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new System.Windows.Thickness(0)));
        app.Resources[typeof(ProgressBar)] = progressStyle;
        var checkBoxStyle = new Style(typeof(CheckBox));
        checkBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        // 15 points, one step below the 16 used by most other controls.
        checkBoxStyle.Setters.Add(new Setter(Control.FontSizeProperty, 15.0));
        checkBoxStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new System.Windows.Thickness(0,6,0,10)));
        app.Resources[typeof(CheckBox)] = checkBoxStyle;
        var datePickerStyle = new Style(typeof(DatePicker));
        datePickerStyle.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
        datePickerStyle.Setters.Add(new Setter(Control.ForegroundProperty, app.Resources["TextBrush"]));
        // The background is GroupedCardBrush, not CardBrush, and there is no border. This suits
        // date pickers placed on the grouped cards built by grouped_card_create.
        datePickerStyle.Setters.Add(new Setter(Control.BackgroundProperty, app.Resources["GroupedCardBrush"]));
        datePickerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, app.Resources["OutlineBrush"]));
        datePickerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new System.Windows.Thickness(0)));
        datePickerStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 38.0));
        app.Resources[typeof(DatePicker)] = datePickerStyle;

        // The second dictionary is merged the same way. Scroll bars are 10 wide and stay invisible
        // at opacity 0 until the pointer is over the enclosing ScrollViewer, focus is inside it,
        // or the bar is hovered or dragged. The page buttons are transparent, so only the thumb in
        // ScrollThumbBrush shows. A horizontal bar swaps to left and right page commands and to
        // the thumb's horizontal minimum sizes. Context menus get a rounded panel on PageBrush. A
        // checked menu item gets SelectionBrush, accent text and a check mark. Separators are
        // one-pixel OutlineBrush lines.
        foreach (var resource in new[] { (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Style TargetType=""{x:Type ScrollBar}"">
    <Setter Property=""Width"" Value=""10""/><Setter Property=""MinWidth"" Value=""0""/>
    <Setter Property=""Background"" Value=""Transparent""/><Setter Property=""Opacity"" Value=""0""/>
    <Setter Property=""Focusable"" Value=""False""/><Setter Property=""BorderThickness"" Value=""0""/>
    <Setter Property=""Template""><Setter.Value>
      <ControlTemplate TargetType=""{x:Type ScrollBar}"">
        <Grid Background=""Transparent"">
          <Track x:Name=""PART_Track"" Orientation=""{TemplateBinding Orientation}"" IsDirectionReversed=""True""
                 Minimum=""{TemplateBinding Minimum}"" Maximum=""{TemplateBinding Maximum}"" Value=""{TemplateBinding Value}"" ViewportSize=""{TemplateBinding ViewportSize}"">
            <Track.DecreaseRepeatButton><RepeatButton x:Name=""decrease_scroll"" Command=""{x:Static ScrollBar.PageUpCommand}"" Focusable=""False"">
              <RepeatButton.Template><ControlTemplate TargetType=""{x:Type RepeatButton}""><Border Background=""Transparent""/></ControlTemplate></RepeatButton.Template>
            </RepeatButton></Track.DecreaseRepeatButton>
            <Track.Thumb><Thumb x:Name=""scroll_thumb"" MinHeight=""18"" MinWidth=""4"" Background=""{DynamicResource ScrollThumbBrush}"">
              <Thumb.Template><ControlTemplate TargetType=""{x:Type Thumb}"">
                <Border x:Name=""thumb_line"" Margin=""3,0"" CornerRadius=""3"" Background=""{TemplateBinding Background}""/>
                <ControlTemplate.Triggers><DataTrigger Binding=""{Binding Orientation,RelativeSource={RelativeSource AncestorType={x:Type ScrollBar}}}"" Value=""Horizontal""><Setter TargetName=""thumb_line"" Property=""Margin"" Value=""0,3""/></DataTrigger></ControlTemplate.Triggers>
              </ControlTemplate></Thumb.Template>
            </Thumb></Track.Thumb>
            <Track.IncreaseRepeatButton><RepeatButton x:Name=""increase_scroll"" Command=""{x:Static ScrollBar.PageDownCommand}"" Focusable=""False"">
              <RepeatButton.Template><ControlTemplate TargetType=""{x:Type RepeatButton}""><Border Background=""Transparent""/></ControlTemplate></RepeatButton.Template>
            </RepeatButton></Track.IncreaseRepeatButton>
          </Track>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property=""Orientation"" Value=""Horizontal"">
            <Setter TargetName=""PART_Track"" Property=""IsDirectionReversed"" Value=""False""/>
            <Setter TargetName=""decrease_scroll"" Property=""Command"" Value=""{x:Static ScrollBar.PageLeftCommand}""/>
            <Setter TargetName=""increase_scroll"" Property=""Command"" Value=""{x:Static ScrollBar.PageRightCommand}""/>
            <Setter TargetName=""scroll_thumb"" Property=""MinHeight"" Value=""4""/>
            <Setter TargetName=""scroll_thumb"" Property=""MinWidth"" Value=""18""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value></Setter>
    <Style.Triggers>
      <Trigger Property=""Orientation"" Value=""Horizontal""><Setter Property=""Width"" Value=""Auto""/><Setter Property=""Height"" Value=""10""/></Trigger>
      <DataTrigger Binding=""{Binding IsMouseOver,RelativeSource={RelativeSource AncestorType={x:Type ScrollViewer}}}"" Value=""True""><Setter Property=""Opacity"" Value=""1""/></DataTrigger>
      <DataTrigger Binding=""{Binding IsKeyboardFocusWithin,RelativeSource={RelativeSource AncestorType={x:Type ScrollViewer}}}"" Value=""True""><Setter Property=""Opacity"" Value=""1""/></DataTrigger>
      <Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""Opacity"" Value=""1""/></Trigger>
      <Trigger Property=""IsMouseCaptureWithin"" Value=""True""><Setter Property=""Opacity"" Value=""1""/></Trigger>
    </Style.Triggers>
  </Style>
  <Style TargetType=""{x:Type ContextMenu}"">
    <Setter Property=""Background"" Value=""{DynamicResource PageBrush}""/><Setter Property=""Foreground"" Value=""{DynamicResource TextBrush}""/>
    <Setter Property=""BorderBrush"" Value=""{DynamicResource OutlineBrush}""/><Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Padding"" Value=""7""/>
    <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""{x:Type ContextMenu}"">
      <Border CornerRadius=""14"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"" Padding=""{TemplateBinding Padding}"">
        <ScrollViewer CanContentScroll=""True"" HorizontalScrollBarVisibility=""Disabled"" VerticalScrollBarVisibility=""Auto""><ItemsPresenter/></ScrollViewer>
      </Border>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType=""{x:Type MenuItem}"">
    <Setter Property=""Foreground"" Value=""{DynamicResource TextBrush}""/><Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""MinHeight"" Value=""44""/><Setter Property=""Padding"" Value=""14,10""/><Setter Property=""FontSize"" Value=""16""/>
    <Setter Property=""FontWeight"" Value=""Normal""/><Setter Property=""HorizontalContentAlignment"" Value=""Left""/>
    <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""{x:Type MenuItem}"">
      <Border x:Name=""menu_row"" CornerRadius=""9"" Padding=""{TemplateBinding Padding}"" Background=""{TemplateBinding Background}"">
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width=""*""/><ColumnDefinition Width=""Auto""/></Grid.ColumnDefinitions>
          <ContentPresenter ContentSource=""Header"" RecognizesAccessKey=""True"" HorizontalAlignment=""Left"" VerticalAlignment=""Center"" TextElement.Foreground=""{TemplateBinding Foreground}"" Margin=""0,0,20,0""/>
          <TextBlock x:Name=""selection_check"" Grid.Column=""1"" Text=""✓"" Visibility=""Collapsed"" Foreground=""{DynamicResource AccentBrush}"" VerticalAlignment=""Center"" Margin=""0""/>
        </Grid>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""menu_row"" Property=""Background"" Value=""{DynamicResource CardBrush}""/></Trigger>
        <Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""menu_row"" Property=""Background"" Value=""{DynamicResource SelectionBrush}""/><Setter Property=""Foreground"" Value=""{DynamicResource AccentBrush}""/><Setter TargetName=""selection_check"" Property=""Visibility"" Value=""Visible""/></Trigger>
        <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.48""/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType=""{x:Type Separator}""><Setter Property=""Margin"" Value=""10,6""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""{x:Type Separator}""><Border Height=""1"" Background=""{DynamicResource OutlineBrush}""/></ControlTemplate></Setter.Value></Setter></Style>
</ResourceDictionary>") })
            foreach (var key in resource.Keys) app.Resources[key] = resource[key];
    }

    /// <summary>
    /// This builds a wrapping TextBlock with the app's bottom spacing. Without a foreground the
    /// colour is a resource reference, so the block follows a later Apply call that replaces
    /// TextBrush; a given foreground brush is kept as it is.
    /// </summary>
    public static System.Windows.Controls.TextBlock Text(string text, double size = 16.0, bool bold = false, System.Windows.Media.Brush? foreground = null)
    {
        // The explicit FontSize is a local value, so it overrides the 16 from the default text
        // style.
        var block = new System.Windows.Controls.TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = size };
        block.FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        block.Margin = new System.Windows.Thickness(0, 4, 0, 12);
        // The resource reference looks up TextBrush each time the key is replaced, which is why
        // these blocks recolour after a mode change.
        if (foreground is null) block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
        else block.Foreground = foreground;
        return block;
    }
    /// <summary>
    /// Both the hint and the tooltip come from the hint argument. The Tag is what the TextBox
    /// template's empty-text trigger shows. For example, a multiline box accepts Enter, wraps,
    /// starts 110 high and grows to 300 before its vertical scroll bar appears. A single-line box
    /// keeps NoWrap, starts 46 high and has no height limit. Horizontal scrolling is disabled in
    /// both cases.
    /// </summary>
    public static System.Windows.Controls.TextBox Input(string hint, string value = "", bool multiline = false)
    {
        return new System.Windows.Controls.TextBox
        {
            Text = value, Tag = hint, ToolTip = hint, AcceptsReturn = multiline,
            TextWrapping = multiline ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap,
            MinHeight = multiline ? 110.0 : 46.0, MaxHeight = multiline ? 300.0 : double.PositiveInfinity,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
        };
    }
    /// <summary>
    /// The outline and card brushes are read once, here, from Application.Current. A card built
    /// this way keeps the colours of the Apply call that ran before it. The titled Card below uses
    /// resource references instead.
    /// </summary>
    public static System.Windows.Controls.Border Card(System.Windows.UIElement child)
    {
        return new System.Windows.Controls.Border
        {
            Child = child, Padding = new System.Windows.Thickness(22), Margin = new System.Windows.Thickness(0, 0, 0, 18),
            CornerRadius = new System.Windows.CornerRadius(18), BorderThickness = new System.Windows.Thickness(1),
            BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OutlineBrush"],
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CardBrush"]
        };
    }
    /// <summary>
    /// A card headed by a bold title and, when not empty, a secondary subtitle, followed by the
    /// children. The result is a ContentControl whose Content is that StackPanel, so callers can
    /// append lines to the panel later. The frame follows later Apply calls through resource
    /// references.
    /// </summary>
    public static System.Windows.Controls.ContentControl Card(string title, string subtitle, params System.Windows.UIElement[] children)
    {
        var panel = new System.Windows.Controls.StackPanel();
        // The title is 20 points and bold. Through Text it keeps a TextBrush reference.
        panel.Children.Add(Text(title, 20, true));
        // The subtitle is read through Length, so a null subtitle throws rather than being
        // skipped. An empty string leaves the line out.
        if (subtitle.Length > 0)
        {
            var subtitle_text = Text(subtitle, 15);
            // This replaces the TextBrush reference that Text set with a SecondaryTextBrush
            // reference, so the subtitle also follows a mode change.
            subtitle_text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
            panel.Children.Add(subtitle_text);
        }
        foreach (var child in children) panel.Children.Add(child);
        // The frame is a template, not a Border instance. A ContentPresenter with no settings
        // inside a ContentControl template shows that control's Content, which is the panel.
        // Padding, radius and margin match the other Card overload.
        var frame = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        frame.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(22));
        frame.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(18));
        frame.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
        frame.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "OutlineBrush");
        frame.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBrush");
        frame.AppendChild(new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)));
        // Focusable false keeps the card itself out of the Tab order, so focus moves straight to
        // the controls inside it.
        return new System.Windows.Controls.ContentControl { Content = panel, Margin = new System.Windows.Thickness(0, 0, 0, 18), Focusable = false, Template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.ContentControl)) { VisualTree = frame } };
    }
    /// <summary>
    /// A call with a second string argument binds to the subtitle overload. This overload passes an
    /// empty subtitle, so only the title line appears.
    /// </summary>
    public static System.Windows.Controls.ContentControl Card(string title, params System.Windows.UIElement[] children) => Card(title, "", children);
    /// <summary>
    /// Grows the element from the source bounds (relative to host) to its own place over 440 ms.
    /// </summary>
    public static void entrance_play(System.Windows.FrameworkElement element, System.Windows.Rect source, System.Windows.UIElement host)
    {
        // UpdateLayout forces a layout pass, so ActualWidth, ActualHeight and TranslatePoint give
        // the element's final place. destination is the element's top-left corner in host
        // coordinates, so the source rectangle must be in host coordinates too.
        element.UpdateLayout();var destination=element.TranslatePoint(new(0,0),host);
        // Any existing RenderTransform is replaced. RenderTransformOrigin is not set here, so
        // scaling keeps the top-left corner fixed and the translation alone moves that corner.
        var scale=new ScaleTransform(1,1);var move=new TranslateTransform();var group=new TransformGroup();group.Children.Add(scale);group.Children.Add(move);element.RenderTransform=group;
        // EaseOut with a cubic curve starts fast and slows toward the end. The same duration and
        // easing drive all four animations, so size and position arrive together.
        var duration=new Duration(System.TimeSpan.FromMilliseconds(440));var ease=new CubicEase{EasingMode=EasingMode.EaseOut};
        // The element starts at the source's size relative to itself, clamped to 0.05–1. For example a
        // 260px source over a 1040px scene starts at 0.25; Max(1, …) avoids dividing by zero.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,new DoubleAnimation(System.Math.Clamp(source.Width/System.Math.Max(1,element.ActualWidth),.05,1),1,duration){EasingFunction=ease});
        // The height is scaled separately from the width. A source with a different aspect ratio
        // therefore starts stretched and settles to the element's own shape.
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,new DoubleAnimation(System.Math.Clamp(source.Height/System.Math.Max(1,element.ActualHeight),.05,1),1,duration){EasingFunction=ease});
        // Start offsets place the element's top-left corner at the source's position, then move to zero
        // over 440 ms.
        move.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(source.X-destination.X,0,duration){EasingFunction=ease});
        // For example, a source at x 100 with the element at x 300 gives a start offset of -200
        // that runs to 0. When the animations finish they hold their end values of scale 1 and
        // offset 0, which leaves the element in its laid-out place.
        move.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(source.Y-destination.Y,0,duration){EasingFunction=ease});
    }
    public static System.Windows.Controls.Border grouped_card_create(System.Windows.UIElement child)
    {
        // Like the first Card, it reads GroupedCardBrush once at creation. It draws no border and
        // is rounder (24), with padding of 20 and a bottom gap of 24.
        return new System.Windows.Controls.Border { Child = child, Padding = new System.Windows.Thickness(20), Margin = new System.Windows.Thickness(0,0,0,24), CornerRadius = new System.Windows.CornerRadius(24), BorderThickness = new System.Windows.Thickness(0), Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["GroupedCardBrush"] };
    }
    public static System.Windows.Controls.WrapPanel Row(params System.Windows.UIElement[] elements)
    {
        // A WrapPanel lays the elements left to right in argument order and moves to a new line
        // when the width runs out. An element that already has a parent cannot be added here.
        var panel = new System.Windows.Controls.WrapPanel();
        foreach (var element in elements) panel.Children.Add(element);
        return panel;
    }
    public static System.Windows.Controls.ComboBox Select(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string,string>> options, string? selected = null)
    {
        // The local Padding of 10 overrides the 12,8 from the ComboBox style. The 44 minimum
        // height repeats the style's own value.
        var combo = new System.Windows.Controls.ComboBox { MinWidth = 150, MinHeight = 44, Margin = new System.Windows.Thickness(0, 4, 10, 12), Padding = new System.Windows.Thickness(10), FontSize = 16 };
        combo.DisplayMemberPath = "Value";
        combo.SelectedValuePath = "Key";
        // The options are read once into an array, so the sequence is enumerated a single time.
        // Each item shows its Value and reports its Key as the selected value. For example,
        // options ("a","Alpha") with selected "a" show Alpha.
        combo.ItemsSource = options.ToArray();
        combo.SelectedValue = selected;
        return combo;
    }
    /// <summary>
    /// Returns the Key of the chosen pair, or an empty string when nothing is selected.
    /// </summary>
    public static string Selected(System.Windows.Controls.ComboBox box) => box.SelectedValue as string ?? "";
    /// <summary>
    /// A date picker showing the given day, in the implicit DatePicker style.
    /// </summary>
    public static System.Windows.Controls.DatePicker Date(System.DateTime date) => new() { SelectedDate = date };
    /// <summary>
    /// An empty vertical group for a block of controls.
    /// </summary>
    public static System.Windows.Controls.StackPanel Section() => new();
    /// <summary>
    /// A community board's label in "en" or, for any other language, Korean: the words of the
    /// community board tabs and the post editor's board choice. An unknown code is returned as it is.
    /// </summary>
    public static string PostBoardText(string code, string language)
    {
        // codes and labels are parallel arrays: the code at each index maps to the label at the
        // same index, so both lists must keep the same order and length. For example,
        // ("questions", "en") gives index 4 and returns "Q&A".
        string[] codes = ["notices", "events", "everyday", "tips", "questions", "suggestions", "bookmarks"];
        // The language must equal "en" exactly. Any other value, including "EN", selects the
        // Korean labels.
        string[] labels = language == "en"
            ? ["Notices", "Events", "Everyday", "Agent tips", "Q&A", "Suggestions", "My bookmarks"]
            : ["공지사항", "이벤트", "이모저모", "Agent 활용 꿀팁", "Q&A", "건의사항", "내 북마크"];
        // Array.IndexOf matches the code case-sensitively. An unmatched code, or a null one, gives
        // -1 and is returned unchanged.
        int index = System.Array.IndexOf(codes, code);
        return index < 0 ? code : labels[index];
    }
}
