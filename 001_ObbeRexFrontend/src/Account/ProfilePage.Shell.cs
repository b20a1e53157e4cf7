using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Accessibility;
using ObbeRex.Frontend.Common;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ObbeRex.Frontend.Account;

public sealed partial class ProfilePage
{
    /// <summary>
    /// Builds a bordered row with the check box in an auto-sized column and the header text filling
    /// the rest of the width.
    /// </summary>
    private static UIElement LinkedCheckRow(string header, CheckBox checkBox)
    {
        // The text ignores hit testing so clicks pass through it rather than stopping on the
        // label.
        var name = new TextBlock
        {
            Text = header,
            FontSize = ProductTheme.ScaledFont(15),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 10, 0),
            IsHitTestVisible = false
        };
        AutomationProperties.SetLabeledBy(name, checkBox);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(checkBox, 0);
        Grid.SetColumn(name, 1);
        grid.Children.Add(checkBox);
        grid.Children.Add(name);
        // The row's automation name prefers the check box's linked label text and falls back to
        // the plain header when there is no linked label.
        AutomationProperties.SetName(grid, LinkedAccessibilityText(checkBox) ?? header);
        return new Border
        {
            Margin = new Thickness(0, 9, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            BorderBrush = ProductTheme.Border,
            BorderThickness = new Thickness(1),
            Background = ProductTheme.Surface,
            Child = grid
        };

        string? LinkedAccessibilityText(DependencyObject element) =>
            LinkTargetAccessibility.Text(AutomationProperties.GetLabeledBy(element));
    }

    /// <summary>
    /// Appends a value line to a card whose content is a panel; for any other content the text is
    /// created and returned but never shown.
    /// </summary>
    private TextBlock CardText(ContentControl card, string text)
    {
        var value = ProductTheme.Text(text);
        (card.Content as Panel)?.Children.Add(value);
        return value;
    }
}
