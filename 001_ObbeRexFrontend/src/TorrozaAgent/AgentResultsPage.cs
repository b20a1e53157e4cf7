/*
 * Shows the signed-in or trial user's agent projects: finished HTML results grouped by learning
 * pack, and projects without HTML listed separately as in progress. The constructor builds the
 * fixed controls and renders at once from the local project list, then the Loaded handler
 * synchronizes and renders again. The session generation captured at construction is passed to
 * VerifyGeneration before steps that depend on the account, both after awaits and inside button
 * handlers. Saving runs in order through the preview, login and membership checks, the save
 * dialog, the file write, a local save record, then synchronization and flush; opening reads a
 * local HTML file of at most 300000 bytes into a run modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using ObbeRex.Backend.TorrozaAgent;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Account;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Billing;
using ObbeRex.Frontend.Common;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class AgentResultsPage : ProductPage
{
    private readonly StackPanel result_groups = new();
    private readonly TextBlock result_status;
    /// <summary>
    /// Session generation at the moment the page was built; later account-dependent steps are
    /// checked against it rather than against whatever session is current then.
    /// </summary>
    private readonly long account_generation;

    public AgentResultsPage(AppServices services)
        : base(services, services.Preferences.Text("내 결과물 다운받기", "My results"), services.Preferences.Text("내가 만든 것을 바로 실행해 볼까요? 파일로 저장해서 간직할 수도 있어요.", "Run your creations or save an HTML file to keep."))
    {
        account_generation = services.Session.Generation;
        Body.Children.Add(ProductTheme.Row(
            Action(T("나의 기록", "My history"), async () => {
                Services.open_modal(new AgentHistoryPage(Services));
            }, true),
            Action(T("저장한 HTML 파일 열기", "Open a saved HTML file"), saved_html_open, true),
            Action(T("처음이라면? 사용 안내", "New here? How to use results"), async () => {
                Services.open_modal(new ResultUsageGuidePage(Services));
            }, true)));
        var usage = ProductTheme.Text(T("‘앱에서 실행’으로 바로 사용해 보거나, ‘HTML 파일로 저장’으로 사본을 간직해요. Windows 저장 창에서 저장할 폴더와 파일 이름을 골라 주세요.", "Use Run in app to try your work, or Save HTML to keep a copy. Choose the destination folder and file name in the Windows save dialog."), 16);
        usage.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Body.Children.Add(usage);
        Body.Children.Add(ProductTheme.Text(T("콘텐츠마다 최근 결과물 2개씩 보여드려요. 이전 작품도 계속 보관하며, 가져온 파일은 기존 작업을 덮거나 자동 업로드하지 않습니다.", "Showing two recent results per content. Earlier work is kept. Imported files never overwrite or automatically upload your projects."), 15));
        // Status is chosen in priority order: preview first, then signed out, then the signed-in
        // local view; results_refresh may replace it after synchronizing.
        result_status = ProductTheme.Text(Services.AccessPreview.is_active ? T("미리보기에서는 결과를 읽기만 하며 동기화·파일 저장을 하지 않아요.", "Preview is read only. Synchronization and file saving are unavailable.") : Services.Session.Account is null ? T("이 기기의 체험 작품입니다. 계정 결과와 파일 저장에는 로그인이 필요해요.", "These are this device's trial creations. Sign in for account results and file saving.") : T("이 기기에 보관된 결과를 표시합니다.", "Showing results saved on this device."), 14);
        result_status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Body.Children.Add(result_status);
        var refresh = Action(T("다시 불러오기", "Refresh"), results_refresh, true);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        Body.Children.Add(refresh);
        Body.Children.Add(result_groups);
        // Renders from local data before any network work, so the page shows content while the
        // Loaded refresh is still synchronizing.
        results_render();
        Loaded += async (_, _) => await results_refresh();
    }

    private async Task results_refresh()
    {
        // Preview and signed-out users never synchronize; the local render from the constructor
        // stays as it is.
        if (Services.AccessPreview.is_active || Services.Session.Account is null) return;
        try
        {
            await Services.AgentProjects.SynchronizeAsync(Cancellation);
            // Checked after the await so a sync finished under another session does not lead to a
            // render; any exception it raises lands in the general catch below.
            Services.Session.VerifyGeneration(account_generation);
            // Once the page is cancelled, its controls are left untouched even if the sync
            // succeeded.
            if (!Cancellation.IsCancellationRequested)
            {
                results_render();
                result_status.Text = T("계정 작품을 동기화했어요.", "Account creations synchronized.");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // The localized prefix ends with a space so the raw exception message can be appended
            // directly.
            if (!Cancellation.IsCancellationRequested) result_status.Text = T("동기화하지 못했어요. 이 기기의 결과는 계속 볼 수 있습니다. ", "Synchronization failed. This device's results remain available. ") + error.Message;
        }
    }

    private void results_render()
    {
        // Clearing first lets refresh call this repeatedly without duplicating cards.
        result_groups.Children.Clear();
        // Guest preview without own-data access renders nothing, and the empty-state card at the
        // end is skipped too because of the early return.
        if (Services.AccessPreview.is_active && !Services.AccessPreview.can_view_own_data)
        { result_status.Text = T("비회원 미리보기에서는 개인 작품을 표시하지 않아요. Academy의 공개 콘텐츠를 둘러보세요.", "Guest preview does not show personal creations. Explore public Academy content."); return; }
        IReadOnlyList<AgentProject> projects;
        try { projects = Services.AgentProjects.List(); }
        catch (Exception error) { result_status.Text = error.Message; return; }
        // Only projects with non-blank Html form result groups; a null pack id becomes the "" key,
        // and groups are ordered by their newest UpdatedAt, so a group whose latest item is 11:00
        // comes before one whose latest is 10:00.
        foreach (var pack_group in projects.Where(project => !string.IsNullOrWhiteSpace(project.Html)).GroupBy(project => project.LearningPackId ?? "").OrderByDescending(group => group.Max(project => project.UpdatedAt)))
        {
            // A group with no matching pack keeps pack null, which labels it Personal projects and
            // gives it the folder artwork.
            var pack = Services.Learning.Packs.FirstOrDefault(pack => ServerJson.Text(pack, "id", "") == pack_group.Key);
            var group_panel = new StackPanel();
            var group_header = new Grid();
            group_header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            group_header.ColumnDefinitions.Add(new ColumnDefinition());
            // The fallback icon applies only when pack is null, because ServerJson.Text with a ""
            // default yields a string once a pack exists.
            var cover_image = VectorIconView.create_artwork_viewport((pack is not null ? ServerJson.Text(pack, "id", "") : null) ?? "icon_preview_folder", 84);
            cover_image.Width = 150;
            cover_image.CornerRadius = new CornerRadius(10);
            cover_image.Margin = new Thickness(0, 0, 20, 12);
            group_header.Children.Add(cover_image);
            var group_heading = new StackPanel();
            group_heading.Children.Add(ProductTheme.Text(pack is null ? T("나만의 프로젝트", "Personal projects") : LearningCatalog.Localized(pack["title"], Services.Preferences.Language), 25, true));
            // Capped at two to match the Take(2) below, so a group of five projects reads "2
            // results".
            var result_count = Math.Min(2, pack_group.Count());
            var count_text = ProductTheme.Text(T($"결과물 {result_count}개", result_count == 1 ? "1 result" : $"{result_count} results"), 16);
            count_text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            group_heading.Children.Add(count_text);
            Grid.SetColumn(group_heading, 1);
            group_header.Children.Add(group_heading);
            group_panel.Children.Add(group_header);
            group_header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            group_header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Below 390 pixels the heading drops under the cover in column 0 and that column
            // stretches; at wider sizes it returns to column 1 beside an auto-sized cover.
            group_header.SizeChanged += (_, _) =>
            { var compact = group_header.ActualWidth < 390; Grid.SetRow(group_heading, compact ? 1 : 0); Grid.SetColumn(group_heading, compact ? 0 : 1); group_header.ColumnDefinitions[0].Width = compact ? new GridLength(1, GridUnitType.Star) : GridLength.Auto; cover_image.HorizontalAlignment = HorizontalAlignment.Left; };
            // Newest first, with Id breaking ties so the two shown cards stay stable between
            // renders.
            foreach (var result_project in pack_group.OrderByDescending(project => project.UpdatedAt).ThenBy(project => project.Id).Take(2))
            {
                group_panel.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 10, 0, 16) });
                var result_heading = new Grid();
                result_heading.ColumnDefinitions.Add(new ColumnDefinition());
                result_heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                result_heading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                result_heading.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var title_text = ProductTheme.Text(result_project.Title, 20, true);
                result_heading.Children.Add(title_text);
                var saved_at = result_project.UpdatedAt.ToLocalTime();
                // The pattern and the culture are both chosen from the language, so tt produces
                // the matching AM/PM designator for each pattern.
                var saved_at_pattern = Services.Preferences.Language == "en" ? "MMM d, yyyy · h:mm tt" : "yyyy년 M월 d일 tt h:mm";
                var result_date = ProductTheme.Text(saved_at.ToString(saved_at_pattern, System.Globalization.CultureInfo.GetCultureInfo(Services.Preferences.Language == "en" ? "en-US" : "ko-KR")), 15);
                result_date.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                result_date.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(result_date, 1);
                result_heading.Children.Add(result_date);
                group_panel.Children.Add(result_heading);
                // Below 650 pixels the date moves to a second row under the title and the right
                // column collapses to zero width.
                result_heading.SizeChanged += (_, _) => { var compact = result_heading.ActualWidth < 650; Grid.SetRow(result_date, compact ? 1 : 0); Grid.SetColumn(result_date, compact ? 0 : 1); result_heading.ColumnDefinitions[1].Width = compact ? new GridLength(0) : GridLength.Auto; };
                group_panel.Children.Add(ProductTheme.Row(
                    Action(T("앱에서 실행", "Run in app"), async () =>
                    {
                        // Html is non-null here because the grouping above kept only projects with
                        // non-blank Html.
                        Services.open_modal(new ResultRunPage(Services, result_project.Html!, result_project.Title));
                    }, true),
                    Action(T("HTML 파일로 저장", "Save HTML file"), async () =>
                    {
                        // Preview is refused before any session, login or membership work is done.
                        if (Services.AccessPreview.is_active) { Notice(T("미리보기에서는 파일을 저장하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not save files. Return to All access.")); return; }
                        Services.Session.VerifyGeneration(account_generation);
                        if (Services.Session.Account is null) { Services.open_modal(new LoginPage(Services)); return; }
                        // Membership is refreshed before the entitlement check; a project without
                        // a pack id is checked as personal-project.
                        await Services.Membership.RefreshAsync(Cancellation);
                        if (!Services.Membership.CanUseAcademy(result_project.LearningPackId ?? "personal-project"))
                        {
                            Services.open_modal(new MembershipPage(Services));
                            return;
                        }
                        // OverwritePrompt makes Windows ask before replacing an existing file;
                        // index.html is only the suggested name.
                        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "HTML (*.html)|*.html", FileName = "index.html", DefaultExt = ".html", AddExtension = true, OverwritePrompt = true };
                        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                        // Rechecked after the modal dialog closes, in case preview became active
                        // while it was open.
                        if (Services.AccessPreview.is_active) return;
                        await File.WriteAllTextAsync(dialog.FileName, result_project.Html!, Cancellation);
                        // Generation is verified again after the write so the save record is
                        // attributed to the account that opened the page.
                        Services.Session.VerifyGeneration(account_generation);
                        // The save is recorded locally before any network call, so a sync failure
                        // below still leaves it queued.
                        Services.Results.RecordCompletedSave(result_project, Services.Session.Account.AccountId);
                        Notice(T("파일을 저장했어요. 기록을 동기화하고 있습니다.", "File saved. Synchronizing its record."));
                        // Projects are synchronized before the results flush; on failure the file
                        // already written stays and the notice says the server record is pending.
                        try { await Services.AgentProjects.SynchronizeAsync(Cancellation); await Services.Results.FlushAsync(Cancellation); Notice(T("파일과 저장 기록을 저장했어요.", "File and save record saved.")); }
                        catch (Exception error) { Notice(T("파일은 저장했어요. 서버 기록은 전송 대기 중입니다. ", "File saved. Its server record is pending. ") + error.Message); }
                    }, true),
                    Action(T("이어서 만들기", "Continue creating"), async () => {
                        Services.Navigate(new WorkspacePage(Services, result_project, null));
                    }, true)));
            }
            var pack_card = ProductTheme.Card(group_panel);
            pack_card.SetResourceReference(Border.BackgroundProperty, "PageBrush");
            pack_card.CornerRadius = new CornerRadius(24);
            pack_card.Padding = new Thickness(20);
            result_groups.Children.Add(pack_card);
        }
        // In-progress projects are not capped at two like results are; every project with blank
        // Html is listed, newest first.
        var in_progress = projects.Where(project => string.IsNullOrWhiteSpace(project.Html)).OrderByDescending(project => project.UpdatedAt).ThenBy(project => project.Id).ToArray();
        if (in_progress.Length > 0)
        {
            var in_progress_group = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };
            // Automation ids give UI tests stable handles; per-project ids below append the
            // project Id in "N" format.
            AutomationProperties.SetAutomationId(in_progress_group, "agent_in_progress_projects");
            in_progress_group.Children.Add(ProductTheme.Text(T("만드는 중인 프로젝트", "Projects in progress"), 25, true));
            foreach (var in_progress_project in in_progress)
            {
                var project_panel = new StackPanel { Children = { ProductTheme.Text(in_progress_project.Title, 20, true) } };
                var updated_at = in_progress_project.UpdatedAt.ToLocalTime();
                // This date uses a 24-hour pattern without an explicit culture, unlike the result
                // dates above.
                project_panel.Children.Add(ProductTheme.Text(updated_at.ToString(Services.Preferences.Language == "en" ? "yyyy-MM-dd HH:mm" : "yyyy년 M월 d일 HH:mm"), 13));
                var resume_button = Action(T("이어서 만들기", "Continue creating"), async () => {
                    // Checked at click time, since the button may be pressed long after rendering.
                    Services.Session.VerifyGeneration(account_generation);
                    Services.Navigate(new WorkspacePage(Services, in_progress_project, null));
                }, true);
                resume_button.HorizontalAlignment = HorizontalAlignment.Left;
                AutomationProperties.SetAutomationId(resume_button, "agent_in_progress_resume_" + in_progress_project.Id.ToString("N"));
                project_panel.Children.Add(resume_button);
                var project_card = ProductTheme.Card(project_panel);
                AutomationProperties.SetAutomationId(project_card, "agent_in_progress_project_" + in_progress_project.Id.ToString("N"));
                in_progress_group.Children.Add(project_card);
            }
            result_groups.Children.Add(in_progress_group);
        }
        // Reached only when no result group and no in-progress project was added.
        if (result_groups.Children.Count == 0) result_groups.Children.Add(ProductTheme.Card(ProductTheme.Text(T("아직 저장한 결과물이 없어요. Academy에서 만들거나 나만의 프로젝트를 시작해 보세요.", "No saved creations yet. Start a lesson in Academy or create your own project."), 18, false)));
    }

    private async Task saved_html_open()
    {
        // Uses the same guest-preview rule as results_render, so personal files are not opened
        // there either.
        if (Services.AccessPreview.is_active && !Services.AccessPreview.can_view_own_data)
        { Notice(T("비회원 미리보기에서는 개인 파일을 열지 않아요.", "Guest preview does not open personal files.")); return; }
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "HTML (*.html;*.htm)|*.html;*.htm", Multiselect = false, CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        Services.Session.VerifyGeneration(account_generation);
        // FileShare.Read lets other processes keep reading the file while it is open here.
        using var selected_file = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The reported length is checked first so an oversized file fails before any read.
        if (selected_file.Length > 300000L)
        { throw new InvalidDataException(T("일반 HTML은 300KB 이하로 골라 주세요. 정규 격리 내보내기 파일 복원은 아직 연결되지 않았습니다.", "Choose an HTML file of 300KB or less. Canonical isolated export restoration is not connected yet.")); }
        using var file_buffer = new MemoryStream();
        var read_buffer = new byte[16 * 1024];
        // Reads in 16 KiB chunks and checks the limit again on every chunk, so a file that grows
        // after the length check still stops: 290000 buffered plus 16384 read exceeds 300000 and
        // throws.
        while (true)
        {
            var count = await selected_file.ReadAsync(read_buffer, Cancellation);
            if (count == 0) break;
            if (file_buffer.Length + count > 300000L) throw new InvalidDataException(T("파일이 허용 크기를 초과했습니다.", "File exceeds the allowed size."));
            file_buffer.Write(read_buffer, 0, count);
        }
        // throwOnInvalidBytes is true, so bytes that are not valid UTF-8 raise an exception
        // instead of being replaced.
        var html = new System.Text.UTF8Encoding(false, true).GetString(file_buffer.ToArray());
        // The file only opens in the run modal with its file name as the title; nothing is added
        // to the project list or uploaded here.
        Services.open_modal(new ResultRunPage(Services, html, Path.GetFileName(dialog.FileName)));
    }
}
