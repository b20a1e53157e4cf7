/*
 * Builds the signed-in account page: an overview card with the display name and the number of
 * projects awaiting upload, a profile card filled from the server after load, a learning-activity
 * card with the notification toggle, pending-activity upload and sync, one card per sync conflict,
 * and the action buttons. Build captures the session generation and account id once, all storage
 * reads are scoped by that id, and handlers that touch the session or storage check the generation
 * again with VerifyGeneration. In access preview, every button handler except Membership throws
 * InvalidOperationException, and the notification toggle does not save.
 */
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Backend.LearningActivity;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Billing;
using ObbeRex.Frontend.Common;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ObbeRex.Frontend.Account;

public sealed partial class ProfilePage : ProductPage
{
    /// <summary>
    /// Title and subtitle are chosen from Korean and English text by Preferences before Build lays
    /// out the body.
    /// </summary>
    public ProfilePage(AppServices services) : base(services, services.Preferences.Text("내 정보", "My Account"),
        services.Preferences.Text("표시, 활동, 계정 설정", "Display, activity, and account settings")) => Build(services);

    private void Build(AppServices services)
    {
        // Taken before RequireSignIn, so later VerifyGeneration calls compare against the session
        // this page was built for.
        var expectedGeneration = services.Session.Generation;
        services.Session.RequireSignIn();
        // The account id is the first key of every ScopedStorage read below, so counts always
        // belong to this account.
        var expectedAccountId = services.Session.Account!.AccountId;
        var accountStorage = new ScopedStorage(services.DataRoot);
        // Guards the Loaded handler so the profile is requested at most once, even though WPF can
        // raise Loaded again when the page is re-attached.
        var profileRequestStarted = false;
        var profileValuesPanel = new StackPanel();
        var actions = new StackPanel();
        var conflictCards = new StackPanel();
        actions.Children.Add(Action(T("멤버십", "Membership"), () =>
        {
            services.Navigate(new MembershipPage(services));
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action(T("프로필 수정", "Edit Profile"), () =>
        {
            if (services.AccessPreview.is_active)
                throw new InvalidOperationException(T("미리보기에서는 프로필을 변경하지 않아요. 모든 권한으로 돌아가 주세요.", "Profile editing is disabled in preview. Return to All access."));
            services.Navigate(new ProfileEditorPage(services));
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action(T("로그아웃", "Sign Out"), async () =>
        {
            if (services.AccessPreview.is_active)
                throw new InvalidOperationException(T("미리보기에서는 실제 계정을 로그아웃하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not sign out the actual account. Return to All access."));
            if (!Confirm(T("로그아웃할까요?", "Sign out?")))
                return;
            // Runs after the modal Confirm returns, so the sign-out applies only if the session is
            // still the one captured at build time.
            services.Session.VerifyGeneration(expectedGeneration);
            await services.Authentication.SignOutAsync(Cancellation);
            services.close_modal(this);
        }, true));
        actions.Children.Add(Action(T("탈퇴", "Delete Account"), () =>
        {
            if (services.AccessPreview.is_active)
                throw new InvalidOperationException(T("미리보기에서는 탈퇴하지 않아요.", "Withdrawal is disabled in preview."));
            services.Navigate(new WithdrawalPage(services));
            return Task.CompletedTask;
        }, false));

        const string linkName = "AccountNotificationPreferenceInput";
        var notifications = new CheckBox { IsChecked = services.Preferences.NotificationsEnabled, Name = linkName };
        // In preview, the click returns early, so the box can show a changed state that is never
        // stored in preferences.
        notifications.Click += (_, _) =>
        {
            if (services.AccessPreview.is_active)
                return;
            services.Preferences.NotificationsEnabled = notifications.IsChecked == true;
            services.Preferences.Save();
        };
        // This label TextBlock is never placed in the tree; LinkedCheckRow reads its text to name
        // the row for automation.
        AutomationProperties.SetLabeledBy(notifications, ProductTheme.Text(T("알림 허용 설정", "Allow notifications")));

        // The line at index 1 of this card's StackPanel holds the display name; the profile load
        // replaces it by that index.
        var overview = ProductTheme.Card(T("내 계정", "My Account"), services.Session.Account!.DisplayName);
        // A missing pending list reads as null and shows 0.
        var activityCount = ProductTheme.Text((accountStorage.Read<List<LearningEvent>>(expectedAccountId, "activity", "pending")?.Count ?? 0).ToString());
        // Counts projects whose stored agent_cloud record has Pending set. Example: three
        // projects, one record Pending, one not, one with no record, gives "1".
        var pendingProjects = CardText(overview, services.AgentProjects.List()
            .Count(project => accountStorage.Read<CloudProjectRecord>(
                expectedAccountId, "agent_cloud", project.Id.ToString())?.Pending ?? false)
            .ToString());
        // Cards are added to Body in this order, ending with the conflict cards and then the
        // action buttons.
        foreach (var element in new UIElement[] {
            ShellHeader(),
            overview,
            ProductTheme.Card(T("프로필 정보", "Profile Details"), T("서버 정보와 사진 표시", "Server information and photo display"), profileValuesPanel),
            ProductTheme.Card(T("멤버십과 결제", "Membership and Payment"), T("멤버십 관리, 결제 정보, 결제 내역", "Membership management, payment settings, and receipts")),
            ProductTheme.Card(T("학습 활동 보관", "Learning Activity Storage"),
                LinkedCheckRow(T("알림 허용", "Allow notifications"), notifications),
                ProductTheme.Row(ProductTheme.Text($"{T("전송 대기 중인 활동", "Pending activity")}: ", 13, false), activityCount),
                ProductTheme.Row(
                    Action(T("대기 활동 업로드", "Upload Pending Activity"), async () =>
                    {
                        if (services.AccessPreview.is_active)
                            throw new InvalidOperationException(T("미리보기에서는 활동 기록을 전송하지 않아요.", "Activity uploads are disabled in preview."));
                        services.Session.VerifyGeneration(expectedGeneration);
                        // With nothing pending, the notice shows and FlushAsync is never called.
                        var pendingBefore = accountStorage.Read<List<LearningEvent>>(expectedAccountId, "activity", "pending")?.Count ?? 0;
                        if (pendingBefore == 0)
                        {
                            Notice(T("이 기기에 전송 대기 중인 활동 기록이 없어요.", "There are no pending activity records on this device."));
                            return;
                        }
                        await services.Activity.FlushAsync(null, Cancellation);
                        services.Session.VerifyGeneration(expectedGeneration);
                        var pendingAfter = accountStorage.Read<List<LearningEvent>>(expectedAccountId, "activity", "pending")?.Count ?? 0;
                        activityCount.Text = pendingAfter.ToString();
                        // Example: 5 before and 2 after reports 3 uploaded, 2 pending. If more
                        // events arrive during the flush and the count grows, Math.Max reports 0
                        // rather than a negative number.
                        Notice(T($"활동 기록 {Math.Max(0, pendingBefore - pendingAfter)}개를 전송했어요. 남은 대기 {pendingAfter}개", $"Uploaded {Math.Max(0, pendingBefore - pendingAfter)} activity records. Pending: {pendingAfter}"));
                    })),
                Id("AccountWorkSynchronization", Action(T("서버와 작업 동기화", "Synchronize Server and Work"), async () =>
                {
                    if (services.AccessPreview.is_active)
                        throw new InvalidOperationException(T("미리보기에서는 실제 작업을 동기화하지 않아요.", "Work synchronization is disabled in preview."));
                    // After sync, the pending count and the conflict cards are both recomputed
                    // from storage, since either may have changed.
                    await services.AgentProjects.SynchronizeAsync(Cancellation);
                    services.Session.VerifyGeneration(expectedGeneration);
                    pendingProjects.Text = services.AgentProjects.List()
                        .Count(project => accountStorage.Read<CloudProjectRecord>(
                            expectedAccountId, "agent_cloud", project.Id.ToString())?.Pending ?? false)
                        .ToString();
                    ConflictsShow();
                    Notice(T("서버 동기화를 확인했어요. 충돌이 있으면 내용을 비교해 선택해 주세요.", "The sync request completed. Compare and choose a version if conflicts remain."));
                }, false)),
                ProductTheme.Text(
                    T("내 계정 작업을 서버와 동기화해요.", "Synchronize this account's work with the server."))),
            conflictCards,
            actions }) Body.Children.Add(element);
        // Conflicts already in storage show as soon as the page is built, before any sync.
        ConflictsShow();

        Loaded += async (_, _) =>
        {
            if (profileRequestStarted || !services.AccessPreview.can_view_own_data)
                return;

            // Set before the first await so a second Loaded during the request starts no new one.
            profileRequestStarted = true;
            await Run(async () =>
            {
                var response = await services.Profile.ReadAsync(Cancellation);
                services.Session.VerifyGeneration(expectedGeneration);
                // A response without "profile" throws here, before any field is shown.
                var profile = response["profile"] ?? throw new InvalidDataException(T("프로필 정보를 확인하지 못했어요.", "Profile information was not confirmed."));
                // The name saved on the server replaces the one read at sign-in, so a nickname edit shows at once.
                ((TextBlock)((StackPanel)overview.Content).Children[1]).Text = ServerJson.Text(profile, "display_name", services.Session.Account!.DisplayName);
                // Missing server fields show "—".
                profileValuesPanel.Children.Add(AccountFieldLayout.row_create(T("이름", "Real name"), ProductTheme.Text(ServerJson.Text(profile, "real_name", "—"), 16), true));
                profileValuesPanel.Children.Add(AccountFieldLayout.row_create(T("연락처", "Phone"), ProductTheme.Text(ServerJson.Text(profile, "phone", "—"), 16), false));
                // A non-empty avatar_url only adds a notice; no image is loaded.
                if (ServerJson.Text(profile, "avatar_url").Length > 0)
                    profileValuesPanel.Children.Add(ProductTheme.Text(T("프로필 사진 표시와 변경은 Windows 연결 준비 중이에요.", "Profile photo display and editing are being prepared for Windows.")));
            });
        };

        // One card per project whose server copy conflicts with this device's, rebuilt after each sync.
        void ConflictsShow()
        {
            // Cleared first so repeated calls replace the cards rather than duplicate them.
            conflictCards.Children.Clear();
            foreach (var conflict in services.AgentProjects.Conflicts()) conflictCards.Children.Add(ConflictReview(conflict));
        }

        // The device side parses the text after the first six characters of ActivityKey as a Guid;
        // Guid.Parse throws FormatException if it is not one. The server side counts modified_at
        // seconds from 2001-01-01 UTC, so 86400 prints as 2001-01-02T00:00:00.0000000+00:00, and a
        // missing value prints the epoch itself.
        UIElement ConflictReview(CloudProjectRecord remoteRecord) =>
            ProductTheme.Card(T("선택이 필요해요", "Choice needed"), T("각 작업의 최근 저장 시각을 비교해 주세요.", "Compare each item's last saved time."),
                ProductTheme.Text(T("한 작업을 선택하면 다른 버전은 사라질 수 있어요. 그대로 두고 나중에 선택할 수도 있어요.", "Choosing one version can replace another. You can also leave it unchanged.")),
                ProductTheme.Text($"{T("이 기기", "This device")}: {services.AgentProjects.Read(Guid.Parse(remoteRecord.ActivityKey[6..]))?.UpdatedAt.ToString("O") ?? "—"}"),
                ProductTheme.Text($"{T("서버 저장본", "Server copy")}: {new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(remoteRecord.Payload["modified_at"]?.GetValue<double>() ?? 0):O}"),
                ProductTheme.Row(Action(T("이 기기 사용", "Use This Device"), () =>
                {
                    if (services.AccessPreview.is_active)
                        throw new InvalidOperationException(T("미리보기에서는 충돌 내용을 저장하지 않아요.", "Conflict changes are disabled in preview."));
                    // Checked before the confirmation dialog; declining it leaves storage and the
                    // page unchanged.
                    services.Session.VerifyGeneration(expectedGeneration);
                    if (Confirm(T("이 기기의 내용으로 저장할까요?", "Keep this device's version?")))
                    {
                        // Passing true keeps this device's version; the page is then rebuilt so
                        // counts and conflict cards reflect the resolution.
                        services.AgentProjects.Resolve(remoteRecord, true);
                        services.Navigate(new ProfilePage(services));
                    }
                    return Task.CompletedTask;
                }), Action(T("서버 저장본 사용", "Use Server Copy"), () =>
                {
                    if (services.AccessPreview.is_active)
                        throw new InvalidOperationException(T("미리보기에서는 충돌 내용을 저장하지 않아요.", "Conflict changes are disabled in preview."));
                    services.Session.VerifyGeneration(expectedGeneration);
                    if (Confirm(T("현재 작업을 서버에 저장된 버전으로 바꿀까요?", "Replace the current work with the server version?")))
                    {
                        // Passing false takes the server copy, followed by the same rebuild of the
                        // page.
                        services.AgentProjects.Resolve(remoteRecord, false);
                        services.Navigate(new ProfilePage(services));
                    }
                    return Task.CompletedTask;
                })));
    }
}
