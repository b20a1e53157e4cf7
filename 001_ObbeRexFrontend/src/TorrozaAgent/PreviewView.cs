/*
 * Shows a generated HTML document in a WebView2 browser inside a WPF Grid, and shows a native
 * guidance panel when there is nothing to show, while loading, or after a failure. ShowHtmlAsync
 * lets one request at a time create or reuse the browser, using a one-slot semaphore. Each request
 * takes a version number, and only the newest request may change the UI. The browser is configured
 * once with locked-down settings and event handlers. Those handlers share the navigation fields
 * with ShowHtmlAsync, which injects a Content-Security-Policy, navigates by string and waits for
 * the matching completion. ToggleFullscreen moves the control into a maximized window and back,
 * and Dispose cancels pending work and tears the browser down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class PreviewView : Grid, IDisposable
{
    /// <summary>
    /// Shared by every PreviewView and keyed by the full path of the data folder, so concurrent
    /// callers await the same creation Task. A faulted or canceled task is removed so that a later
    /// call starts a new creation.
    /// </summary>
    static readonly Dictionary<string, Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>> browser_environments = new();
    /// <summary>
    /// Copied in the constructor because reading Token from a disposed CancellationTokenSource
    /// throws, and preview_lifetime is disposed in Dispose while requests may still be unwinding.
    /// </summary>
    readonly CancellationToken preview_lifetime_token;
    readonly Border native_guidance;
    readonly TextBlock guidance_text;
    readonly TextBlock guidance_detail;
    readonly Image empty_folder_icon;
    Microsoft.Web.WebView2.Wpf.WebView2? browser;
    /// <summary>
    /// Set to null before the browser is removed, so event handlers that compare it by reference to
    /// their own core ignore events from an abandoned browser.
    /// </summary>
    Microsoft.Web.WebView2.Core.CoreWebView2? browser_core;
    public string language_code
    {
        get => selected_language_code;
        // Any value other than "en" becomes "ko"; for example "fr" stores "ko". The guidance text
        // is rewritten only in the empty state, so a loading or error message is not replaced.
        set
        {
            selected_language_code = value == "en" ? "en" : "ko";
            if (!document_has_content && guidance_text is not null)
            {
                guidance_text.Text = selected_language_code == "en" ? "Your creation will appear here" : "만든 결과물이 여기에 나타나요";
                guidance_detail.Text = selected_language_code == "en" ? "Describe what you want to create in Chat." : "대화창에 만들고 싶은 것을 적어 주세요.";
            }
        }
    }
    /// <summary>
    /// Lets only one ShowHtmlAsync at a time create, configure and navigate the browser.
    /// </summary>
    readonly SemaphoreSlim initialization_gate = new(1, 1);
    readonly CancellationTokenSource preview_lifetime = new();
    /// <summary>
    /// Holds the linked source of the newest request, so a newer request can cancel the older one's
    /// waits.
    /// </summary>
    CancellationTokenSource? document_request_cancellation;
    TaskCompletionSource<bool>? document_navigation_completion;
    /// <summary>
    /// Filled in by NavigationStarting when the exact document starts loading. NavigationCompleted
    /// reacts only to this id.
    /// </summary>
    ulong? document_navigation_id;
    /// <summary>
    /// Holds the exact string passed to NavigateToString. It is cleared once its navigation is
    /// claimed, so no second navigation can match it.
    /// </summary>
    string? pending_navigation_document;
    /// <summary>
    /// Holds the request version the pending navigation belongs to. Both handlers require it to
    /// equal document_version.
    /// </summary>
    int navigation_document_version;
    Window? fullscreen_window;
    bool preview_disposed;
    bool browser_is_secured;
    bool document_has_content;
    string selected_language_code = "ko";
    /// <summary>
    /// Increased by each non-rejected request and by Dispose. For example, request A takes 1 and
    /// request B takes 2 while A waits for the gate; A then sees 2 ≠ 1 after the wait and returns
    /// without touching the UI.
    /// </summary>
    int document_version;
    public PreviewView()
    {
        preview_lifetime_token = preview_lifetime.Token;
        MinWidth = 0;
        MinHeight = 300;
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The browser is not ready during the first interactive guidance frame.
        // Print an opaque host-owned background first so WebView2's white initial
        // frame cannot appear as a white or partially dark preview window.
        SetResourceReference(BackgroundProperty, "PageBrush");

        // The initial text is Korean because selected_language_code starts as "ko".
        guidance_text = ProductTheme.Text("만든 결과물이 여기에 나타나요", 20, true);
        guidance_text.TextAlignment = System.Windows.TextAlignment.Center;
        guidance_detail = ProductTheme.Text("대화창에 만들고 싶은 것을 적어 주세요.", 15, false);
        guidance_detail.TextAlignment = System.Windows.TextAlignment.Center;
        guidance_detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        empty_folder_icon = VectorIconView.Create("icon_preview_folder", 40);
        empty_folder_icon.Width = 48;
        empty_folder_icon.Margin = new System.Windows.Thickness(0, 0, 0, 18);
        empty_folder_icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(empty_folder_icon); stack.Children.Add(guidance_text); stack.Children.Add(guidance_detail);
        native_guidance = new Border { Child = stack, Padding = new System.Windows.Thickness(24), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
        native_guidance.SetResourceReference(Border.BackgroundProperty, "PageBrush");
        Children.Add(native_guidance);
        AutomationProperties.SetAutomationId(native_guidance, "preview_status_panel");
        AutomationProperties.SetAutomationId(guidance_text, "preview_status");
        AutomationProperties.SetAutomationId(guidance_detail, "preview_status_detail");
        // Added after the guidance panel so it draws above it. It is not hit-testable, so clicks
        // pass through to the content below.
        var boundary = new Border { BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(12), IsHitTestVisible = false };
        boundary.SetResourceReference(Border.BorderBrushProperty, "OutlineBrush");
        Children.Add(boundary);
    }
    /// <summary>
    /// Must run on the UI thread because it changes WPF elements. It completes when the document
    /// has finished loading. It throws TimeoutException after 30 seconds,
    /// PreviewNavigationException on a failed load, and InvalidOperationException wrapping other
    /// errors. Cancellation by the caller or by Dispose surfaces as OperationCanceledException.
    /// </summary>
    public async Task ShowHtmlAsync(string document, string dataDirectory, CancellationToken cancellation)
    {
        if (preview_disposed) return;
        // Counts UTF-8 bytes rather than characters; 700,000 Korean syllables at 3 bytes each
        // (2,100,000 bytes) are rejected. The check runs before the version increment, so a
        // rejected document leaves the current preview as it is.
        if (Encoding.UTF8.GetByteCount(document) > 2_000_000) throw new InvalidDataException("미리보기 문서가 너무 큽니다.");
        var requested_version = Interlocked.Increment(ref document_version);
        // The previous request and its navigation state are dropped before anything awaits, so an
        // older navigation cannot complete this request.
        document_request_cancellation?.Cancel();
        document_request_cancellation = null;
        document_navigation_completion?.TrySetCanceled();
        document_navigation_completion = null;
        document_navigation_id = null;
        pending_navigation_document = null;
        // A null-free but whitespace-only document counts as empty. The browser is destroyed and
        // the guidance shown without taking the gate.
        document_has_content = !string.IsNullOrWhiteSpace(document);
        if (!document_has_content)
        {
            guidance_text.Text = language_code == "en" ? "Your creation will appear here" : "만든 결과물이 여기에 나타나요";
            guidance_detail.Text = language_code == "en" ? "Describe what you want to create in Chat." : "대화창에 만들고 싶은 것을 적어 주세요.";
            guidance_detail.Visibility = Visibility.Visible;
            empty_folder_icon.Visibility = Visibility.Visible;
            native_guidance.Visibility = Visibility.Visible;
            browser_core = null;
            if (browser is not null)
            {
                Children.Remove(browser);
                browser.Dispose();
                browser = null;
            }
            browser_is_secured = false;
            return;
        }
        // Ends on caller cancellation, on Dispose, or after 30 seconds.
        using var linked_cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation, preview_lifetime_token);
        linked_cancellation.CancelAfter(TimeSpan.FromSeconds(30));
        document_request_cancellation = linked_cancellation;
        var gate_entered = false;
        TaskCompletionSource<bool>? requested_navigation_completion = null;
        try
        {
            // If this wait is canceled, gate_entered stays false, so finally does not release a
            // slot it never took.
            await initialization_gate.WaitAsync(linked_cancellation.Token);
            gate_entered = true;
            if (preview_disposed || requested_version != document_version) return;
            guidance_text.Text = language_code == "en" ? "Opening preview…" : "미리보기를 열고 있어요…";
            native_guidance.Visibility = Visibility.Visible;
            guidance_detail.Visibility = Visibility.Collapsed;
            empty_folder_icon.Visibility = Visibility.Collapsed;
            // WebView2 hosts a native window that draws over WPF siblings, so the browser must be
            // hidden for the guidance panel to be seen.
            if (browser is not null) browser.Visibility = Visibility.Hidden;
            // The browser is rebuilt when it is missing or when an earlier attempt never finished
            // configuring it.
            if (browser is null || !browser_is_secured)
            {
                browser_core = null;
                if (browser is not null) { Children.Remove(browser); browser.Dispose(); browser = null; }
                var environment_path = Path.GetFullPath(Path.Combine(dataDirectory, "webview-preview"));
                if (!browser_environments.TryGetValue(environment_path, out var environment_task))
                {
                    // A null browser folder selects the installed runtime. The path becomes the
                    // user data folder, and the switches turn off background networking and
                    // component updates.
                    environment_task = Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        null, environment_path, new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions("--disable-background-networking --disable-component-update"));
                    browser_environments[environment_path] = environment_task;
                }
                Microsoft.Web.WebView2.Core.CoreWebView2Environment browser_environment;
                try
                {
                    browser_environment = await environment_task.WaitAsync(linked_cancellation.Token);
                }
                catch
                {
                    // The entry is removed only when the shared task itself failed. If only this
                    // request's wait was canceled, the task stays usable for others.
                    if (environment_task.IsFaulted || environment_task.IsCanceled) browser_environments.Remove(environment_path);
                    throw;
                }
                linked_cancellation.Token.ThrowIfCancellationRequested();
                if (preview_disposed) return;
                browser = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch, MinWidth = 0, MinHeight = 0 };
                // Index 0 keeps the guidance panel and the rounded boundary above the browser in
                // the Grid's order.
                Children.Insert(0, browser);
                await browser.EnsureCoreWebView2Async(browser_environment).WaitAsync(linked_cancellation.Token);
                linked_cancellation.Token.ThrowIfCancellationRequested();
                // Returning here leaves browser_is_secured false, so the next call discards this
                // browser and builds a new one.
                if (preview_disposed || requested_version != document_version || browser?.CoreWebView2 is null) return;
                var core = browser.CoreWebView2;
                browser_core = core;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                // Deny all WebView2 permission requests without remembering the decision.
                core.PermissionRequested += (_, permission) =>
                {
                    permission.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                    permission.SavesInProfile = false;
                };
                // Ignore window.open/target-blank requests. TorroZa does not own
                // popup windows, so returning a native host would not be safe.
                core.NewWindowRequested += (_, popup) =>
                {
                    popup.Handled = true;
                };
                // Script cannot start downloads.
                core.DownloadStarting += (_, download) => { download.Cancel = true; };
                // A document supplied through NavigateToString may navigate
                // only to that exact document. External URLs are rejected
                // before browsing begins.
                core.NavigationStarting += (_, navigation) =>
                {
                    // True only while this core is current, the pending navigation belongs to the
                    // newest version, its completion is unfinished, no navigation has been claimed
                    // yet, and a document is waiting.
                    var loading_document = !preview_disposed
                        && ReferenceEquals(browser_core, core)
                        && navigation_document_version == document_version
                        && document_navigation_completion is not null
                        && !document_navigation_completion.Task.IsCompleted
                        && !document_navigation_id.HasValue
                        && pending_navigation_document is not null;
                    var uri = navigation.Uri;
                    // about:blank and about:srcdoc are always allowed, but they count as the
                    // document only while one is being loaded.
                    var preview_origin = uri is "about:blank" or "about:srcdoc";
                    // NavigateToString can show up as a data: URI. Such a URI is accepted only if
                    // its decoded content equals the pending string.
                    var exact_document = loading_document && (preview_origin || navigation_data_document_matches(navigation.Uri, pending_navigation_document));
                    if (!preview_origin && !exact_document)
                    {
                        navigation.Cancel = true;
                        return;
                    }
                    if (!exact_document) return;
                    document_navigation_id = navigation.NavigationId;
                    pending_navigation_document = null;
                };
                // Every subframe navigation is canceled, which matches frame-src 'none' in the
                // injected policy.
                core.FrameNavigationStarting += (_, navigation) => { navigation.Cancel = true; };
                // Allow only data: and about: requests; every other request is
                // answered with an empty 403 response.
                core.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                // data: and about: requests get no Response, so they load normally. Any other URI
                // receives an empty 403 instead of reaching the network.
                core.WebResourceRequested += (_, resource) =>
                {
                    if (!resource.Request.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                        && !resource.Request.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                        resource.Response = browser_environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "");
                };
                core.NavigationCompleted += (_, navigation) =>
                {
                    // Only the navigation claimed in NavigationStarting, for the current core and
                    // version, may settle the pending completion.
                    if (preview_disposed
                        || !ReferenceEquals(browser_core, core)
                        || navigation_document_version != document_version
                        || document_navigation_id != navigation.NavigationId
                        || document_navigation_completion is null
                        || document_navigation_completion.Task.IsCompleted) return;
                    // A failure carries WebErrorStatus as an int together with the HTTP status
                    // code, for the diagnostic text.
                    if (navigation.IsSuccess) document_navigation_completion.TrySetResult(true);
                    else document_navigation_completion.TrySetException(
                        new PreviewNavigationException(
                            (int)navigation.WebErrorStatus,
                            navigation.HttpStatusCode));
                };
                // Set only after every handler is attached. Until then, any failure or
                // cancellation discards the browser.
                browser_is_secured = true;
            }
            linked_cancellation.Token.ThrowIfCancellationRequested();
            if (preview_disposed || requested_version != document_version || browser_core is null) return;
            var web_core = browser_core;
            // The policy blocks network access and subframes and allows inline script and style
            // and data/blob media. The random meta value makes each injected string unique, even
            // when the same HTML is shown twice.
            var csp = @"<meta http-equiv=""Content-Security-Policy"" content=""default-src 'none'; script-src 'unsafe-inline' 'unsafe-eval'; style-src 'unsafe-inline'; img-src data: blob:; media-src data: blob:; font-src data:; connect-src 'none'; frame-src 'none'; form-action 'none'; base-uri 'none'; worker-src 'none'""><meta name=""torroza-preview-document"" content=""" + Guid.NewGuid().ToString("N") + @""">";
            // The \b keeps "<header>" from matching. With "<head lang=x>", the meta tags go right
            // after that tag; if there is no head tag, they are prepended.
            var head = System.Text.RegularExpressions.Regex.Match(document, @"<head\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // RunContinuationsAsynchronously keeps this method's continuation from running inline
            // inside the NavigationCompleted handler.
            requested_navigation_completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            document_navigation_completion = requested_navigation_completion;
            navigation_document_version = requested_version;
            document_navigation_id = null;
            pending_navigation_document = head.Success ? document.Insert(head.Index + head.Length, csp) : csp + document;
            if (browser is not null) browser.Visibility = Visibility.Hidden;
            web_core.NavigateToString(pending_navigation_document);
            // Ends on successful completion, on a PreviewNavigationException, or on cancellation
            // or timeout of the linked token.
            await requested_navigation_completion.Task.WaitAsync(linked_cancellation.Token);
            linked_cancellation.Token.ThrowIfCancellationRequested();
            if (preview_disposed || requested_version != document_version)
                return;
            // The browser is revealed only after its own navigation succeeded and the request is
            // still the newest.
            if (browser is not null) browser.Visibility = Visibility.Visible;
            native_guidance.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            // A timeout is a linked cancellation that came from neither the caller nor Dispose,
            // while this is still the newest request. A newer request also cancels this token at
            // its start, but it changes document_version, so that case is not reported as a
            // timeout.
            var timed_out = linked_cancellation.IsCancellationRequested
                && !cancellation.IsCancellationRequested
                && !preview_lifetime_token.IsCancellationRequested
                && requested_version == document_version;
            // A cancellation can arrive while EnsureCoreWebView2Async is running. Destroy a
            // browser that never became browser_is_secured, or one that timed out, rather
            // than leaving it for a later attempt.
            if (gate_entered && (!browser_is_secured || timed_out) && browser is not null)
            {
                browser_core = null;
                Children.Remove(browser); browser!.Dispose(); browser = null; browser_is_secured = false;
            }
            // Only a real timeout becomes a TimeoutException with its own guidance. Other
            // cancellations are rethrown unchanged.
            if (timed_out && !preview_disposed)
            {
                guidance_text.Text = language_code == "en"
                    ? "Preview took too long. Press Run again."
                    : "미리보기 응답 시간이 초과됐어요. 다시 실행을 눌러 주세요.";
                guidance_detail.Text = language_code == "en" ? "Time limit: 30 seconds" : "제한 시간: 30초";
                guidance_detail.Visibility = Visibility.Visible;
                empty_folder_icon.Visibility = Visibility.Collapsed;
                native_guidance.Visibility = Visibility.Visible;
                throw new TimeoutException(language_code == "en"
                    ? "Preview timed out after 30 seconds."
                    : "미리보기 제한 시간 30초를 초과했습니다.");
            }
            throw;
        }
        catch (Exception error)
        {
            // Navigation failures report the WebView2 status codes, and any other error reports
            // its HResult.
            var diagnostic = error is PreviewNavigationException navigation
                ? $"WebErrorStatus: {navigation.web_error_status} · HTTP: {navigation.http_status_code}"
                : $"HRESULT: {error.HResult}";
            // A stale request still cleans up below but leaves the newer request's guidance alone.
            if (!preview_disposed && requested_version == document_version)
            {
                guidance_text.Text = error is PreviewNavigationException
                    ? (language_code == "en" ? "Preview could not load. Press Run again." : "미리보기를 표시하지 못했어요. 다시 실행을 눌러 주세요.")
                    : (language_code == "en" ? "Preview unavailable. Check WebView2 Runtime, then press Run again." : "미리보기를 열지 못했어요. WebView2 Runtime을 확인한 뒤 다시 실행해 주세요.");
                guidance_detail.Text = diagnostic;
                guidance_detail.Visibility = Visibility.Visible;
                empty_folder_icon.Visibility = Visibility.Collapsed;
                native_guidance.Visibility = Visibility.Visible;
            }
            // Keep retries safe by starting the next attempt with a fresh browser.
            if (gate_entered)
            {
                browser_core = null;
                if (browser is not null)
                {
                    Children.Remove(browser);
                    browser.Dispose();
                    browser = null;
                }
                browser_is_secured = false;
            }
            // Navigation failures are rethrown as they are. Other errors are wrapped with a
            // localized message and the diagnostic.
            if (error is PreviewNavigationException) throw;
            throw new InvalidOperationException((language_code == "en" ? "Preview could not open. " : "미리보기를 열지 못했습니다. ") + diagnostic, error);
        }
        finally
        {
            // The shared navigation state is cleared only if it still belongs to this request,
            // because a newer request may already have replaced it.
            if (ReferenceEquals(document_navigation_completion, requested_navigation_completion))
            {
                document_navigation_completion = null;
                document_navigation_id = null;
                pending_navigation_document = null;
            }
            // Settles the completion if it is still pending, so nothing keeps waiting on it. This
            // does nothing when it already completed.
            requested_navigation_completion?.TrySetCanceled();
            if (ReferenceEquals(document_request_cancellation, linked_cancellation)) document_request_cancellation = null;
            if (gate_entered) initialization_gate.Release();
        }
    }
    static bool navigation_data_document_matches(string navigation_uri, string? expected_document)
    {
        // Bounded validation for WebView2's data URI form: accept only a
        // text/html data URI whose decoded content equals the expected document.
        if (!navigation_uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || navigation_uri.Length > 8_000_000)
            return false;
        // The comma is searched from index 5, just after "data:". This limits the media type to
        // 123 characters and rejects any '#' fragment after the comma.
        var comma = navigation_uri.IndexOf(',', 5);
        if (comma < 5 || comma > 128 || navigation_uri.IndexOf('#', comma + 1) >= 0) return false;
        // For example, "data:text/html;charset=utf-8;base64,PGgxPg" splits into "text/html",
        // "charset=utf-8" and "base64".
        var media_type = navigation_uri.Substring(5, comma - 5).Split(';');
        if (!string.Equals(media_type[0], "text/html", StringComparison.OrdinalIgnoreCase)) return false;
        bool encoded = false, utf8 = false;
        // charset=utf-8 may appear once and only before base64, and base64 only as the last
        // parameter. So "text/html;base64;charset=utf-8" is rejected, as is any other parameter.
        for (var index = 1; index < media_type.Length; index++)
        {
            if (string.Equals(media_type[index], "charset=utf-8", StringComparison.OrdinalIgnoreCase) && !utf8 && !encoded) utf8 = true;
            else if (string.Equals(media_type[index], "base64", StringComparison.OrdinalIgnoreCase) && !encoded && index == media_type.Length - 1) encoded = true;
            else return false;
        }
        try
        {
            // The payload is percent-decoded first. A base64 payload is then decoded as strict
            // UTF-8, so invalid bytes throw and the result is false instead of a partial match.
            var payload = Uri.UnescapeDataString(navigation_uri[(comma + 1)..]);
            var decoded = encoded
                ? new UTF8Encoding(false, true).GetString(Convert.FromBase64String(payload))
                : payload;
            return string.Equals(decoded, expected_document, StringComparison.Ordinal);
        }
        catch (Exception error) when (error is FormatException or ArgumentException) { return false; }
    }
    /// <summary>
    /// A second call while fullscreen closes the window, and the Closed handler puts the control
    /// back. The control's parent must be a Panel.
    /// </summary>
    public void ToggleFullscreen(Window owner)
    {
        if (preview_disposed) return;
        if (fullscreen_window is not null)
        {
            fullscreen_window.Close();
            return;
        }
        if (Parent is not Panel original_parent)
            throw new InvalidOperationException("미리보기 부모를 확인해 주세요.");

        // The index and height are kept for restoring later. A NaN Height lets the control fill
        // the window.
        var original_index = original_parent.Children.IndexOf(this);
        var original_height = Height;
        original_parent.Children.Remove(this);
        Height = double.NaN;

        var exit = new Button
        {
            Content = language_code == "en" ? "Close  ×  Esc" : "닫기  ×  Esc",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MinHeight = 44,
            Margin = new System.Windows.Thickness(12),
        };
        DockPanel.SetDock(exit, System.Windows.Controls.Dock.Top);
        var frame = new DockPanel();
        frame.SetResourceReference(Panel.BackgroundProperty, "PageBrush");
        frame.Children.Add(exit);
        frame.Children.Add(this);

        fullscreen_window = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowState = WindowState.Maximized,
            Content = frame,
        };
        exit.Click += (_, _) => fullscreen_window?.Close();
        fullscreen_window.PreviewKeyDown += (_, key) =>
        {
            if (key.Key != Key.Escape) return;
            key.Handled = true;
            fullscreen_window?.Close();
        };
        // The Closed handler detaches the control from the frame first, since an element can have
        // only one parent.
        fullscreen_window.Closed += (_, _) =>
        {
            frame.Children.Remove(this);
            fullscreen_window = null;
            if (preview_disposed) return;
            Height = original_height;
            // The index is clamped in case the parent lost children meanwhile; an index of 3 with
            // 2 remaining children inserts at 2.
            original_parent.Children.Insert(Math.Min(original_index, original_parent.Children.Count), this);
        };
        fullscreen_window.Show();
        exit.Focus();
    }
    /// <summary>
    /// Repeated calls do nothing. The version increment makes running requests stale, and
    /// cancelling the lifetime ends their waits. Closing fullscreen runs the Closed handler, which
    /// sees preview_disposed and does not reattach the control. The lifetime source is disposed
    /// last.
    /// </summary>
    public void Dispose()
    {
        if (preview_disposed) return;
        preview_disposed = true;
        Interlocked.Increment(ref document_version);
        document_navigation_completion?.TrySetCanceled();
        document_navigation_completion = null;
        document_navigation_id = null;
        pending_navigation_document = null;
        preview_lifetime.Cancel();
        document_request_cancellation = null;
        browser_core = null;
        fullscreen_window?.Close();
        browser?.Dispose();
        browser = null;
        browser_is_secured = false;
        Children.Clear();
        preview_lifetime.Dispose();
    }

    /// <summary>
    /// Carries the WebView2 error status and the HTTP status code so that ShowHtmlAsync can build
    /// its diagnostic text.
    /// </summary>
    sealed class PreviewNavigationException(int webErrorStatus, int httpStatusCode) : InvalidOperationException($"미리보기 문서를 표시하지 못했습니다. WebErrorStatus: {webErrorStatus}, HTTP: {httpStatusCode}")
    {
        public int web_error_status { get; } = webErrorStatus;
        public int http_status_code { get; } = httpStatusCode;
    }
}
