using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace ObbeRex.Frontend.Common;

// Shows a string placed in Button content as a TextBlock that wraps, is
// centered, has zero margin, and inherits FontSize, FontWeight and Foreground
// from the enclosing Button. Any other content gets no template from here.

internal sealed class ButtonTextTemplateSelector : DataTemplateSelector
{
    private readonly DataTemplate wrapped_text_template;

    public ButtonTextTemplateSelector()
    {
        FrameworkElementFactory wrapped_text_factory = new(typeof(TextBlock));
        // An empty Binding binds Text to the item itself, which is the string content.
        wrapped_text_factory.SetBinding(TextBlock.TextProperty, new Binding());
        wrapped_text_factory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        wrapped_text_factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        wrapped_text_factory.SetValue(TextBlock.MarginProperty, new Thickness(0));
        DependencyProperty[] inherited_properties = [TextBlock.FontSizeProperty, TextBlock.FontWeightProperty, TextBlock.ForegroundProperty];
        foreach (DependencyProperty inherited_property in inherited_properties)
        {
            // Each property is bound by its own name to the nearest Button ancestor, so the text
            // follows that button's font and foreground even when they change later.
            wrapped_text_factory.SetBinding(inherited_property,
                new Binding(inherited_property.Name)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1),
                });
        }
        wrapped_text_template = new DataTemplate { VisualTree = wrapped_text_factory };
    }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Returning null leaves non-string content to the default template lookup.
        return item is string ? wrapped_text_template : null;
    }
}
