/*
 * Two pages built on ProductPage. ResultRunPage shows a given HTML string in a PreviewView when
 * the page loads, offers fullscreen and run-again actions, and resizes the preview to fill the
 * rest of the visible height. ResultUsageGuidePage builds a fixed bilingual walkthrough: intro
 * text, a note, four step cards and a closing card. Each step card may add a screenshot, a caption
 * and an expander with the full-size image. Screenshots are chosen by step and language and fall
 * back to the results-list image. Decoded bitmaps are shared through a dictionary keyed by path,
 * so a fallback image used by several steps loads once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class ResultRunPage : ProductPage
{
    /// <summary>
    /// The 640 height only holds until preview_layout_apply sets a height from the viewport.
    /// </summary>
    readonly PreviewView preview_view = new() { Height = 640 };
    public ResultRunPage(AppServices services, string html, string title) : base(services, title)
    {
        // The language is set here, before any HTML is shown.
        preview_view.language_code = services.Preferences.Language;
        // Fullscreen is synchronous, so it returns a completed task. Run again reloads the same
        // html with the same DataRoot and page Cancellation as the first load.
        Body.Children.Add(ProductTheme.Row(
            Action(T("전체화면", "Fullscreen"), () => { preview_view.ToggleFullscreen(Window.GetWindow(this)); return Task.CompletedTask; }, true),
            Action(T("다시 실행", "Run again"), () => preview_view.ShowHtmlAsync(html, Services.DataRoot, Cancellation), true)));
        Body.Children.Add(preview_view);
        // In a modal the page is as tall as its content, so a height change it caused itself
        // would shrink the preview again; only a new width lays it out anew.
        SizeChanged += (_, size) => { if (size.WidthChanged) preview_layout_apply(); };
        // The layout runs before loading so the preview has its final height first. The load goes
        // through Run rather than being awaited directly.
        Loaded += async (_, _) =>
        {
            preview_layout_apply();
            await Run(() => preview_view.ShowHtmlAsync(html, Services.DataRoot, Cancellation));
        };
    }
    /// <summary>
    /// Sizes the preview so its bottom stays just inside the visible area below the action row.
    /// </summary>
    void preview_layout_apply()
    {
        // Resizes only while the preview is a direct child of Body. If it has been reparented, its
        // height is left alone.
        if (!ReferenceEquals(preview_view.Parent, Body)) return;
        // When ViewportHeight is zero or less, the page's own ActualHeight is used instead.
        var viewport_height = ViewportHeight > 0 ? ViewportHeight : ActualHeight;
        // Adding VerticalOffset turns the on-screen top into a position within the content, so the
        // result does not change with scrolling.
        var preview_top = preview_view.TranslatePoint(new Point(), this).Y + VerticalOffset;
        // Example: viewport 900, top 120, bottom margin 24 gives 900 - 120 - 24 - 2 = 754. A short
        // window whose result falls below 180 still gets 180.
        preview_view.Height = Math.Max(180, viewport_height - preview_top - Body.Margin.Bottom - 2);
    }
    public override void Dispose()
    {
        // The preview is disposed before the base page.
        preview_view.Dispose();
        base.Dispose();
    }
}
public sealed class ResultUsageGuidePage : ProductPage
{
    public ResultUsageGuidePage(AppServices services) : base(services, services.Preferences.Text("결과물 사용 안내", "Using your results"), "")
    {
        Body.MaxWidth = 1040;
        AutomationProperties.SetAutomationId(this, "results_windows_usage_guide");

        var intro = ProductTheme.Text(T("Windows에서 결과물을 실행하고, 내 PC에 저장하고, 다시 여는 순서예요. 그림 아래 ‘화면 크게 보기’를 펼치면 버튼 글씨를 원래 크기로 볼 수 있어요.", "Follow these Windows steps to run a creation, save it to your PC, and open it again. Expand View larger below an image to read its buttons at their original size."), 18, false);
        intro.Margin = new Thickness(0, 0, 0, 12);
        Body.Children.Add(intro);

        var source_note = ProductTheme.Text(T("그림은 Windows 앱의 예시 화면입니다. 작품 이름·날짜와 Windows 창 모양은 내 PC에서 다를 수 있어요. 사진 속 폴더는 예시이므로 저장할 때는 내 PC에서 원하는 위치를 골라 주세요.", "These are example screens from the Windows app. Creation names, dates and Windows dialog appearance may differ on your PC. The Save and Open examples were captured on Korean Windows; follow the equivalent labels in your Windows language and choose your own folder."), 14, false);
        source_note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        source_note.Margin = new Thickness(0, 0, 0, 24);
        Body.Children.Add(source_note);

        // Any language other than "en" uses the Korean screenshots.
        var language = services.Preferences.Language == "en" ? "en" : "ko";
        // Screenshots are read from the application's base directory.
        var screenshot_root = Path.Combine(AppContext.BaseDirectory, "ObbeRex", "frontend", "torroza_agent", "downloads", "assets");
        // id becomes part of each step's automation ids, fileId picks the screenshot file, and alt
        // is the caption and accessible name when that step's own screenshot exists.
        var steps = new (string id, string title, string text, string fileId, string alt)[]
        {
            ("find", T("1. 내 결과물에서 작품 찾기", "1. Find your creation in My results"), T("상단 TORROZA Agent 메뉴에서 ‘내 결과물 다운받기’를 열어요. 콘텐츠별 카드에서 작품 이름과 날짜를 확인하세요. ‘앱에서 실행’은 바로 체험하기, ‘HTML 파일로 저장’은 내 PC에 사본 남기기예요.", "Open My results from the TORROZA Agent menu. Find your creation by its name and date inside a content card. Run in app lets you try it immediately; Save HTML file keeps a copy on your PC."), "list", T("Windows 결과물 목록 · 작품 카드 아래에 실행·저장 버튼이 있어요.", "Windows results list · Run and Save are below the creation name.")),
            ("run", T("2. 앱 안에서 실행하기", "2. Run it inside the app"), T("작품 아래 ‘앱에서 실행’을 누르세요. 열린 미리보기 안에서는 마우스와 키보드로 작품을 사용해요. 더 넓게 보고 싶으면 ‘전체화면’, 처음 상태로 시작하려면 ‘다시 실행’을 누르세요. 전체화면은 Esc 또는 ‘닫기’로 돌아옵니다.", "Choose Run in app below your creation. Use your mouse and keyboard inside Preview. Choose Fullscreen for a larger view, or Run again to start over. Leave fullscreen with Esc or Close."), "run", T("Windows 앱의 결과물 실행 미리보기", "Creation Preview inside the Windows app")),
            ("save", T("3. HTML 파일을 내 PC에 저장하기", "3. Save an HTML file to your PC"), T("‘HTML 파일로 저장’을 누르면 Windows 저장 창이 열려요. 왼쪽에서 바탕 화면이나 문서 같은 위치를 고르고, ‘파일 이름’에 알아보기 쉬운 이름을 적은 뒤 ‘저장’을 누르세요. 확장자는 .html을 유지해 주세요. 같은 이름의 파일이 있으면 바꿔 저장할지 확인하게 됩니다. ‘취소’하면 파일을 저장하거나 저장 횟수를 늘리지 않아요.", "Choose Save HTML file to open the Windows save dialog. Select a location such as Desktop or Documents, enter an easy-to-recognize File name, and choose Save. Keep the .html extension. Windows asks before replacing an existing file. Cancel writes no file and adds no save count."), "save", T("Windows 저장 창 · 저장 위치와 파일 이름을 확인한 뒤 저장하세요.", "Windows save dialog · Check the destination and file name before saving.")),
            ("open", T("4. 저장한 파일 다시 열기", "4. Open the saved file again"), T("결과물 목록 위의 ‘저장한 HTML 파일 열기’를 누르세요. 방금 저장한 폴더로 이동해 .html 또는 .htm 파일 하나를 고르고 ‘열기’를 누르면 앱 안에서 미리 볼 수 있어요. 현재는 UTF-8로 저장된 300KB 이하 HTML 파일을 지원해요. 가져온 파일은 기존 프로젝트를 덮거나 자동으로 서버에 올리지 않아요.", "Choose Open a saved HTML file above the results list. Go to the folder you saved to, select one .html or .htm file, and choose Open to preview it in the app. HTML files must be UTF-8 and no larger than 300KB. Importing never overwrites your projects or automatically uploads the file."), "open", T("Windows 열기 창 · 저장해 둔 HTML 파일 하나를 선택하세요.", "Windows open dialog · Select the HTML file you saved."))
        };
        // Keys ignore case, matching Windows paths. Steps that fall back to the list image reuse
        // one decoded bitmap.
        var loaded_images = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in steps)
        {
            var content = new StackPanel();
            content.Children.Add(ProductTheme.Text(step.title, 23, true));
            var description = ProductTheme.Text(step.text, 18, false);
            description.Margin = new Thickness(0, 4, 0, 18);
            content.Children.Add(description);

            // Example: fileId "save" with language "en" gives windows_result_guide_save_en.png.
            var path = Path.Combine(screenshot_root, $"windows_result_guide_{step.fileId}_{language}.png");
            // Records whether the step's own image was found. That choice decides which caption is
            // used below.
            var product_alt = File.Exists(path);
            if (!product_alt)
            {
                path = Path.Combine(screenshot_root, $"windows_result_guide_list_{language}.png");
            }
            // If even the fallback image is missing, the card shows only the title and text.
            if (File.Exists(path))
            {
                if (!loaded_images.TryGetValue(path, out var image))
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open.
                    // Freeze then makes the bitmap immutable so one instance can serve several
                    // cards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                    loaded_images[path] = image;
                }
                // A fallback screenshot gets a general caption, because the step-specific alt
                // would describe a screen that is not shown.
                var alt = product_alt ? step.alt : T("Windows 결과물 목록 · 위 설명의 버튼 위치를 확인하세요. 저장·열기는 별도의 Windows 파일 창에서 진행해요.", "Windows results list · Find the button described above. Saving and opening continue in separate Windows file dialogs.");
                // The image is drawn as a Uniform background brush, so it is letterboxed inside
                // the frame. The 300 height only lasts until the first size change.
                var screenshot_frame = new Border { Height = 300, ClipToBounds = true, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(1), Background = new ImageBrush(image) { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center } };
                screenshot_frame.SetResourceReference(Border.BorderBrushProperty, "OutlineBrush");
                AutomationProperties.SetAutomationId(screenshot_frame, "results_guide_screenshot_" + step.id);
                AutomationProperties.SetName(screenshot_frame, alt);
                // Math.Max(1, …) keeps a zero-height image from dividing by zero.
                var image_aspect_ratio = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
                screenshot_frame.SizeChanged += (_, _) =>
                {
                    // Example: a 1600×1000 image has ratio 1.6, so a width of 800 wants 500 and is
                    // clamped to 420, while a width of 300 gives 187.5.
                    var natural_height = Math.Clamp(screenshot_frame.ActualWidth / image_aspect_ratio, 130, 420);
                    // The 0.5 tolerance stops tiny rounding differences from setting Height again
                    // and setting off more layout passes.
                    if (Math.Abs(screenshot_frame.Height - natural_height) > 0.5) screenshot_frame.Height = natural_height;
                };
                content.Children.Add(screenshot_frame);
                // The caption repeats the alt text, so sighted users and screen readers get the
                // same description.
                var caption = ProductTheme.Text(alt, 14, false);
                caption.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                caption.Margin = new Thickness(0, 8, 0, 12);
                content.Children.Add(caption);
                // Stretch.None shows the image at its pixel size, which is why it sits in a scroll
                // viewer.
                var enlarged_image = new Image { Source = image, Stretch = Stretch.None, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                AutomationProperties.SetName(enlarged_image, alt);
                // CanContentScroll false scrolls by pixels instead of by item. MaxHeight caps the
                // opened expander at 500.
                var enlarged_view = new ScrollViewer { Content = enlarged_image, MaxHeight = 500, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, CanContentScroll = false };
                var expander = new Expander { Header = T("화면 크게 보기", "View larger"), Content = enlarged_view, FontSize = 16, Margin = new Thickness(0, 0, 0, 4) };
                AutomationProperties.SetAutomationId(expander, "results_guide_enlarge_" + step.id);
                content.Children.Add(expander);
            }
            // Each step becomes one outlined card, with or without a screenshot.
            var card = ProductTheme.grouped_card_create(content);
            card.BorderThickness = new Thickness(1);
            card.SetResourceReference(Border.BorderBrushProperty, "OutlineBrush");
            AutomationProperties.SetAutomationId(card, "results_guide_step_" + step.id);
            Body.Children.Add(card);
        }
        // The closing card explains how a saved file differs from the server-side history.
        var record_card = ProductTheme.Card(new StackPanel { Children = { ProductTheme.Text(T("파일과 나의 기록은 이렇게 달라요", "Your file and My history are different"), 22, true), ProductTheme.Text(T("내 PC의 파일: Windows 저장이 끝나면 선택한 폴더에 남아요. 파일 탐색기에서 이름을 검색해 다시 찾을 수 있어요.\n나의 기록: 서버가 저장 기록을 확인한 뒤에 반영돼요. 인터넷 연결이 끊기면 ‘전송 대기’로 남아도 PC에 저장한 파일은 그대로예요.\n다시 열기·미리보기·취소는 새 저장으로 집계하지 않아요.", "File on your PC: Once saving finishes, it remains in the folder you chose. Search for its name in File Explorer to find it again.\nMy history: This updates after the server confirms the save record. If you go offline, a pending record does not remove your local file.\nOpening, previewing and cancelling do not count as new saves."), 18, false) } });
        AutomationProperties.SetAutomationId(record_card, "results_guide_save_record_note");
        Body.Children.Add(record_card);
    }
}
