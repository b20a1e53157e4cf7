/*
 * Shows a file's text read-only in a monospace box, with Save and Close buttons. An optional Add
 * to chat button appears only when a callback is given.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.TorrozaAgent;
public sealed class ReferenceFilePage : ProductPage
{
    public ReferenceFilePage(AppServices services, string filename, string content, System.Action<string>? add_to_chat = null) : base(services, filename, "")
    {
        var text = ProductTheme.Input("", content, true); text.IsReadOnly = true; text.FontFamily = new FontFamily("Consolas"); text.MinHeight = 300; text.MaxHeight = 650; Body.Children.Add(text);
        var actions = new List<UIElement>();
        // The chat receives the filename, a newline, then the full content, and the modal closes
        // afterwards.
        if (add_to_chat is not null) actions.Add(Action(T("대화에 넣기", "Add to chat"), () => { add_to_chat(filename + "\n" + content); services.close_modal(this); return Task.CompletedTask; }, true));
        // The dialog suggests only the name part of the filename. Preview is checked again after
        // the dialog returns, so a preview that became active meanwhile also skips the write.
        actions.Add(Action(T("저장", "Save"), async () => { if (services.AccessPreview.is_active) { Notice(T("미리보기에서는 파일을 저장하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not save files. Return to All access.")); return; } var dialog = new SaveFileDialog { FileName = Path.GetFileName(filename), OverwritePrompt = true }; if (dialog.ShowDialog(Window.GetWindow(this)) == true) { if (services.AccessPreview.is_active) return; await File.WriteAllTextAsync(dialog.FileName, content, Cancellation); Notice(T("파일을 저장했어요.", "File saved.")); } }, false));
        actions.Add(Action(T("닫기", "Close"), () => { services.close_modal(this); return Task.CompletedTask; }, true));
        Body.Children.Add(ProductTheme.Row(actions.ToArray()));
    }
}
