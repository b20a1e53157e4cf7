/*
 * Builds three WPF pages for projects: a landing list, a create form and an invite-code join form.
 * ProjectListPage builds its hero card, status line, project panel and course grid in the
 * constructor. When the page loads, it fetches the user's projects and swaps the hero card for one
 * card per project if any exist. Its create and join buttons go through project_form_open, which
 * sends signed-out users to LoginPage and otherwise opens NewProjectPage or ProjectJoinPage as a
 * modal. Both forms do nothing but show a notice while access preview is active. On success each
 * form closes itself and navigates onward.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.Account;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObbeRex.Frontend.TorrozaProject;

/// <summary>프로젝트 IDE의 첫 목록 화면입니다.</summary>
public sealed class ProjectListPage : ProductPage
{
    /// <summary>
    /// Starts collapsed and is shown by projects_receive only when at least one project comes back;
    /// with no projects, the hero card's start button is the way to create one.
    /// </summary>
    readonly Button new_project_button;
    /// <summary>
    /// Hidden by projects_receive as soon as the list is non-empty, so returning users see their
    /// projects first.
    /// </summary>
    readonly Border hero_card;
    /// <summary>
    /// Its first text depends on the preview and sign-in state; projects_receive replaces it after
    /// a successful load.
    /// </summary>
    readonly TextBlock list_status;
    readonly StackPanel projects_panel = new();

    /// <summary>서버 프로젝트 화면을 작성합니다.</summary>
    public ProjectListPage(AppServices services) : base(services, "TORROZA Project", services.Preferences.Text(
        "주변의 문제를 찾고, AI·데이터·코딩으로 함께 해결해 봐요.", "Explore problems and solve them through AI, data, and coding."))
    {
        SetResourceReference(BackgroundProperty, "CardBrush");
        Body.SetResourceReference(Panel.BackgroundProperty, "CardBrush");
        // The handler returns an already completed task because opening the form is synchronous.
        new_project_button = Action(T("새 프로젝트", "New project"), () => { project_form_open(joining: false); return Task.CompletedTask; });
        new_project_button.Visibility = Visibility.Collapsed;
        Button join_project_button = Action(
            T("초대 코드로 공동 프로젝트 참여", "Join with invite code"),
            () => { project_form_open(joining: true); return Task.CompletedTask; });
        // The join button sits flush and the new-project button is spaced 8 units to its right,
        // keeping join first in the heading row.
        join_project_button.Margin = new(0); new_project_button.Margin = new(8,0,0,0);
        // 비프로젝트 사용자에게 신규 생성에 가까운 문구를 보여주지 않도록, 참여 버튼을 앞으로 둡니다.
        join_project_button.VerticalAlignment = new_project_button.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(join_project_button, "project_join_with_code");
        AutomationProperties.SetAutomationId(new_project_button, "project_create_new");
        page_heading_actions_set([join_project_button, new_project_button]);

        // 제품 스크린샷의 큰 “새 프로젝트”와 D→A→B→C→E→F 첫 줄 과정 카드 레이아웃입니다.
        var hero_layout = new Grid { Margin = new(6) };
        hero_layout.ColumnDefinitions.Add(new());
        // With star widths 1 and 0.45, the artwork column gets about 0.45 / 1.45 ≈ 31% of the
        // width until SizeChanged collapses it.
        hero_layout.ColumnDefinitions.Add(new() { Width = new(0.45, GridUnitType.Star) });
        var hero_copy = new StackPanel();
        hero_copy.Children.Add(ProductTheme.Text(T("아이디어에서 시작해요", "Start with an idea"), 15));
        var hero_title = ProductTheme.Text(T("작은 궁금증을\n나만의 프로젝트로", "Turn a small question\ninto your own project"), 34, true);
        hero_copy.Children.Add(hero_title);
        hero_copy.Children.Add(ProductTheme.Text(T(
            "관심 있는 문제를 고르고, 생각을 하나씩 적어 봐요.\nAI·데이터·코딩으로 해결할 방법을 함께 찾아요.",
            "Choose a problem and write down your ideas.\nExplore solutions with AI, data and coding."), 17));
        Button start_button = Action(T("첫 프로젝트 만들기 →", "Create your first project →"), () => { project_form_open(joining: false); return Task.CompletedTask; });
        start_button.HorizontalAlignment = HorizontalAlignment.Left; start_button.MaxWidth = 420;
        start_button.Margin = new(0, 10, 0, 0); start_button.Padding = new(24, 15, 24, 15);
        hero_copy.Children.Add(start_button);
        hero_layout.Children.Add(hero_copy);
        Image hero_artwork = VectorIconView.Create("worksheet", 260);
        Grid.SetColumn(hero_artwork, 1); hero_layout.Children.Add(hero_artwork);
        hero_card = ProductTheme.Card(hero_layout); hero_card.Padding = new(26); hero_card.CornerRadius = new(26); hero_card.SetResourceReference(Border.BackgroundProperty, "PageBrush"); Body.Children.Add(hero_card);

        // The preview check comes first, so a signed-in preview without own-data rights still gets
        // the public-only message. Only a signed-in, non-preview user sees the loading text.
        list_status = ProductTheme.Text(services.AccessPreview.is_active && !services.AccessPreview.can_view_own_data
            ? T("비회원 미리보기에서는 공개 과정만 표시해요. 개인 프로젝트는 읽지 않습니다.", "Guest preview shows public courses without reading personal projects.")
            : !services.AccessPreview.effective_signed_in
                ? T("과정 소개는 누구나 볼 수 있어요. 프로젝트 작성은 로그인 후 시작해요.", "Everyone can explore the curriculum. Sign in to write your project.")
                : T("내 프로젝트를 불러오고 있어요.", "Loading your projects."), 14);
        Body.Children.Add(list_status); Body.Children.Add(projects_panel);

        Body.Children.Add(ProductTheme.Text(T("프로젝트 여정 살펴보기", "Explore the project journey"), 26, true));
        Body.Children.Add(ProductTheme.Text("D → A → B → C → E → F", 16));
        var course_grid = new UniformGrid { Columns = 4 };
        // Fetched once in the current language and captured by every course card's handler, so all
        // overview modals share one catalog.
        JsonNode catalog = services.Learning.ProjectQuestions(services.Preferences.Language);
        // 과정 요약마다 보조 문장 첫 줄 높이가 달라도 제목 줄부터 같은 가로선에 맞춥니다.
        foreach (string course_id in ProjectCurriculumPresentation.course_order)
        {
            // Any id outside the six listed falls through to an empty summary rather than failing.
            string summary = course_id switch
            {
                "D" => T("관심 있는 분야에서 문제를 찾아볼까요? AI·데이터·코딩으로 해결할 방법을 함께 생각해요.", "Find a problem in a field you care about. Explore ways to solve it with AI, data and coding."),
                "A" => T("AI는 어떻게 배우고 판단할까요? 원리를 살펴보고, 내 문제를 해결할 때 어떤 도움을 받을지 정해요.", "How does AI learn and make decisions? Explore the principles and decide how it can help solve your problem."),
                "B" => T("궁금한 것을 데이터로 확인해 봐요. 필요한 자료를 모으고 정리한 뒤, 그래프에서 의미를 찾아요.", "Investigate your questions with data. Collect and organize the information you need, then find meaning in charts."),
                "C" => T("생각한 해결책을 직접 만들어 볼까요? AI와 데이터를 연결하고, 사용하기 편한 화면과 기능을 만들어요.", "Build your solution. Connect AI and data, then create screens and features that are easy to use."),
                "E" => T("내가 만든 것이 누구에게 도움이 될까요? 다른 방법과 다른 점, 수익과 운영 방법을 한 장의 사업 모델로 정리해요.", "Who can your creation help? Summarize what makes it different, how it earns revenue and how it runs in a one-page business model."),
                "F" => T("지금까지 만든 것과 배운 것을 돌아봐요. 잘된 점과 아쉬운 점을 살펴보고, 다음에 알아보고 싶은 주제도 찾아요.", "Reflect on what you made and learned. Consider what went well, what could improve and what you want to explore next."),
                _ => ""
            };
            var grid = new Grid { MinHeight = 220 };
            // Rows 0, 1 and 3 size to content and row 2 takes the remaining height. With MinHeight
            // 220, the description absorbs any extra height, which keeps every card's button on
            // the bottom edge.
            for (int i = 0; i < 4; i++) grid.RowDefinitions.Add(new() { Height = i == 2 ? new(1, GridUnitType.Star) : GridLength.Auto });
            var badge = new Border { Child = ProductTheme.Text(course_id, 25, true), CornerRadius = new(12), Padding = new(13, 3, 13, 0), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 12) };
            badge.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            grid.Children.Add(badge);
            var title = ProductTheme.Text(ProjectCurriculumPresentation.course_title(course_id), 21, true); Grid.SetRow(title, 1); grid.Children.Add(title);
            var description = ProductTheme.Text(summary, 16); description.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); Grid.SetRow(description, 2); grid.Children.Add(description);
            // course_id is a fresh variable on each foreach pass, so each card's button opens the
            // overview for its own course.
            Button review = Action(T("과정 살펴보기 →", "Explore course →"), () => { services.open_modal(new ProjectCourseOverviewPage(services, catalog, course_id)); return Task.CompletedTask; });
            review.SetResourceReference(FrameworkElement.StyleProperty, "PlainButtonStyle"); review.Background = Brushes.Transparent; review.BorderThickness = new(0);
            review.Padding = new(0, 12, 0, 0); review.HorizontalContentAlignment = HorizontalAlignment.Left; review.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(review, 3); grid.Children.Add(review);
            Border card = ProductTheme.Card(grid); card.SetResourceReference(Border.BackgroundProperty, "PageBrush"); card.CornerRadius = new(24); card.Margin = new(0, 0, 18, 18); course_grid.Children.Add(card);
        }
        Body.Children.Add(course_grid);
        // The breakpoints are rechecked on every resize. At width 700 the grid shows 2 columns,
        // the title stays at 34 and the artwork column is zeroed and hidden. At 600 the grid drops
        // to 1 column and the title to 30.
        SizeChanged += (_, _) =>
        {
            course_grid.Columns = ActualWidth < 650 ? 1 : ActualWidth < 1100 ? 2 : 4;
            hero_title.FontSize = ActualWidth < 650 ? 30 : 34;
            hero_layout.ColumnDefinitions[1].Width = ActualWidth < 760 ? new(0) : new(0.45, GridUnitType.Star);
            hero_artwork.Visibility = ActualWidth < 760 ? Visibility.Collapsed : Visibility.Visible;
        };
        // Loading waits for Loaded so the request starts once the page is in the visual tree; Run
        // drives the async call.
        Loaded += async (_, _) => await Run(projects_receive);
    }

    void project_form_open(bool joining)
    {
        // Signed-out users get the login modal instead of either form, whichever button they
        // pressed.
        if (!Services.AccessPreview.effective_signed_in) { Services.open_modal(new LoginPage(Services)); return; }
        Services.open_modal(joining ? new ProjectJoinPage(Services) : new NewProjectPage(Services));
    }

    async Task projects_receive()
    {
        // This is the same gating the status text used, so an early return leaves that placeholder
        // message and the collapsed button as they are. Because && binds tighter than ||, the
        // second clause means preview active without own-data rights.
        if (!Services.AccessPreview.effective_signed_in || Services.AccessPreview.is_active && !Services.AccessPreview.can_view_own_data) return;
        JsonNode[] projects = ServerJson.Items(await Services.Projects.ListAsync(Cancellation), "projects").ToArray();
        // Clearing before rebuilding keeps a repeated Loaded event from adding duplicate project
        // cards.
        projects_panel.Children.Clear();
        new_project_button.Visibility = projects.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        list_status.Text = projects.Length == 0
            ? T("아직 프로젝트가 없어요. 첫 프로젝트를 만들어 보세요.", "No projects yet. Create your first project.")
            : T("내 프로젝트", "My projects");
        // With no projects the method stops here, leaving the hero card visible as the main entry
        // point.
        if (projects.Length == 0) return;
        hero_card.Visibility = Visibility.Collapsed;
        foreach (JsonNode project in projects)
        {
            // id and name are copied into locals so each card's continue button opens its own
            // worksheet.
            string project_id = ServerJson.RequiredText(project, "id");
            string project_name = ServerJson.Text(project, "name");
            var row = new StackPanel(); row.Children.Add(ProductTheme.Text(project_name, 25, true));
            row.Children.Add(Action(T("이어서 작성하기 →", "Continue writing →"), () =>
            { Services.Navigate(new WorksheetPage(Services, project_id, project_name)); return Task.CompletedTask; }));
            projects_panel.Children.Add(ProductTheme.Card(row));
        }
    }
}

/// <summary>명명자와 별개인 서버 ID를 만들어 중복 제출을 서버가 보호하도록 합니다.</summary>
public sealed class NewProjectPage : ProductPage
{
    // 사용자에게 보여주지 않는 요청 ID. 이름이 변할 때만 새 요청으로 만들고 실패 때는 유지합니다.
    public NewProjectPage(AppServices services) : base(services, services.Preferences.Text("새 프로젝트", "New project"))
    {
        // The request id changes only when the text differs from the last value seen, so retrying
        // after a failed create reuses the same id. Typing "a", then "ab", then deleting back to
        // "a" gives a new id at each step.
        Guid request_id = Guid.NewGuid(); string previous_name = "";
        TextBox project_name = Field(Body, T("프로젝트 이름", "Project name"), T("어떤 문제를 해결할까요?", "What problem will you solve?"));
        project_name.TextChanged += (_, _) =>
        { if (previous_name != project_name.Text) { request_id = Guid.NewGuid(); previous_name = project_name.Text; } };
        // Preview mode stops here with a notice before any server call, so nothing is created.
        Body.Children.Add(Action(T("만들기", "Create"), async () => {
            if (services.AccessPreview.is_active) { Notice(T("미리보기에서는 프로젝트를 만들지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not create projects. Return to All access.")); return; }
            JsonNode created = await services.Projects.CreateAsync(project_name.Text, request_id, Cancellation);
            // Both a response wrapped as {"project": {...}} and a bare project object are
            // accepted.
            JsonNode project = created["project"] ?? created;
            string id = ServerJson.RequiredText(project, "id"); string name = ServerJson.Text(project, "name");
            // The modal closes before navigating so the worksheet does not open underneath the
            // still-visible form.
            services.close_modal(this);
            services.Navigate(new WorksheetPage(services, id, name));
        }));
    }
}
/// <summary>초대 코드만으로 권한 부여 검증(보내지 않은 사용자 ID)을 서버에 맡깁니다.</summary>
public sealed class ProjectJoinPage : ProductPage
{
    /// <summary>
    /// Only the typed code is sent; the server decides whether to grant view or edit access.
    /// </summary>
    public ProjectJoinPage(AppServices services) : base(services, services.Preferences.Text("공동 프로젝트 참여", "Join a project"))
    {
        Body.Children.Add(ProductTheme.Text(T(
            "프로젝트 소유자가 ‘공동 작업·초대’에서 만든 코드를 입력하세요. 서버가 확인한 열람/편집 권한으로 같은 프로젝트에 참여합니다.",
            "Enter a code created by the owner under Collaboration and invites. The server determines your viewing or editing access."), 16));
        TextBox invitation_code = Field(Body, T("초대 코드", "Invitation code"), T("공유받은 코드", "Code from the owner"));
        Body.Children.Add(Action(T("참여", "Join"), async () => {
            if (services.AccessPreview.is_active) { Notice(T("미리보기에서는 프로젝트에 참여하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not join projects. Return to All access.")); return; }
            // If JoinAsync throws, the two lines after it do not run, so the dialog stays open
            // with the code still entered.
            await services.Projects.JoinAsync(invitation_code.Text, Cancellation);
            // A new list page is created instead of reusing the old one, so its Loaded handler
            // fetches the list again, now including the joined project.
            services.close_modal(this); services.Navigate(new ProjectListPage(services));
        }));
    }
}
