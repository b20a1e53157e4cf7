/*
 * A page base class that owns one cancellation source linked to the session and the access
 * preview, so its Cancellation token ends when either of them ends or when the page is disposed.
 * PageHeadingPanel lays out exactly two children, the heading text and the action row, and decides
 * on each measure pass whether they fit side by side. Run counts the operations in flight, and
 * prepare_for_application_update_async waits on that count and then walks the visual tree for
 * inputs that would block an update. The wheel handler sends each notch to the innermost vertical
 * ScrollViewer inside the page that can still move.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ObbeRex.Frontend.Common;

// A scrolling page with a title, an optional subtitle and a status line. The
// title text is exposed as a notifying property. Child pages add their content
// to the protected Body. Heading actions, once set, sit beside the title or
// wrap below it when the width is too small.
// Actions run one operation at a time per button and report failures in the
// status line; a running update preparation skips them.

internal sealed class PageHeadingPanel : Panel
{
    /// <summary>
    /// The same TextBlock that sits inside Children[0]; it is measured on its own to learn its
    /// natural, unwrapped width.
    /// </summary>
    private readonly TextBlock heading_title;
    /// <summary>
    /// These four values are written by MeasureOverride and read by ArrangeOverride, so an arrange
    /// pass uses the decision made by the most recent measure pass.
    /// </summary>
    private bool actions_below_heading;
    private double actions_width;
    private double heading_height;
    private double actions_height;

    /// <summary>
    /// The caller must add the heading content as Children[0] and the actions as Children[1]; both
    /// are indexed without a count check.
    /// </summary>
    public PageHeadingPanel(TextBlock title) { heading_title = title; }

    protected override Size MeasureOverride(Size available_size)
    {
        // An unbounded width, such as inside a horizontally scrolling parent, is treated as 1200.
        double available_width = double.IsFinite(available_size.Width) ? available_size.Width : 1200;
        // The title's desired width is unbounded here; available_size is unchanged.
        heading_title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The actions are first measured at their full unbounded desired width.
        Children[1].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); actions_width = Children[1].DesiredSize.Width;
        // heading_title.DesiredSize.Width is only meaningful after the measure above.
        double title_target = Math.Clamp(heading_title.DesiredSize.Width, 240, 520);
        // Example: a title wanting 600 is clamped to 520, and with actions 300 wide the row needs
        // 520 + 300 + 24 = 844, so an available width of 800 puts the actions below the heading. A
        // short title still reserves at least 240.
        actions_below_heading = available_width < title_target + actions_width + 24;
        // Side by side, the heading gets what is left after the actions and a 24 gap, never less
        // than 1.
        Children[0].Measure(new Size(actions_below_heading ? available_width : Math.Max(1, available_width - actions_width - 24), double.PositiveInfinity));
        // Measuring the actions again at the chosen width lets a wrapping panel break onto several
        // lines when it sits below the heading.
        Children[1].Measure(new Size(actions_below_heading ? available_width : actions_width, double.PositiveInfinity));
        heading_height = Children[0].DesiredSize.Height; actions_height = Children[1].DesiredSize.Height;
        // Stacked, the height is both parts plus a 12 gap; side by side, it is the taller part.
        // The width is always the full available width.
        return new Size(available_width, actions_below_heading ? heading_height + 12 + actions_height : Math.Max(heading_height, actions_height));
    }

    protected override Size ArrangeOverride(Size final_size)
    {
        if (actions_below_heading)
        {
            Children[0].Arrange(new Rect(0, 0, final_size.Width, heading_height));
            Children[1].Arrange(new Rect(0, heading_height + 12, final_size.Width, actions_height));
        }
        else
        {
            Children[0].Arrange(new Rect(0, 0, Math.Max(1, final_size.Width - actions_width - 24), heading_height));
            // The actions are right-aligned, and the 24 gap is left between them and the heading.
            Children[1].Arrange(new Rect(final_size.Width - actions_width, 0, actions_width, actions_height));
        }
        return final_size;
    }
}

public abstract class ProductPage : ScrollViewer, IDisposable, INotifyPropertyChanged
{    protected readonly ObbeRex.Frontend.App.AppServices Services;
    private readonly TextBlock page_title, page_subtitle;
    /// <summary>
    /// Disposing this source cancels the page's token; the linked parents are left untouched.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    protected CancellationToken Cancellation => page_lifetime_cancellation_token;
    private readonly CancellationToken page_lifetime_cancellation_token;
    private bool page_is_disposed;
    private int running_action_count;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string page_title_text
    {
        get => page_title.Text;
        // Setting the same text again raises no PropertyChanged.
        set { if (page_title.Text == value) return; page_title.Text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(page_title_text))); }
    }
    public Rect? entrance_card_bounds { get; init; }
    /// <summary>
    /// The margin set here is replaced on the first SizeChanged.
    /// </summary>
    protected readonly StackPanel Body = new() { Margin = new Thickness(28, 24, 28, 32), MaxWidth = 2200, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// The status line is shared by Run, which shows errors in red, and Notice, which shows
    /// messages in the secondary color.
    /// </summary>
    private readonly TextBlock status = ProductTheme.Text("");
    private readonly WrapPanel heading_actions = new();
    private PageHeadingPanel? heading_panel;
    protected ProductPage(ObbeRex.Frontend.App.AppServices services, string title, string subtitle = "")
    {
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(services.Session.Cancellation, services.AccessPreview.cancellation);
        page_lifetime_cancellation_token = lifetime.Token;
        Services = services; Content = Body; VerticalScrollBarVisibility = ScrollBarVisibility.Auto; HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; CanContentScroll = false; HorizontalContentAlignment = HorizontalAlignment.Stretch; VerticalContentAlignment = VerticalAlignment.Stretch;
        page_title = ProductTheme.Text(title, 32, true);
        page_subtitle = ProductTheme.Text(subtitle);
        Body.Children.Add(page_title);
        // The subtitle block is kept even when it is not shown, because
        // set_page_heading_visibility and page_heading_actions_set read its text.
        if (subtitle.Length > 0) Body.Children.Add(page_subtitle);
        status.Visibility = Visibility.Collapsed;
        Body.Children.Add(status);
        // Below 700 pixels wide the page uses the narrower margins.
        SizeChanged += (_, _) => Body.Margin = ActualWidth < 700 ? new Thickness(18, 20, 18, 28) : new Thickness(32, 26, 32, 36);
    }
    // Pages of a product area: the introduction pages have no heading of their own, and the others
    // are titled from a ko/en pair.
    protected ProductPage(ObbeRex.Frontend.App.AppServices services, FrontendExperienceArea area) : this(services, "") { }
    protected ProductPage(ObbeRex.Frontend.App.AppServices services, string title_ko, string title_en, FrontendExperienceArea area) : this(services, services.Preferences.Text(title_ko, title_en)) { }

    /// <summary>
    /// Only the title is hidden; a subtitle that is shown stays visible.
    /// </summary>
    public void prepare_for_modal() => page_title.Visibility = Visibility.Collapsed;

    protected void set_page_heading_visibility(bool visible)
    {
        page_title.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        page_subtitle.Visibility = visible && page_subtitle.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The first call moves the title and subtitle out of Body into a new heading panel inserted at
    /// the top. Later calls only replace the actions.
    /// </summary>
    protected void page_heading_actions_set(params UIElement[] actions)
    {
        if (heading_panel is null)
        {
            // An element can have only one parent, so both are removed from Body before they are
            // added to the new stack.
            Body.Children.Remove(page_title);
            Body.Children.Remove(page_subtitle);
            StackPanel heading_content = new(); heading_content.Children.Add(page_title);
            if (page_subtitle.Text.Length > 0) heading_content.Children.Add(page_subtitle);
            // The panel is given the title so it can measure the title's natural width separately
            // from the subtitle.
            heading_panel = new PageHeadingPanel(page_title) { Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetAutomationId(heading_panel, "page_heading");
            AutomationProperties.SetAutomationId(heading_actions, "page_heading_actions");
            heading_panel.Children.Add(heading_content); heading_panel.Children.Add(heading_actions);
            Body.Children.Insert(0, heading_panel);
        }
        heading_actions.Children.Clear();
        foreach (UIElement action in actions) heading_actions.Children.Add(action);
    }
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs wheel_arguments)
    {
        base.OnPreviewMouseWheel(wheel_arguments);
        // Events already handled, wheel turns with a modifier key held, zero deltas, and a system
        // setting of zero scroll lines are left to default handling.
        if (wheel_arguments.Handled || Keyboard.Modifiers != ModifierKeys.None || wheel_arguments.Delta == 0 || SystemParameters.WheelScrollLines == 0) return;
        ScrollViewer? owner = null;
        // Visual elements are walked through the visual tree, content elements and others through their logical parent.
        for (DependencyObject? source = wheel_arguments.OriginalSource as DependencyObject; source != null; source = source is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : source is FrameworkContentElement content ? content.Parent : LogicalTreeHelper.GetParent(source))
        {
            // Text inputs, combo boxes and hosted native windows keep the wheel for themselves.
            if (source is System.Windows.Controls.Primitives.TextBoxBase or ComboBox or ComboBoxItem or HwndHost) return;
            if (source is ScrollViewer candidate)
            {
                // A viewer that scrolls by items rather than pixels is left to scroll on its own.
                if (candidate.CanContentScroll) return;
                // A negative delta scrolls down; the 0.1 tolerance treats a viewer within a tenth
                // of a pixel of its end as already at the end.
                bool can_scroll = wheel_arguments.Delta < 0 ? candidate.VerticalOffset < candidate.ScrollableHeight - .1 : candidate.VerticalOffset > .1;
                // The innermost viewer that can still move wins, so an inner list at its end
                // passes the wheel on to an outer viewer.
                if (owner is null && candidate.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled && can_scroll) owner = candidate;
            }
            // Stopping at this page keeps viewers outside it from being chosen.
            if (source == this) break;
        }
        if (owner is null) return;
        // A negative setting means page-at-a-time scrolling, so one viewport per notch; otherwise
        // 40 pixels per line. Example: 3 lines gives 120 pixels per notch.
        double notch_distance = SystemParameters.WheelScrollLines < 0 ? owner.ViewportHeight : SystemParameters.WheelScrollLines * 40;
        // One notch is a delta of 120, so a delta of -120 with 3 lines moves the offset down by
        // 120.
        owner.ScrollToVerticalOffset(owner.VerticalOffset - wheel_arguments.Delta / 120.0 * notch_distance);
        wheel_arguments.Handled = true;
    }    protected string T(string ko, string en) => Services.Preferences.Text(ko, en);

    // Style: secondary actions use the scheme's card fill, text and outline brushes.
    protected Button Action(string label, Func<Task> operation, bool secondary = false)
    {
        Button action_button = new() { Content = label };
        if (secondary)
        {
            action_button.Background = (Brush?)Application.Current.Resources["CardBrush"];
            action_button.Foreground = (Brush?)Application.Current.Resources["TextBrush"];
            action_button.BorderBrush = (Brush?)Application.Current.Resources["OutlineBrush"];
            action_button.BorderThickness = new Thickness(1);
        }
        // The button stays disabled while its operation runs, and also stays disabled if the page
        // was cancelled meanwhile.
        action_button.Click += async (_, _) => { action_button.IsEnabled = false; try { await Run(operation); } finally { if (!Cancellation.IsCancellationRequested) action_button.IsEnabled = true; } };
        return action_button;
    }
    /// <summary>
    /// A cancellation is swallowed silently. Any other exception's message is shown in red in the
    /// status line, unless the page itself has been cancelled.
    /// </summary>
    protected async Task Run(Func<Task> action)
    {
        // While an application update is being prepared, the operation is dropped without any
        // status message.
        if (Services.application_update_is_preparing) return;
        // This counter is what wait_for_running_actions_to_finish_async polls.
        running_action_count++;
        // A previous error or notice is cleared before the new operation starts.
        try { Cancellation.ThrowIfCancellationRequested(); status.Text = ""; status.Visibility = Visibility.Collapsed; await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!Cancellation.IsCancellationRequested) { status.Foreground = new SolidColorBrush(Color.FromRgb(190, 57, 55)); status.Text = error.Message; status.Visibility = Visibility.Visible; } }
        finally { running_action_count--; }
    }    protected async Task<bool> wait_for_running_actions_to_finish_async()
    {
        // The count is polled every 100 ms for up to 30 seconds.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (running_action_count > 0 && !page_is_disposed && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        // The result is false if the page was disposed or if operations are still running at the
        // deadline.
        return !page_is_disposed && running_action_count == 0;
    }

    /// <summary>
    /// The update is refused while operations run or while the user may be typing. The visual tree
    /// is walked depth-first with an explicit stack.
    /// </summary>
    public virtual async Task<bool> prepare_for_application_update_async()
    {
        if (!await wait_for_running_actions_to_finish_async()) return false;
        Stack<DependencyObject> controls = new();
        controls.Push(this);
        while (controls.Count > 0)
        {
            DependencyObject control = controls.Pop();
            // A PasswordBox blocks the update whether or not it is visible; a TextBox blocks only
            // when it is visible and editable.
            if (control is PasswordBox || (control is TextBox text_box && !text_box.IsReadOnly && text_box.IsVisible)) return false;
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(control); index++)
                controls.Push(VisualTreeHelper.GetChild(control, index));
        }
        return true;
    }

    // Style: a notice uses the scheme's secondary text color rather than the
    // error color of the status line.
    protected void Notice(string message)
    {        status.Foreground = (Brush?)Application.Current.Resources["SecondaryTextBrush"];
        status.Text = message;
        // An empty or null message hides the status line.
        status.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// The label and then the input are appended to the given panel, in that order.
    /// </summary>
    protected TextBox Field(Panel panel, string label, string hint, string value = "", bool multiline = false)
    {
        panel.Children.Add(ProductTheme.Text(label));
        TextBox input = ProductTheme.Input(hint, value, multiline);
        panel.Children.Add(input);
        return input;
    }    protected bool Confirm(string message) => ProductDialog.show(Window.GetWindow(this), message, "ObbeRex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    // Layout helpers for pages built from ko/en pairs (ExperienceIntroductionPage, MembershipPage):
    // every text helper localizes through T, and automation ids name the parts for UI automation.
    protected static StackPanel PageStack(params UIElement[] children)
    {
        StackPanel stack = new();
        foreach (UIElement child in children) stack.Children.Add(child);
        return stack;
    }
    /// <summary>
    /// A Title height uses size 32 and any other value uses 22; both are bold.
    /// </summary>
    protected TextBlock PageSubtitle(string ko, string en, PageSubtitleHeights height = PageSubtitleHeights.Card) => ProductTheme.Text(T(ko, en), height == PageSubtitleHeights.Title ? 32 : 22, true);
    // The weight is an OpenType weight, 400 being normal.
    protected static TextBlock Copy(string text, double size, double weight)
    {
        TextBlock copy = ProductTheme.Text(text, size);
        // The cast drops any fraction of the weight, so 450.7 becomes 450.
        copy.FontWeight = FontWeight.FromOpenTypeWeight((int)weight);
        return copy;
    }
    protected Button Button(string ko, string en) => new() { Content = T(ko, en) };
    protected TextBlock Label(string ko, string en, bool bold) => ProductTheme.Text(T(ko, en), 16, bold);
    protected TextBlock Line(string ko, string en) => ProductTheme.Text(T(ko, en));
    protected void Add(UIElement element) => Body.Children.Add(element);
    // An empty lead pair adds no lead line.
    protected StackPanel Area(string lead_ko, string lead_en, params UIElement[] children)
    {
        StackPanel area = PageStack(children);
        // When the chosen language's lead text is empty, no lead line is inserted above the
        // children.
        if (T(lead_ko, lead_en).Length > 0)
        {
            TextBlock lead = ProductTheme.Text(T(lead_ko, lead_en));
            // A resource reference follows later changes to the brush, unlike a value read once.
            lead.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            area.Children.Insert(0, lead);
        }
        return area;
    }
    protected static UIElement Id(string automation_id, UIElement element)
    {
        AutomationProperties.SetAutomationId(element, automation_id);
        return element;
    }
    protected static void Item(string automation_id, UIElement element) => AutomationProperties.SetAutomationId(element, automation_id);
    protected static StackPanel Safety(params UIElement[] lines) => PageStack(lines);
    /// <summary>
    /// The card holds a subtitle-sized heading above the content.
    /// </summary>
    protected void AddCard(string title_ko, string title_en, UIElement content, bool grouped) => Add(Card(PageStack(PageSubtitle(title_ko, title_en), content), grouped));
    // Without the flag this is ProductTheme.Card, so pages that call Card(x) through a using static
    // of ProductTheme keep the same card.
    protected static Border Card(UIElement child, bool grouped = false) => grouped ? ProductTheme.grouped_card_create(child) : ProductTheme.Card(child);
    protected Expander DisclosurePanel(string title_ko, string title_en, string body_ko, string body_en)
    {
        Expander disclosure = new() { Header = T(title_ko, title_en), Content = ProductTheme.Text(T(body_ko, body_en)), Margin = new Thickness(0, 0, 0, 12) };
        // The foreground is bound as a resource reference so the header follows the current theme.
        disclosure.SetResourceReference(ForegroundProperty, "TextBrush");
        return disclosure;
    }
    protected string PurchaseNotice() => T("결제는 브라우저의 결제 창에서 진행되고, 완료 후 이용권 다시 확인을 눌러야 반영돼요.", "Payment is made in your browser's checkout window; select Refresh membership afterwards to apply it.");
    protected static Button Support(string automation_id, UIElement content)
    {
        Button support = new() { Content = content };
        // The style is looked up by resource key, so a missing key leaves the default button
        // style.
        support.SetResourceReference(StyleProperty, "PlainButtonStyle");
        AutomationProperties.SetAutomationId(support, automation_id);
        return support;
    }

    public virtual void Dispose()
    {
        // A second call does nothing.
        if (page_is_disposed) return;
        page_is_disposed = true;
        // Cancel runs first so that anything observing the token sees cancellation; the source is
        // disposed even if a cancellation callback throws.
        try { lifetime.Cancel(); }
        finally { lifetime.Dispose(); }
    }
}

/// <summary>The product area a page belongs to.</summary>
public enum FrontendExperienceArea { TorrozaAgent, TorrozaProject, Billing }

/// <summary>Sizes of PageSubtitle: a card heading, or a heading as large as a page title.</summary>
public enum PageSubtitleHeights { Card, Title }
