using System.Windows;

namespace ObbeRex.Frontend.Common;

/// <summary>
/// The app's message box. The owner may be null: Program reports start-up failures when no window
/// exists yet, and a page that is not in a window has none.
/// </summary>
public static class ProductDialog
{
    public static MessageBoxResult show(Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        => owner is null ? MessageBox.Show(message, caption, buttons, image) : MessageBox.Show(owner, message, caption, buttons, image);
}
