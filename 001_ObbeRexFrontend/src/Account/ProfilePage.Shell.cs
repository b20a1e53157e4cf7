/*
 * Builds the page's reusable pieces: a bordered card row that pairs a check box with a header, the
 * left-aligned default avatar at the top, and a text line added to an existing card.
 * LinkedCheckRow takes the row's automation name from the check box's own LabeledBy text, so the
 * caller sets that label before building the row.
 */
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObbeRex.Frontend.Account;

public sealed partial class ProfilePage
{
    private static UIElement LinkedCheckRow(string header, CheckBox checkBox)
    {
        var name = new TextBlock
        {
            Text = header,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 10, 0),
            IsHitTestVisible = false
        };
        // Points the header's LabeledBy at the check box, the reverse of the check box's own label
        // link. Hit testing is off on the header, so clicks on it reach whatever lies beneath it.
        AutomationProperties.SetLabeledBy(name, checkBox);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(checkBox, 0);
        Grid.SetColumn(name, 1);
        grid.Children.Add(checkBox);
        grid.Children.Add(name);
        // Example: the notification box's LabeledBy holds "Allow notifications", so the grid gets
        // that name. With no label, or a label that is not a TextBlock, the header text is used
        // instead.
        AutomationProperties.SetName(grid, LinkedAccessibilityText(checkBox) ?? header);
        return new Border
        {
            Margin = new Thickness(0, 9, 0, 0),
            Padding = new Thickness(14, 10, 14, 10),
            BorderBrush = (Brush)Application.Current.Resources["OutlineBrush"],
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.Resources["CardBrush"],
            Child = grid
        };

        string? LinkedAccessibilityText(DependencyObject element) =>
            (AutomationProperties.GetLabeledBy(element) as TextBlock)?.Text;
    }

    /// <summary>
    /// Shows the default profile picture above the account cards.
    /// </summary>
    private static UIElement ShellHeader()
    {
        var avatar = VectorIconView.Create("profile_default", 72);
        avatar.HorizontalAlignment = HorizontalAlignment.Left;
        return avatar;
    }

    /// <summary>
    /// The text is appended only when the card's Content is a Panel. Otherwise it is still returned
    /// but not shown, so callers can keep it and update its Text later.
    /// </summary>
    private TextBlock CardText(ContentControl card, string text)
    {
        var value = ProductTheme.Text(text);
        (card.Content as Panel)?.Children.Add(value);
        return value;
    }
}
