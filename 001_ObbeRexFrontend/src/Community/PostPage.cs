/*
 * Builds a modal page that shows one community post with its author line, body, image attachments
 * and comments, and, for a signed-in account, reaction, report, delete, block, event and comment
 * controls. The constructor starts rendered, which fetches the post inside Run and fills Body step
 * by step. Handlers that change the post or its comments close this page and open a fresh PostPage
 * for the same id, so the new state comes from a second read instead of local edits. Preview mode
 * leaves the controls visible but disables them and rejects their actions.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Community;

public sealed partial class PostPage:ProductPage
{
TextBox? comment_input;
// The title stays empty until rendered replaces it with the post's title.
public PostPage(AppServices s,string id):base(s,"","")
{
// rendered is async void, so the constructor returns before the post arrives and the page starts
// with an empty Body.
rendered(s,id);
}
public override async Task<bool>prepare_for_application_update_async()
{
// Returns true only when running actions have finished and no comment draft would be lost: there
// is no input, it is read-only in preview, or it holds only whitespace.
if(!await wait_for_running_actions_to_finish_async())return false;
return comment_input==null||comment_input.IsReadOnly||string.IsNullOrWhiteSpace(comment_input.Text);
}
static void post_action_button_present(Button action_button,string icon_key,
string label,string automation_id,bool selected=false)
{
// Replaces whatever content Action gave the button with an 18-pixel icon and a label that stays on
// one line, and sets the automation name to the plain label.
action_button.FontSize=17;
action_button.FontWeight=FontWeights.Normal;
action_button.MinHeight=36;
action_button.Padding=new(8,5,8,5);
action_button.Margin=new(4,2,0,2);
action_button.HorizontalAlignment=HorizontalAlignment.Right;
StackPanel content=new()
{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
var icon=VectorIconView.Create(icon_key,18);
icon.Width=18;
icon.Margin=new(0,0,5,0);
icon.VerticalAlignment=VerticalAlignment.Center;
content.Children.Add(icon);
content.Children.Add(new TextBlock
{Text=label,FontSize=17,FontWeight=FontWeights.Normal,
TextWrapping=TextWrapping.NoWrap,
VerticalAlignment=VerticalAlignment.Center,Margin=new(0)});
action_button.Content=content;
// A selected reaction gets the theme's selection background as well as the check mark its caller
// adds to the label.
if(selected)action_button.Background=
(System.Windows.Media.Brush)Application.Current.Resources["SelectionBrush"];
AutomationProperties.SetAutomationId(action_button,automation_id);
AutomationProperties.SetName(action_button,label);
}
async void rendered(AppServices s,string id)
{
await Run(async()=>
{
// Returns before building anything if the page was cancelled during the read, and a response
// without a "post" object counts as invalid data.
JsonNode response=await s.Community.ReadAsync(id,Cancellation);if(Cancellation.IsCancellationRequested)return;var post=
response["post"]??throw new InvalidDataException(
T("게시글을 확인하지 못했어요.","The post could not be verified."));
page_title_text=ServerJson.Text(post,"title");
TextBlock author_information=ProductTheme.Text(
ServerJson.Text(post,"author_name")+" · "+
CommunityDisplay.date_text_get(ServerJson.Text(post,"created_at"),s.Preferences.Language),16);
author_information.Foreground=(System.Windows.Media.Brush)
Application.Current.Resources["SecondaryTextBrush"];
author_information.TextAlignment=TextAlignment.Right;
author_information.HorizontalAlignment=HorizontalAlignment.Stretch;
author_information.Margin=new(0,0,0,8);
AutomationProperties.SetAutomationId(author_information,
"community_post_author_info");
Body.Children.Add(author_information);
// Added hidden ahead of the body so report and delete sit between the author line and the text;
// the panel is only made visible further down, when an account is present.
WrapPanel moderation_actions=new()
{HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,0,0,16),
Visibility=Visibility.Collapsed};
AutomationProperties.SetAutomationId(moderation_actions,
"community_post_moderation_actions");
Body.Children.Add(moderation_actions);
TextBlock body=ProductTheme.Text(ServerJson.Text(post,"body"),17);
body.TextAlignment=TextAlignment.Left;
body.LineHeight=27;
body.Margin=new(0,0,0,20);
AutomationProperties.SetAutomationId(body,"community_post_body");
Body.Children.Add(body);
foreach(JsonNode attachment in ServerJson.Items(response,"attachments"))
{string image_data=ServerJson.Text(attachment,"image_data");
// A non-empty url takes priority over inline image_data: the downloaded bytes are turned into
// base64 so both sources go through the same decode below.
if(ServerJson.Text(attachment,"url").Length>0)image_data=Convert.ToBase64String(
await s.Api.ReadCommunityPhotoAsync(
new Uri(ServerJson.RequiredText(attachment,"url")),Cancellation));
// A data URI keeps only what follows its first comma, for example "data:image/png;base64,AAAA"
// becomes "AAAA".
if(image_data.StartsWith("data:"))image_data=image_data[
(image_data.IndexOf(',')+1)..];
// Empty data is skipped, and so are strings of 8,000,000 base64 characters or more, which is about
// 6,000,000 decoded bytes.
if(image_data.Length>0&&image_data.Length<8_000_000)
using(MemoryStream stream=new(Convert.FromBase64String(image_data)))
{BitmapImage image=new();
// OnLoad reads the whole stream during EndInit, so the using block can dispose it straight after,
// and Freeze lets the bitmap be shared outside its creating thread.
image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;
image.StreamSource=stream;image.EndInit();image.Freeze();
Body.Children.Add(new Image
{Source=image,MaxWidth=700,MaxHeight=520,Stretch=System.Windows.Media.Stretch.Uniform,
HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,0,0,18)});}}Cancellation.ThrowIfCancellationRequested();
ObbeRex.Backend.Account.Login.Account? account=s.AccessPreview.visible_account;
if(account is not null)
{
    WrapPanel actions=new()
    {HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,2,0,6)};
    AutomationProperties.SetAutomationId(actions,"community_post_reaction_actions");
    (string kind,string active,string label)[] reactions=
    [
        ("like","liked_by_me",T("좋아요","Like")),
        ("dislike","disliked_by_me",T("싫어요","Dislike")),
        ("bookmark","bookmarked_by_me",T("북마크","Bookmark"))
    ];
    // Bookmark is always offered; like and dislike appear only when the server sets can_react.
    // Each click sends the opposite of the current flag, so a selected reaction is removed.
    foreach((string kind,string active,string label) reaction in reactions)
    if(reaction.kind=="bookmark"||ServerJson.Flag(response,"can_react"))
    {
        bool selected=ServerJson.Flag(response,reaction.active);
        Button button=Action(reaction.label+(selected?" ✓":""),
            async()=>
            {
                // Checked inside the handler as well, even though the panel is disabled in
                // preview.
                if(s.AccessPreview.is_active)
                    throw new InvalidOperationException(
                        T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.",
                            "Changes are disabled in preview. Return to All access."));
                await s.Community.ReactAsync(id,reaction.kind,!selected,Cancellation);
                // The page is reopened rather than updated in place so the reaction flags come
                // from a fresh read.
                s.close_modal(this);
                s.open_modal(new PostPage(s,id));
            },true);
        post_action_button_present(button,"icon_community_"+reaction.kind,
            reaction.label+(selected?" ✓":""),"community_post_"+reaction.kind,selected);
        actions.Children.Add(button);
    }
    actions.IsEnabled=!s.AccessPreview.is_active;
    Body.Children.Add(actions);
    string report_label=T("신고","Report");
    Button report_button=Action(report_label,async()=>s.open_modal(
        new ReportPage(s,"post",id)),true);
    post_action_button_present(report_button,"icon_community_report",
        report_label,"community_post_report",false);
    moderation_actions.Children.Add(report_button);
    // Delete is offered to the post's author and to accounts that can publish community notices;
    // for everyone else the moderation panel holds only Report.
    if(ServerJson.Text(post,"author_id")==account.AccountId||s.AccessPreview.can_publish_community_notices)
    {
        string delete_label=T("글 삭제","Delete post");
        Button delete_post=Action(delete_label,async()=>
        {
            // The confirmation comes before the preview check, so in preview the user confirms
            // first and then gets the error.
            if(!Confirm(T("이 글을 삭제할까요?","Delete this post?")))
                return;
            if(s.AccessPreview.is_active)
                throw new InvalidOperationException(
                    T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.",
                        "Changes are disabled in preview. Return to All access."));
            await s.Community.DeletePostAsync(id,true,Cancellation);
            s.close_modal(this);
        },true);
        post_action_button_present(delete_post,"icon_community_delete",delete_label,
            "community_post_delete",false);
        moderation_actions.Children.Add(delete_post);
    }
    moderation_actions.IsEnabled=!s.AccessPreview.is_active;
    moderation_actions.Visibility=Visibility.Visible;
    WrapPanel additional_actions=new()
    {HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,0,0,16)};
    AutomationProperties.SetAutomationId(additional_actions,
        "community_post_additional_actions");
    // An author is never offered a button to block themselves.
    if(ServerJson.Text(post,"author_id")!=account.AccountId)
    {
        string block_label=T("작성자 차단","Block author");
        Button block_author=Action(block_label,async()=>
        {
            if(!Confirm(T("이 작성자를 차단할까요?","Block this author?")))return;
            if(s.AccessPreview.is_active)
                throw new InvalidOperationException(
                    T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.",
                        "Changes are disabled in preview. Return to All access."));
            await s.Community.BlockAsync(ServerJson.RequiredText(post,"author_id"),true,Cancellation);
            s.close_modal(this);
        },true);
        post_action_button_present(block_author,"icon_community_block_author",block_label,
            "community_post_block_author",false);
        additional_actions.Children.Add(block_author);
    }
    // Join appears only on the events board while the server reports the account has not joined,
    // and success shows a notice without reopening the page.
    if(ServerJson.Text(post,"board")=="events"&&!ServerJson.Flag(response,"joined_by_me"))
    {
        string event_label=T("이벤트 참여","Join event");
        Button event_button=Action(event_label,async()=>
        {if(s.AccessPreview.is_active)
            throw new InvalidOperationException(
                T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.",
                    "Changes are disabled in preview. Return to All access."));
        await s.Community.JoinEventAsync(id,true,Cancellation);
        Notice(T("이벤트 참여를 기록했어요.","Event participation recorded."));
        },true);
        post_action_button_present(event_button,"icon_community_join_event",event_label,
            "community_post_join_event",false);
        additional_actions.Children.Add(event_button);
    }
    additional_actions.IsEnabled=!s.AccessPreview.is_active;
    // The panel is left out when neither block nor join applies, so it adds no empty margin.
    if(additional_actions.Children.Count>0)Body.Children.Add(additional_actions);
}
Body.Children.Add(ProductTheme.Text(T("댓글","Comments"),24,true));
// Shared by every Reply handler, the Cancel reply handler and the Post comment handler; null means
// a top-level comment.
string? reply_parent_id=null;
TextBlock reply_label=ProductTheme.Text("",12);
// Reply handlers read this field when clicked, so they focus the input that is created after the
// comment list.
comment_input=null;
JsonNode[] comments=ServerJson.Items(response,"comments").ToArray();if(comments.Length==0)Body.Children.Add(ProductTheme.Text(T("첫 댓글을 남겨 보세요.","Be the first to comment."),16));
foreach(JsonNode comment in comments)
{
StackPanel comment_content=new();
TextBlock author_name=ProductTheme.Text(ServerJson.Text(comment,"author_name"),15,true);
author_name.TextAlignment=TextAlignment.Left;
author_name.Margin=new(0,0,0,6);
TextBlock comment_body=ProductTheme.Text(ServerJson.Text(comment,"body"),16);
comment_body.TextAlignment=TextAlignment.Left;
comment_body.Margin=new(0,0,0,8);
comment_content.Children.Add(author_name);comment_content.Children.Add(comment_body);
WrapPanel comment_actions=new();
if(account is not null)comment_actions.Children.Add(Action(T("댓글 신고","Report comment"),
async()=>s.open_modal(new ReportPage(s,"comment",ServerJson.RequiredText(comment,"id"))),true));
// Reply needs can_write and a non-tester account, the same rule that decides below whether the
// comment box exists at all.
if(ServerJson.Flag(response,"can_write")&&account is not null&&!account.IsTester)
comment_actions.Children.Add(Action(T("답글","Reply"),async()=>
{reply_parent_id=ServerJson.RequiredText(comment,"id");
reply_label.Text=T("답글 대상: ","Replying to: ")+ServerJson.Text(comment,"author_name");
comment_input?.Focus();},true));
comment_actions.IsEnabled=!s.AccessPreview.is_active;
comment_content.Children.Add(comment_actions);Border card=ProductTheme.Card(comment_content);card.Padding=new(16);
// A comment with any parent_id is shown as a reply, indented 24 pixels, in the order the server
// returned.
if(ServerJson.Text(comment,"parent_id").Length>0)card.Margin=new(24,0,0,12);
Body.Children.Add(card);
}
// Without can_write, or for a tester account, the list is read-only and comment_input stays null,
// so a pending update is never blocked by a draft.
if(ServerJson.Flag(response,"can_write")&&account is not null&&!account.IsTester)
{
Body.Children.Add(reply_label);
comment_input=Field(Body,T("댓글 쓰기","Write a comment"),
T("서로를 존중해 주세요. 최대 2,000자","Please be respectful. Up to 2,000 characters."),"",true);
comment_input.MaxLength=2000;comment_input.MinHeight=100;comment_input.MaxHeight=180;
comment_input.IsReadOnly=s.AccessPreview.is_active;AutomationProperties.SetAutomationId(comment_input,"community_comment_input");
// Any edit gives a new id, so sending the same unchanged text again reuses the id from the earlier
// attempt.
Guid request_id=Guid.NewGuid();
comment_input.TextChanged+=(_,_)=>request_id=Guid.NewGuid();
WrapPanel actions=ProductTheme.Row(Action(T("답글 취소","Cancel reply"),
async()=>{reply_parent_id=null;reply_label.Text="";},true),
Action(T("댓글 등록","Post comment"),async()=>
{if(s.AccessPreview.is_active)
    throw new InvalidOperationException(
        T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.",
            "Changes are disabled in preview. Return to All access."));
// Sends the text as it is when the button is clicked, with the reply target from the last Reply or
// null after Cancel reply, then reopens the page to show the new comment.
await s.Community.CommentAsync(id,comment_input.Text,reply_parent_id,request_id,Cancellation);
s.close_modal(this);s.open_modal(new PostPage(s,id));},false));
actions.IsEnabled=!s.AccessPreview.is_active;actions.HorizontalAlignment=HorizontalAlignment.Right;Body.Children.Add(actions);
}});
}
}
