/*
 * Builds and owns the frontend's service graph: it resolves configuration and a local data folder,
 * then creates one UserSession, one AdministratorAccessPreview and one AppServiceClient that every
 * domain service shares. Construction order matters, because Api needs Session and AccessPreview,
 * and nearly every later service takes Api and Session. Page navigation and modal open or close
 * requests only raise events, so the shell that subscribes decides what happens. Session changes
 * clear the membership and project caches. Dispose releases the four owned disposables in roughly
 * the reverse of their creation order.
 */
using System;
using System.IO;
using ObbeRex.Backend.TorrozaAgent.Downloads;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.TorrozaAgent.Workspace;
using ObbeRex.Backend.Account;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Account.Profile;
using ObbeRex.Backend.Account.Signup;
using ObbeRex.Backend.TorrozaProject.Curriculum;
using ObbeRex.Backend.Administration;
using ObbeRex.Backend.Billing;
using ObbeRex.Backend.Classroom;
using ObbeRex.Backend.Common;
using ObbeRex.Backend.Community;
using ObbeRex.Backend.LearningActivity;
using ObbeRex.Backend.Notifications;
using ObbeRex.Common;
using ObbeRex.Product.TorrozaAgent.LearningContent;
using System.Net.Http;

namespace ObbeRex.Frontend.App;

public sealed class AppServices : IDisposable
{
    public AppConfiguration Configuration { get; }
    public string DataRoot { get; }
    public AppPreferences Preferences { get; }
    public AdministratorAccessPreview AccessPreview { get; }
    public AppServiceClient Api { get; }
    public AccountAuthentication Authentication { get; }
    public PortalBrowserSignIn BrowserSignIn { get; }
    public RegistrationService Registration { get; }
    public ProfileService Profile { get; }
    public AccountWithdrawal Withdrawal { get; }
    public MembershipService Membership { get; }
    public ClassroomService Classes { get; }
    public SurveyService Surveys { get; }
    public ProjectService Projects { get; }
    public AgentProjectStore AgentProjects { get; }
    public AgentService Agent { get; }
    public ResultHistoryService Results { get; }
    public CommunityService Community { get; }
    public AdministrationService Administration { get; }
    public LearningActivityService Activity { get; }
    public AnnouncementService Announcements { get; }
    public bool application_update_is_preparing { get; set; }
    /// <summary>
    /// Property initializers run before the constructor body, so Session already exists when
    /// AccessPreview and Api are built from it.
    /// </summary>
    public UserSession Session { get; } = new();
    /// <summary>
    /// Learning content is read from the application's install folder, not from DataRoot.
    /// </summary>
    public LearningCatalog Learning { get; } = new(AppContext.BaseDirectory);
    public event Action<Common.ProductPage>? NavigationRequested;
    /// <summary>
    /// Raising with no subscriber is a no-op because of the null-conditional invoke.
    /// </summary>
    public void Navigate(Common.ProductPage page) => NavigationRequested?.Invoke(page);
    /// <summary>
    /// One declaration creates two events, fired by open_modal and close_modal with the requested
    /// page.
    /// </summary>
    public event Action<Common.ProductPage>? modal_requested, modal_close_requested;
    public void open_modal(Common.ProductPage page) => modal_requested?.Invoke(page);
    public void close_modal(Common.ProductPage page) => modal_close_requested?.Invoke(page);

    public AppServices(
        AppConfiguration? configuration = null, string? data_root = null,
        HttpMessageHandler? api_handler = null, HttpMessageHandler? auth_handler = null,
        ICredentialStore? account_credentials = null, ICredentialStore? withdrawal_receipts = null)
    {
        // A caller-supplied configuration skips reading appsettings.json entirely.
        Configuration = configuration
            ?? AppConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        // Local state defaults to LocalApplicationData under ObbeRex\Windows.
        DataRoot = data_root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObbeRex", "Windows");
        // Preferences must exist before AgentProjects, which takes its InstallationId, and before
        // Activity.
        Preferences = new AppPreferences(DataRoot);
        AccessPreview = new AdministratorAccessPreview(Session);
        var storage = new ScopedStorage(DataRoot);
        // The same account store is handed to Authentication and Withdrawal, so both work on one
        // stored session; the two store names keep session data and withdrawal receipts apart.
        var accounts = account_credentials
            ?? new WindowsCredentialStore("ObbeRex.Windows.AccountSession.v1");
        var withdrawals = withdrawal_receipts
            ?? new WindowsCredentialStore("ObbeRex.Windows.WithdrawalReceipt.v1");
        Api = new AppServiceClient(Configuration, Session, api_handler, AccessPreview);
        Authentication = new AccountAuthentication(
            Configuration, Session, Api, accounts, auth_handler);
        BrowserSignIn = new PortalBrowserSignIn(Configuration, Api, Authentication, Session);
        Registration = new RegistrationService(Api);
        Profile = new ProfileService(Api, Session);
        Withdrawal = new AccountWithdrawal(Api, Session, accounts, withdrawals);
        Membership = new MembershipService(Api, Session, Configuration, AccessPreview);
        Classes = new ClassroomService(Api, Session);
        Surveys = new SurveyService(Api, Session);
        Projects = new ProjectService(Api, Session, storage, AccessPreview);
        // The installation id is passed as a string, tying locally stored agent projects to this
        // installation.
        AgentProjects = new AgentProjectStore(
            storage, Session, Preferences.InstallationId.ToString(), Api, AccessPreview);
        Agent = new AgentService(Api, Session, Configuration);
        Results = new ResultHistoryService(Api, Session, storage, AccessPreview);
        Community = new CommunityService(Api, Session, storage);
        Administration = new AdministrationService(Api, Session);
        Activity = new LearningActivityService(
            Api, Session, storage, Preferences, Configuration, AccessPreview);
        Announcements = new AnnouncementService(Api);
        // Subscribed only after Membership and Projects exist, so any session change can clear
        // their cached state at once.
        Session.Changed += (_, _) => { Membership.Clear(); Projects.Clear(); };
    }

    public void Dispose()
    {
        // Authentication and Api are released before AccessPreview and Session, which they were
        // built from.
        Authentication.Dispose();
        Api.Dispose();
        AccessPreview.Dispose();
        Session.Dispose();
    }
}
