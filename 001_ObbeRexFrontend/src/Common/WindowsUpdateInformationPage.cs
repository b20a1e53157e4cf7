/*
 * Builds a static page explaining how to install and update the Windows app. It holds a heading,
 * three numbered steps, a note about keeping existing work folders, and a left-aligned button that
 * opens the installer download.
 */
using System.Diagnostics;
using System.Windows;
using ObbeRex.Frontend.App;
using System.Windows.Automation;

namespace ObbeRex.Frontend.Common;

public sealed class WindowsUpdateInformationPage : ProductPage
{
    public WindowsUpdateInformationPage(AppServices services)
        : base(services, services.Preferences.Text("Windows 자동 업데이트", "Windows automatic updates"), "")
    {
        Body.Children.Add(ProductTheme.Text(T("설치 파일은 처음 한 번만 실행하면 돼요.", "Run the installer once to get started."), 24, true));
        Body.Children.Add(ProductTheme.Text(T(
            "1. 열려 있는 작업을 저장하고 이 앱을 닫아 주세요.\n" +
            "2. 아래에서 Windows 설치 파일을 받은 뒤 실행해 주세요.\n" +
            "3. 이후 새 버전이 나오면 앱 오른쪽 위의 ‘업데이트’를 누르세요. 다운로드와 교체가 끝나면 자동으로 다시 실행됩니다.",
            "1. Save your work and close this app.\n" +
            "2. Download and run the Windows installer below.\n" +
            "3. When a new version is available, select Update at the top right. The app downloads the update and restarts automatically."), 18, false));
        Body.Children.Add(ProductTheme.Text(T(
            "기존 작업과 로그인은 설치 파일과 별도 위치에 보관됩니다. 설치할 때 기존 작업 폴더를 삭제하지 마세요.",
            "Your work and sign-in are kept separately from the installation. Keep your existing work folders."), 17, false));
        // UseShellExecute hands the address to the shell, so the default browser opens it. The
        // handler finishes synchronously and returns an already completed task.
        var download = Action(T("Windows 설치 파일 받기", "Download Windows installer"),
                              () => { Process.Start(new ProcessStartInfo("https://downloads.example/stable/Agent-win-x64-Setup.exe") { UseShellExecute = true }); return Task.CompletedTask; },
                              false);
        download.HorizontalAlignment = HorizontalAlignment.Left;
        // A fixed automation id lets UI automation find this button.
        AutomationProperties.SetAutomationId(download, "application_download_installer");
        Body.Children.Add(download);
    }
}
