/*
 * Builds three modal community pages: a post editor, a read-only preview of an unpublished post,
 * and a content report form. The editor keeps one draft record, and each edit or photo selection
 * replaces it with a copy carrying a fresh RequestId. Photos are validated and re-encoded to JPEG
 * only when previewing or publishing; a publish sends the draft snapshot and attachments to the
 * community service, then closes the modal and navigates to the post's board. Content-filter
 * rejections underline the matched terms in both fields and list them in a banner. Before an
 * application update, the editor saves a non-empty draft through a delegate assigned at the end of
 * its constructor.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ObbeRex.Backend.Community;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Community;

public sealed class PostEditorPage:ProductPage{
    /// <summary>
    /// Set for the duration of Publish. While it is true, photo selection, draft saving and preview
    /// do nothing, and application updates are refused.
    /// </summary>
    bool post_submission_in_progress;
    /// <summary>
    /// Set once PublishAsync returns and never cleared, so an update after a finished publish
    /// proceeds without saving a draft.
    /// </summary>
    bool post_submission_completed;
    /// <summary>
    /// Stays null when the page shows only the no-permission notice; otherwise it is set at the end
    /// of the constructor.
    /// </summary>
    Action? application_update_draft_save;
    /// <summary>
    /// Waits for running actions first. A completed publish allows the update. Unfinished actions
    /// or a running publish refuse it. Cancellation or a missing save delegate allows it without
    /// saving. Otherwise the update is allowed only if the draft save does not throw, and a failed
    /// save shows a notice.
    /// </summary>
    public override async Task<bool> prepare_for_application_update_async(){
        bool can_update=await wait_for_running_actions_to_finish_async();
        if(post_submission_completed&&!post_submission_in_progress)return true;
        if(!can_update||post_submission_in_progress)return false;
        if(Cancellation.IsCancellationRequested||application_update_draft_save==null)return true;
        try{
            application_update_draft_save.Invoke();
            return true;
        }catch(Exception){
            Notice(T("업데이트 전에 초안을 저장하지 못했어요. 글쓰기 화면에서 초안을 저장한 뒤 다시 시도해 주세요.","Your draft could not be saved before updating. Save it in the editor and try the update again."));
            return false;
        }
    }
    public PostEditorPage(AppServices s,string initial_board):base(s,s.Preferences.Text("글쓰기","Write post")){
        // Maps each writable board code to its localized label. The key order here becomes the
        // order of the board dropdown.
        var board_labels=CommunityDisplay.post_editor_board_codes_get(s).ToDictionary(code=>code,code=>ProductTheme.PostBoardText(code,s.Preferences.Language));
        Body.MaxWidth=760;Body.HorizontalAlignment=HorizontalAlignment.Center;
        // Writing is allowed exactly when the account has a board to write to; signed-out users
        // and testers have none.
        if(board_labels.Count==0){
            Notice(s.AccessPreview.is_active?
                T("이 권한 미리보기에서는 글을 작성할 수 없어요. 모든 권한에서 확인해 주세요.","Posting is unavailable in this access preview. Check from All access."):
                s.AccessPreview.effective_signed_in?
                    T("글을 작성할 권한이 없어요.","You do not have permission to publish posts."):
                    T("로그인한 회원만 글을 쓸 수 있어요.","Sign in to publish posts."));
            return;
        }
        // Members resume only their own draft (ReadDraft checks the owner); without one, or with
        // the emptied draft a publish leaves, the draft starts on the requested board.
        var draft=s.Community.ReadDraft()??new CommunityDraft(s.Session.Account!.AccountId,Guid.NewGuid(),initial_board,"","",[]);
        if(draft.Title.Length==0&&draft.Body.Length==0&&draft.AttachmentPaths.Count==0)draft=draft with{Board=initial_board};
        var status=ProductTheme.Text(T("게시 전에는 서버에 올라가지 않아요.","Nothing is uploaded until you publish."),11,false,(System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"]);
        Body.Children.Add(status);var policy=new Border{Padding=new(14),Margin=new(0,0,0,10),Background=(System.Windows.Media.Brush)Application.Current.Resources["GroupedCardBrush"],BorderBrush=(System.Windows.Media.Brush)Application.Current.Resources["OutlineBrush"],BorderThickness=new(1)};
        policy.Child=ProductTheme.Text(T("모두가 안심할 수 있는 게시판으로 운영해요. 정책 위반 글은 삭제될 수 있고, 계정 제한으로 이어질 수 있어요.",
            "This board keeps trust and privacy first. Posts that violate policy may be removed, and account restrictions may follow."),11);
        Body.Children.Add(policy);
        var rejected_terms_text=ProductTheme.Text("",11);
        // The banner is tinted with the red of the page's error line (ProductPage.Run).
        var rejected_terms_banner=new Border{Padding=new(12,9,12,9),Margin=new(0,0,0,10),Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26,190,57,55)),CornerRadius=new(12),Visibility=Visibility.Collapsed,Child=rejected_terms_text};
        Body.Children.Add(rejected_terms_banner);
        var board=ProductTheme.Select(board_labels.Keys.Select(code=>KeyValuePair.Create(code,board_labels[code])),draft?.Board);
        board.Width=220;board.HorizontalAlignment=HorizontalAlignment.Left;Body.Children.Add(board);
        // Titles are limited to 120 characters and bodies to 20000. Publish also requires at least
        // 3 non-space title characters.
        var title=Field(Body,T("제목","Title"),"",draft?.Title??"");title.MaxLength=120;var body=Field(Body,T("내용","Body"),"",draft?.Body??"",true);body.MinHeight=360;body.MaxLength=20000;
        // These adorners draw underlines under the filter matches that a rejected publish reports.
        var title_underlines=new ContentFilterUnderlineAdorner(title);var body_underlines=new ContentFilterUnderlineAdorner(body);
        var images=ProductTheme.Text(string.Join("\n",draft?.AttachmentPaths.Select(Path.GetFileName)??Array.Empty<string>()),11,false,(System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"]);
        var choose=Action(T("사진 선택","Choose photos"),()=>{
            if(post_submission_in_progress)return Task.CompletedTask;
            if(s.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 사진을 선택하지 않아요.","Photo selection is disabled in preview."));
            var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Photos|*.png;*.jpg;*.jpeg",Multiselect=true};
            if(dialog.ShowDialog(Window.GetWindow(this))==true){
                // Selecting more than three files throws before the draft changes, so the previous
                // photo list stays.
                if(dialog.FileNames.Length>3)throw new ArgumentException(T("최대 3장까지 선택해 주세요.","Choose up to 3 photos."));
                // A new selection replaces the whole photo list and gives the draft a new
                // RequestId. Only file names are shown.
                draft=draft!with{AttachmentPaths=dialog.FileNames.ToList(),RequestId=Guid.NewGuid()};images.Text=string.Join("\n",draft.AttachmentPaths.Select(Path.GetFileName));
            }return Task.CompletedTask;
        },false);
        // These handlers rely on the draft made above, which always exists.
        title.TextChanged+=(_,_)=>draft=draft!with{RequestId=Guid.NewGuid()};
        body.TextChanged+=(_,_)=>draft=draft!with{RequestId=Guid.NewGuid()};
        board.SelectionChanged+=(_,_)=>draft=draft!with{RequestId=Guid.NewGuid()};
        // Reads, validates and converts each draft photo into a base64 JPEG attachment. The first
        // failing check throws, and no list is returned. It runs on preview and publish, not on
        // selection, so the files are read at that moment.
        List<CommunityAttachment> LoadAttachments(){var result=new List<CommunityAttachment>();foreach(var path in draft!.AttachmentPaths){
            // Source files over 30,000,000 bytes are rejected before any decoding.
            if(new FileInfo(path).Length>30000000)throw new ArgumentException(T("원본 사진은 30MB 이하여야 해요.","The source photo must be 30MB or smaller."));
            using var stream=File.OpenRead(path);var original=System.Windows.Media.Imaging.BitmapDecoder.Create(stream,System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
            // The product is computed as long so large dimensions cannot overflow. For example,
            // 12000×9000 = 108,000,000 pixels is rejected.
            var width=original.PixelWidth;var height=original.PixelHeight;if(width<=0||height<=0||(long)width*height>100000000)throw new ArgumentException(T("1억 화소 이하의 사진을 선택해 주세요.","Choose a photo up to 100 megapixels."));
            // Orientation stays 1 when the metadata has no entry for that query.
            var orientation=1;if(original.Metadata is System.Windows.Media.Imaging.BitmapMetadata metadata&&metadata.ContainsQuery("/app1/ifd/{ushort=274}"))orientation=Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}"),System.Globalization.CultureInfo.InvariantCulture);
            // Rewinds the same stream for a second decode that limits the longer side to 2048
            // pixels. A 4000×3000 photo decodes 2048 wide with its height scaled to keep the
            // ratio, while 1000×800 keeps its size. OnLoad caching finishes reading before the
            // stream closes.
            stream.Position=0;var decoded=new System.Windows.Media.Imaging.BitmapImage();decoded.BeginInit();decoded.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;decoded.StreamSource=stream;if(width>=height)decoded.DecodePixelWidth=Math.Min(2048,width);else decoded.DecodePixelHeight=Math.Min(2048,height);decoded.EndInit();decoded.Freeze();
            var transform=new System.Windows.Media.TransformGroup();
            // Values 3 to 8 rotate by 180, 90 or 270 degrees, and values 2, 4, 5 and 7 also mirror
            // horizontally. Value 1 or any other value leaves the image unchanged.
            if(orientation is 3 or 4)transform.Children.Add(new System.Windows.Media.RotateTransform(180));
            else if(orientation is 5 or 6)transform.Children.Add(new System.Windows.Media.RotateTransform(90));
            else if(orientation is 7 or 8)transform.Children.Add(new System.Windows.Media.RotateTransform(270));
            if(orientation is 2 or 4 or 5 or 7)transform.Children.Add(new System.Windows.Media.ScaleTransform(-1,1));
            System.Windows.Media.Imaging.BitmapSource image=transform.Children.Count==0?decoded:new System.Windows.Media.Imaging.TransformedBitmap(decoded,transform);
            // The photo is drawn over a white rectangle, so transparent areas come out white in
            // the JPEG, which has no alpha channel.
            var visual=new System.Windows.Media.DrawingVisual();using(var drawing=visual.RenderOpen()){var bounds=new Rect(0,0,image.PixelWidth,image.PixelHeight);drawing.DrawRectangle(System.Windows.Media.Brushes.White,null,bounds);drawing.DrawImage(image,bounds);}
            var rendered=new System.Windows.Media.Imaging.RenderTargetBitmap(image.PixelWidth,image.PixelHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);rendered.Render(visual);
            var encoder=new System.Windows.Media.Imaging.JpegBitmapEncoder{QualityLevel=82};encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
            // The JPEG encoded at quality 82 must be at most 5,000,000 bytes.
            using var encoded=new MemoryStream();encoder.Save(encoded);if(encoded.Length>5000000)throw new ArgumentException(T("변환한 사진이 너무 커요. 작은 사진을 선택해 주세요.","The converted photo is too large. Choose a smaller photo."));
            // Each attachment keeps the source base name with a .jpg extension and gets a new
            // Guid.
            result.Add(new CommunityAttachment(Guid.NewGuid(),Path.GetFileNameWithoutExtension(path)+".jpg","image/jpeg",Convert.ToBase64String(encoded.ToArray())));
        }return result;}
        // Combines the stored draft's owner, RequestId and photos with the current board selection
        // and field text. The stored draft itself is not replaced.
        CommunityDraft draft_snapshot(){
            return
                draft!
                with{
                    Board=ProductTheme.Selected(board),
                    Title=title.Text,
                    Body=body.Text
                };
        }
        // Does nothing in preview or when there is no title, body or photo, so an empty editor
        // stores nothing during an update.
        void save_draft_for_application_update(){
            if(s.AccessPreview.is_active)return;
            var current_draft=draft_snapshot();
            if(current_draft.Title.Length==0&&current_draft.Body.Length==0&&current_draft.AttachmentPaths.Count==0)return;
            s.Community.SaveDraft(current_draft);
        }
        // Unlike the update path, a manual save has no emptiness check.
        Task SaveDraft(){
            if(post_submission_in_progress)return Task.CompletedTask;
            if(s.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 초안을 저장하지 않아요.","Draft saving is disabled in preview."));
            s.Community.SaveDraft(draft_snapshot());Notice(T("초안을 저장했어요.","Draft saved."));return Task.CompletedTask;
        }
        async Task Publish(){
            if(post_submission_in_progress||s.application_update_is_preparing)return;
            if(s.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 게시하지 않아요. 모든 권한으로 돌아가 주세요.","Publishing is disabled in preview. Return to All access."));
            if(title.Text.Trim().Length<3)throw new ArgumentException(T("제목은 3자 이상 적어 주세요.","Enter at least 3 characters for the title."));
            // The whole form is disabled during publishing, so fields cannot change between the
            // snapshot and the upload.
            post_submission_in_progress=true;Body.IsEnabled=false;
            // The completed flag is set before the cancellation check, so a cancelled page still
            // counts the publish as done. Navigation goes to the board taken in the snapshot.
            try{var current_draft=draft_snapshot();var attachments=LoadAttachments();Notice(T("게시하고 있어요. 잠시 기다려 주세요.","Publishing. Please wait."));await s.Community.PublishAsync(current_draft,attachments.ToArray(),Cancellation);post_submission_completed=true;Cancellation.ThrowIfCancellationRequested();s.close_modal(this);s.Navigate(new CommunityPage(s,current_draft.Board));}
            catch(ServiceException exception) when(exception.Code=="content_filter_rejected"){
                // Both fields receive the full match list.
                title_underlines.matches_display(exception.content_filter_matches);
                body_underlines.matches_display(exception.content_filter_matches);
                rejected_terms_banner.Visibility=exception.content_filter_matches.Count>0?Visibility.Visible:Visibility.Collapsed;
                // With no matches, the banner is hidden and the rejection is rethrown.
                if(exception.content_filter_matches.Count==0)throw;
                Notice("");
                // Each term is listed once, in ordinal order. For example, matches b, a, b show as
                // "a, b".
                rejected_terms_text.Text=T("다음 단어는 사용할 수 없어요: ","These words cannot be used: ")+
                    string.Join(", ",exception.content_filter_matches.Select(match=>match.term)
                        .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
            }
            finally{post_submission_in_progress=false;if(!Cancellation.IsCancellationRequested)Body.IsEnabled=true;}
        }
        Task OpenPreview(){
            if(post_submission_in_progress)return Task.CompletedTask;
            // Preview needs permission to view one's own data. It also loads attachments, so
            // oversized or undecodable photos fail here as they would on publish.
            if(!s.AccessPreview.can_view_own_data)throw new UnauthorizedAccessException();
            s.open_modal(new PostPreviewPage(s,title.Text,body.Text,LoadAttachments()));
            return Task.CompletedTask;
        }
        // Gives prepare_for_application_update access to the closures over this page's fields and
        // draft.
        application_update_draft_save=save_draft_for_application_update;
        var choose_row=new StackPanel{Orientation=Orientation.Horizontal};
        choose_row.Children.Add(choose);choose_row.Children.Add(new Border{Width=10});choose_row.Children.Add(images);
        Body.Children.Add(choose_row);
        var lower_buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var save=Action(T("초안 저장","Save draft"),SaveDraft,false);
        save.IsEnabled=s.AccessPreview.effective_signed_in&&!s.AccessPreview.is_active;
        lower_buttons.Children.Add(Action(T("미리보기","Preview"),OpenPreview,false));lower_buttons.Children.Add(save);
        lower_buttons.Children.Add(Action(T("게시","Publish"),Publish));
        Body.Children.Add(new Border{Padding=new(0,14,0,0),Child=lower_buttons});
    }
}

public sealed class PostPreviewPage:ProductPage{
    /// <summary>
    /// Photos arrive as base64 JPEG data from the editor's attachment loading. Null shows no
    /// photos.
    /// </summary>
    public PostPreviewPage(AppServices s,string title,string body,IReadOnlyList<CommunityAttachment>? photos=null):base(s,s.Preferences.Text("게시 전 미리보기","Post preview")){
        Body.MaxWidth=840;Body.HorizontalAlignment=HorizontalAlignment.Stretch;
        var post_page=new StackPanel();
        var title_text=ProductTheme.Text(title,27,true);
        title_text.TextAlignment=TextAlignment.Left;
        var body_text=ProductTheme.Text(body,17);
        body_text.TextAlignment=TextAlignment.Left;
        body_text.LineHeight=27;
        AutomationProperties.SetAutomationId(body_text,"community_post_preview_body");
        post_page.Children.Add(title_text);
        post_page.Children.Add(body_text);
        foreach(var photo in photos??Array.Empty<CommunityAttachment>()){
            using var stream=new MemoryStream(Convert.FromBase64String(photo.ImageData));
            // OnLoad caching reads the whole stream during EndInit, so the stream can be disposed
            // at the end of each iteration. Freeze makes the bitmap unchangeable afterwards.
            var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();
            post_page.Children.Add(new System.Windows.Controls.Image{Source=image,MaxWidth=700,MaxHeight=420,Stretch=System.Windows.Media.Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,12,0,12)});
        }
        Body.Children.Add(post_page);
        Body.Children.Add(ProductTheme.Text(T("아직 게시되지 않았어요. 글쓰기 화면에서 확인하고 게시해 주세요.",
            "This has not been published. Return to the editor to publish.")));
    }
}

public sealed class ReportPage:ProductPage{
    /// <summary>
    /// kind and id identify the reported item and are passed unchanged to ReportAsync.
    /// </summary>
    public ReportPage(AppServices s,string kind,string id):base(s,s.Preferences.Text("신고","Report")){
        Body.MaxWidth=640;Body.HorizontalAlignment=HorizontalAlignment.Stretch;
        // Signed-out users see only this notice. In preview the form is still built, but
        // submission is disabled and also throws.
        if(!s.AccessPreview.effective_signed_in){Notice(T("로그인한 회원만 신고할 수 있어요.","Sign in to report content."));return;}
        if(s.AccessPreview.is_active)Notice(T("회원 권한 미리보기에서는 신고를 접수하지 않아요. 모든 권한으로 돌아가 주세요.","Reports are disabled in member access preview. Return to All access."));
        // Codes and labels are paired by index, so both arrays must keep the same order and
        // length.
        var codes=new[]{"harassment","hate","sexual","violence","spam","privacy","other"};
        var reason_labels=new[]{T("괴롭힘","Harassment"),T("혐오 표현","Hate"),T("성적 콘텐츠","Sexual content"),T("폭력","Violence"),T("광고·스팸","Spam"),T("개인정보 침해","Privacy"),T("기타","Other")};
        var reason=ProductTheme.Select(codes.Select((code,index)=>new KeyValuePair<string,string>(code,reason_labels[index])));
        reason.Width=280;reason.HorizontalAlignment=HorizontalAlignment.Left;Body.Children.Add(reason);
        var detail=Field(Body,T("신고 내용 · 선택","Details · optional"),T("검토에 필요한 내용을 알려 주세요.","Please explain what happened."),"",true);
        detail.MaxLength=3000;
        Body.Children.Add(ProductTheme.Text(T("신고자 정보는 상대에게 공개되지 않아요.","Your identity is not disclosed to the reported user.")));
        // One request id is made per page, so repeated submissions from the same page send the
        // same id.
        var request_id=Guid.NewGuid();
        // Confirmation comes first, and declining returns without sending anything.
        var submit=Action(T("신고 접수","Submit report"),async()=>{if(!Confirm(T("이 내용으로 신고할까요?","Submit this report?")))return;if(s.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.","Changes are disabled in preview. Return to All access."));await s.Community.ReportAsync(kind,id,ProductTheme.Selected(reason),detail.Text,request_id,Cancellation);Notice(T("신고를 접수했어요.","Report received."));},false);
        submit.IsEnabled=!s.AccessPreview.is_active;
        submit.HorizontalAlignment=HorizontalAlignment.Right;Body.Children.Add(submit);
    }
}
