/*
 * Builds the Academy page: a heading with results, own-project and refresh actions, a status line,
 * and a content area. That content area is rebuilt by academy_render from the learning catalog and
 * this device's saved agent projects. It holds a large hero card for a pack the user has already
 * started, or the minecraft-build pack as a fallback, followed by four horizontal shelves of pack
 * cards. When the page loads, and on Refresh, synchronization_refresh updates membership,
 * synchronizes projects and then re-renders. Cards and the hero button open
 * AcademyContentPreviewPage for their pack.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class AcademyPage : ProductPage {
    /// <summary>
    /// Container that academy_render clears and refills; the constructor adds it to Body once, just
    /// after the status line.
    /// </summary>
    readonly StackPanel academy_content = new();
    /// <summary>
    /// Status line written by the constructor, by synchronization and by rendering; each later
    /// message replaces the earlier text.
    /// </summary>
    readonly TextBlock synchronization_status;
    /// <summary>
    /// Set while a synchronization runs, so a second Loaded event or a Refresh click returns at
    /// once instead of starting an overlapping run.
    /// </summary>
    bool synchronization_running;

    public AcademyPage(App.AppServices services) : base(
        services,
        "Academy",
        services.Preferences.Text("하나씩 만들다 보면, 나만의 세상이 돼요.", "Build something. Make it yours.")) {
        // Each heading action's callback returns a completed Task, because navigating and opening
        // the modal happen synchronously.
        var my_results = Action(
            T("내 결과물 다운받기 →", "My results →"),
            () => { Services.Navigate(new AgentResultsPage(Services)); return Task.CompletedTask; },
            true);
        var synchronize_button = Action(T("다시 불러오기", "Refresh"), synchronization_refresh, true);
        var own_project = Action(
            T("나만의 프로젝트", "My own project"),
            () => { Services.open_modal(new NewAgentProjectPage(Services)); return Task.CompletedTask; },
            true);
        own_project.Margin = new Thickness(8, 0, 0, 0);
        own_project.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(own_project, "academy_own_project");
        my_results.Margin = new Thickness(0);
        synchronize_button.Margin = new Thickness(8, 0, 0, 0);
        my_results.VerticalAlignment = VerticalAlignment.Top;
        synchronize_button.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(my_results, "academy_my_results");
        AutomationProperties.SetAutomationId(synchronize_button, "academy_refresh");
        page_heading_actions_set(my_results, own_project, synchronize_button);
        // The conditions are checked in order: an active access preview wins over the signed-out
        // case. Only a signed-in, non-preview user sees the checking message, which
        // synchronization later replaces.
        synchronization_status = ProductTheme.Text(
            services.AccessPreview.is_active
                ? T("권한 미리보기입니다. 실제 학습·동기화·저장은 모든 권한으로 돌아간 뒤 이용해 주세요.",
                    "Access preview. Return to All access to learn, synchronize or save.")
                : services.Session.Account == null
                    ? T("콘텐츠를 둘러보고 무료 Minecraft를 시작해 보세요.", "Explore the content and start free Minecraft.")
                    : T("이 기기의 기록을 표시합니다. 동기화 상태를 확인하고 있어요.", "Showing this device's records. Checking synchronization."));
        Body.Children.Add(synchronization_status);
        Body.Children.Add(academy_content);
        // Renders at once from local data, so the page can be used before any synchronization
        // finishes.
        academy_render();
        // Loaded can fire more than once in WPF; each time starts a refresh, and
        // synchronization_running guards against overlap.
        Loaded += async (_, _) => await synchronization_refresh();
        }

    async Task synchronization_refresh() {
        // Skips the network work in preview mode or when signed out, so the status line keeps the
        // text the constructor chose.
        if (synchronization_running || Services.AccessPreview.is_active || Services.Session.Account == null)
            return;
        synchronization_running = true;
        try {
            // Membership is refreshed first; if it throws, project synchronization is skipped and
            // the catch below reports the error.
            await Services.Membership.RefreshAsync(Cancellation);
            await Services.AgentProjects.SynchronizeAsync(Cancellation);
            // After cancellation the page is left as it was: no success message and no re-render.
            if (Cancellation.IsCancellationRequested)
                return;
            synchronization_status.Text = T("계정 기록을 동기화했어요.", "Account records synchronized.");
            // Re-rendering after both awaits makes the hero, shelves, progress counts and lock
            // marks read the refreshed membership and project data.
            academy_render();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) {
            // The exception message is appended to the fallback text unless cancellation was
            // already requested; cancellation exceptions are swallowed without any message.
            if (!Cancellation.IsCancellationRequested)
                synchronization_status.Text = T(
                    "동기화하지 못했어요. 학습 소개와 이 기기 기록은 계속 볼 수 있어요. ",
                    "Synchronization failed. Lessons and this device's records remain available. ") + exception.Message;
        }
        finally {
            // Cleared in finally, so Refresh works again after success, failure or cancellation.
            synchronization_running = false;
        }
    }

    void academy_render() {
        // Clearing first makes each call a full rebuild, so renders after synchronization do not
        // duplicate sections.
        academy_content.Children.Clear();
        var learning_packs = Services.Learning.Packs.ToArray();
        IReadOnlyList<AgentProject> saved_projects = Array.Empty<AgentProject>();
        try {
            // During an access preview, saved projects are read only when the preview allows
            // viewing own data; otherwise the list stays empty and no progress shows.
            if (!Services.AccessPreview.is_active || Services.AccessPreview.can_view_own_data)
                saved_projects = Services.AgentProjects.List();
        }
        catch (Exception exception) {
            // A read failure keeps the empty project list, so the catalog still renders with zero
            // progress, and the error overwrites the status line.
            synchronization_status.Text = T("이 기기의 기록을 읽지 못했어요. ", "Unable to read this device's records. ")
                + exception.Message;
        }
        // Picks the first saved project, in list order, whose LearningPackId matches some pack in
        // the catalog; projects for packs not in the catalog are ignored.
        var existing_project = saved_projects.FirstOrDefault(project =>
            learning_packs.Any(pack => ServerJson.Text(pack, "id", "") == project.LearningPackId));
        // The hero is that project's pack, else the minecraft-build pack. With no matching
        // project, existing_project?.LearningPackId is null, so no id matches and the fallback
        // runs. If neither pack exists, no hero is drawn.
        var hero_pack = learning_packs.FirstOrDefault(pack =>
                            ServerJson.Text(pack, "id", "") == existing_project?.LearningPackId)
                        ?? learning_packs.FirstOrDefault(pack => ServerJson.Text(pack, "id", "") == "minecraft-build");
        if (hero_pack != null) {
            // 서버의 제목/문장을 사용하되 시각 자료는 프로그램 에셋으로 구성한다.
            var artwork_color = ServerJson.Text(hero_pack, "id", "") switch {
                "minecraft-build" => "#ABD4DA",
                "torroza-project" => "#EEDCCD",
                "data-library-rank" => "#EAE4CE",
                "data-before-sharing" => "#D5E8E2",
                "data-number-traps" => "#E8DFC9",
                "data-one-number" => "#D7E6EA",
                "neon-breakout" => "#182532",
                "space-dodger" => "#1B2D37",
                _ => "#EDF2F5"
            };
            // Freezing makes the brush immutable, so WPF can use it without tracking changes.
            var hero_background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(artwork_color));
            hero_background.Freeze();
            // 460 is only the starting height; the SizeChanged handler below replaces it once the
            // width is known.
            var hero_grid = new Grid {
                Height = 460,
                ClipToBounds = true,
                Background = hero_background
            };
            var hero_artwork = VectorIconView.create_artwork_viewport(
                ServerJson.Text(hero_pack, "id", ""),
                double.NaN,
                false);
            // Grid children are drawn in insertion order: the artwork first, then the two shading
            // borders, and the copy panel, added last, on top.
            hero_grid.Children.Add(hero_artwork);
            AutomationProperties.SetAutomationId(hero_grid, "academy_hero");
            // Vertical shade that stays transparent for the first 15% of the height, then darkens
            // to nearly opaque black at the bottom, where the bottom-aligned copy sits.
            hero_grid.Children.Add(new Border {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new(Colors.Transparent, 0.15),
                        new(Color.FromArgb(235, 0, 0, 0), 1)
                    },
                    new Point(0, 0),
                    new Point(0, 1))
            });
            // 왼쪽 문구 영역만 오른쪽에서 왼쪽으로 검게 만들어 중간부터 림 그림을 어둡게 한다.
            hero_grid.Children.Add(new Border {
                Background = new LinearGradientBrush(
                    new GradientStopCollection {
                        new(Color.FromArgb(100, 0, 0, 0), 0),
                        new(Color.FromArgb(40, 0, 0, 0), 0.5),
                        new(Colors.Transparent, 1)
                    },
                    new Point(0, 0),
                    new Point(1, 0))
            });
            // Text column anchored to the bottom left; the size handler switches its margin
            // between 24 and 36.
            var hero_copy = new StackPanel {
                Margin = new Thickness(36),
                MaxWidth = 600,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // The eyebrow and the hero button label both depend on whether a started project was
            // found.
            var eyebrow = ProductTheme.Text(
                existing_project == null
                    ? T("여기서 시작해요", "Start here")
                    : T("이어서 만들 콘텐츠", "Continue creating"));
            eyebrow.Foreground = Brushes.White;
            var hero_title = ProductTheme.Text(LearningCatalog.Localized(hero_pack["title"], Services.Preferences.Language), 36, true);
            hero_title.Foreground = Brushes.White;
            hero_copy.Children.Add(eyebrow);
            hero_copy.Children.Add(hero_title);
            // 서버가 공개하지 않은 수치/구독/가격/이용 통계는 표시하지 않고, 이 계정의
            // 실제 기록만 표시한다. Continue는 실제 미리보기 화면을 열어 실행 기능을 제공한다.
            if (existing_project != null) {
                // Counts the pack's missions whose id appears in the project's ReviewedMissionIds;
                // a null list counts as zero. For example, missions a, b and c with a and c
                // reviewed give 2/3.
                int completed_missions = ServerJson.Items(hero_pack, "missions").Count(mission =>
                    existing_project.ReviewedMissionIds?.Contains(ServerJson.Text(mission, "id", "")) ?? false);
                int total_missions = ServerJson.Items(hero_pack, "missions").Count();
                var hero_progress = ProductTheme.Text(
                    T($"{completed_missions}/{total_missions} 미션 완료", $"{completed_missions}/{total_missions} missions completed"));
                hero_progress.Foreground = Brushes.White;
                hero_copy.Children.Add(hero_progress);
                // 창을 늘릴 때 진행줄이 제목과 같은 글줄만큼 길어지지 않도록 컨테이너가
                // 웜텍스트 폭을 덮을 때까지 폭만 커버리게 조정한다.
                var hero_progress_bar = new ProgressBar {
                    Maximum = Math.Max(1, total_missions),
                    Value = completed_missions, Height = 4, Width = 380,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 18) };
                AutomationProperties.SetAutomationId(hero_progress_bar, "academy_progress");
                // The bar's Maximum is at least 1, so a pack with no missions still has a valid
                // range and shows an empty bar.
                hero_copy.Children.Add(hero_progress_bar);
                // The bar is the inner hero width, capped at 380 and never below 1. For example, a
                // 300-wide grid with 24 margins on each side gives 252. The margin is the one the
                // layout handler below sets for this width, since that handler runs after this one.
                hero_grid.SizeChanged += (_, _) => hero_progress_bar.Width = Math.Max(
                    1,
                    Math.Min(380, hero_grid.ActualWidth - 2 * (hero_grid.ActualWidth < 600 ? 24 : 36)));
            }
            else {
                // Without a started project there is no progress bar, only this prompt, and no
                // width handler is attached.
                var first_mission_status = ProductTheme.Text(
                    T("첫 미션을 시작해 보세요", "Start your first mission"));
                first_mission_status.Foreground = Brushes.White;
                hero_copy.Children.Add(first_mission_status);
            }
            // The tagline is added after the progress lines, so it sits just above the button.
            var tagline = ProductTheme.Text(
                LearningCatalog.Localized(hero_pack["tagline"], Services.Preferences.Language));
            tagline.Foreground = Brushes.White;
            tagline.MaxWidth = 600;
            tagline.Margin = new Thickness(0, 0, 0, 16);
            hero_copy.Children.Add(tagline);
            // 스테이션 카드 목록을 건너뛰고 실제 콘텐츠(미션/이동/생성 미리보기) 화면으로 바로 연다.
            var explore = Action(
                existing_project == null ? T("콘텐츠 살펴보기 →", "Explore content →") : T("이어서 만들기 →", "Continue →"),
                () => {
                    // The captured hero_pack is the one chosen during this render; a later render
                    // builds a new button with its own pack.
                    Services.Navigate(new AcademyContentPreviewPage(Services, hero_pack));
                    return Task.CompletedTask;
                },
                false);
            // Hero 버튼은 이미지 위에 놓이므로, v2가 분리한 페이지 버튼의 연한 배경 대신
            // 별도의 흰색 계약 버튼을 사용해 대비와 버튼의 경계를 유지한다.
            explore.Background = Brushes.White;
            explore.Foreground = Brushes.Black;
            explore.HorizontalAlignment = HorizontalAlignment.Left;
            // MaxWidth caps the button at 320 for long labels, and the Left alignment keeps it
            // from stretching across the column.
            explore.MaxWidth = 320;
            explore.Padding = new Thickness(24, 14, 24, 14);
            explore.Margin = new Thickness(0);
            AutomationProperties.SetAutomationId(explore, "academy_continue");
            hero_copy.Children.Add(explore);
            // Below 600 wide, the hero keeps height 460, margins of 24 and a title size of 32. At
            // 600 or more, height is 43% of the width clamped to 380–510, with margins of 36 and a
            // title size of 40. For example, 800 gives 344, raised to 380; 1000 gives 430; 1300
            // gives 559, cut to 510.
            hero_grid.SizeChanged += (_, _) => {
                var compact = hero_grid.ActualWidth < 600;
                hero_grid.Height = compact
                    ? 460
                    : Math.Clamp(hero_grid.ActualWidth * 0.43, 380, 510);
                hero_copy.Margin = new Thickness(compact ? 24 : 36);
                hero_title.FontSize = compact ? 32 : 40;
            };
            hero_grid.Children.Add(hero_copy);
            // Wraps the hero in a border with a 24 corner radius, spaced 14 above and 28 below the
            // shelves that follow.
            academy_content.Children.Add(new Border {
                Child = hero_grid,
                CornerRadius = new CornerRadius(24),
                ClipToBounds = true,
                Margin = new Thickness(0, 14, 0, 28)
            });
        }
        // Shows the catalog in its given order, and this shelf's note is always displayed.
        content_shelf_add(
            T("최근에 업데이트된 콘텐츠", "Recently updated"),
            learning_packs,
            saved_projects,
            T("업데이트 날짜를 불러오지 못했어요. 설치된 콘텐츠를 보여 드려요.", "Update dates are unavailable. Showing installed content."));
        // With no packs passed in, this shelf shows only the heading, the note and an empty scroll
        // row.
        content_shelf_add(
            T("인기 있는 콘텐츠", "Popular content"),
            Array.Empty<System.Text.Json.Nodes.JsonNode>(),
            saved_projects,
            T("실제 인기 집계 연결을 준비하고 있어요.", "Popularity statistics are not connected yet."));

        // Maps each pack id to its first saved project in list order and drops projects without a
        // pack id. The cards' FirstOrDefault lookup picks the same project.
        var latest_by_pack = saved_projects
            .Where(project => project.LearningPackId != null)
            .GroupBy(project => project.LearningPackId!)
            .ToDictionary(group => group.Key, group => group.First());
        // In progress means a project exists and at least one mission is missing from its
        // ReviewedMissionIds; a null list leaves every mission unreviewed. A pack with no missions
        // fails Any and is left out.
        var in_progress = learning_packs
            .Where(pack => latest_by_pack.TryGetValue(ServerJson.Text(pack, "id", ""), out var project) &&
                           ServerJson.Items(pack, "missions").Any(mission =>
                               project.ReviewedMissionIds?.Contains(ServerJson.Text(mission, "id", "")) != true))
            .ToArray();
        // Completed needs a project, at least one mission and every mission reviewed. With 3
        // missions, 2 reviewed puts the pack in progress and 3 moves it here, so the two shelves
        // never share a pack.
        var completed = learning_packs
            .Where(pack => latest_by_pack.TryGetValue(ServerJson.Text(pack, "id", ""), out var project) &&
                           ServerJson.Items(pack, "missions").Any() &&
                           ServerJson.Items(pack, "missions").All(mission =>
                               project.ReviewedMissionIds?.Contains(ServerJson.Text(mission, "id", "")) == true))
            .ToArray();
        // The note shows only when the shelf is empty; an empty string tells content_shelf_add to
        // skip the note.
        content_shelf_add(
            T("진행 중인 콘텐츠", "In progress"),
            in_progress,
            saved_projects,
            in_progress.Length == 0 ? T("시작한 콘텐츠가 여기에 모여요.", "Content you start will appear here.") : "");
        content_shelf_add(
            T("완료한 콘텐츠", "Completed content"),
            completed,
            saved_projects,
            completed.Length == 0 ? T("완료한 콘텐츠가 여기에 모여요.", "Completed content will appear here.") : "");
    }

    /// <summary>
    /// Appends a heading, an optional note and a horizontally scrolling row of pack cards to
    /// academy_content; the order of calls sets the order of the sections.
    /// </summary>
    void content_shelf_add(
        string heading,
        IEnumerable<System.Text.Json.Nodes.JsonNode> learning_packs,
        IReadOnlyList<AgentProject> saved_projects,
        string status_text) {
        academy_content.Children.Add(ProductTheme.Text(heading, 25, true));
        // Zero-length text means no note.
        if (status_text.Length > 0)
            academy_content.Children.Add(ProductTheme.Text(status_text, 14, false));
        var cards = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var learning_pack in learning_packs) {
            var card_content = new StackPanel {
                Width = 260,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Card artwork gets a fixed height of 146, while the hero passes NaN.
            var artwork = VectorIconView.create_artwork_viewport(
                ServerJson.Text(learning_pack, "id", ""),
                146,
                false);
            artwork.Width = 260;
            artwork.Margin = new Thickness(0, 0, 0, 12);
            card_content.Children.Add(artwork);
            var title = LearningCatalog.Localized(learning_pack["title"], Services.Preferences.Language);
            // Two spaces and a lock glyph are appended when Membership.CanUseAcademy returns false
            // for this pack id.
            var title_text = ProductTheme.Text(title + (Services.Membership.CanUseAcademy(ServerJson.Text(learning_pack, "id", "")) ? "" : "  🔒"), 20, true);
            title_text.TextAlignment = TextAlignment.Left;
            card_content.Children.Add(title_text);
            // Progress comes from the first saved project for this pack; without one, every
            // mission counts as not done.
            var saved_project = saved_projects.FirstOrDefault(project =>
                project.LearningPackId == ServerJson.Text(learning_pack, "id", ""));
            int total_missions = ServerJson.Items(learning_pack, "missions").Count();
            int completed_missions = ServerJson.Items(learning_pack, "missions").Count(mission =>
                saved_project?.ReviewedMissionIds?.Contains(ServerJson.Text(mission, "id", "")) ?? false);
            // Shows the completed count over the total, then the total again, for example 2/5 · 5
            // missions.
            var detail = ProductTheme.Text(T($"{completed_missions}/{total_missions} · {total_missions}개 미션", $"{completed_missions}/{total_missions} · {total_missions} missions"), 14, false);
            detail.TextAlignment = TextAlignment.Left;
            card_content.Children.Add(detail);
            // The label passed to Action is replaced by card_content below, so the button shows
            // the artwork panel.
            var card = Action(title, () => {
                Services.Navigate(new AcademyContentPreviewPage(Services, learning_pack));
                return Task.CompletedTask;
            }, true);
            card.Content = card_content;
            card.Padding = new Thickness(0);
            card.BorderThickness = new Thickness(0);
            card.Background = Brushes.Transparent;
            card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            card.VerticalContentAlignment = VerticalAlignment.Top;
            card.Margin = new Thickness(0, 0, 22, 12);
            card.MaxWidth = 260;
            // The accessible name is the plain title, without the lock suffix.
            AutomationProperties.SetName(card, title);
            cards.Children.Add(card);
        }
        // Scrolls only horizontally, so a long shelf extends sideways instead of wrapping.
        academy_content.Children.Add(new ScrollViewer {
            Content = cards,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 2, 0, 28)
        });
    }
}
