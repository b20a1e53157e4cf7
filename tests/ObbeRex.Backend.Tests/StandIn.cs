using System.Net;
using Microsoft.AspNetCore.Builder;
using System.Net.Sockets;
using ObbeRex.Backend.Account;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Account.Profile;
using ObbeRex.Backend.Account.Signup;
using ObbeRex.Backend.Administration;
using ObbeRex.Backend.Billing;
using ObbeRex.Backend.Classroom;
using ObbeRex.Backend.Common;
using ObbeRex.Backend.Community;
using ObbeRex.Backend.LearningActivity;
using ObbeRex.Backend.Notifications;
using ObbeRex.Backend.TorrozaAgent.Downloads;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.TorrozaAgent.Workspace;
using ObbeRex.Backend.TorrozaProject.Curriculum;
using ObbeRex.Common;
using ObbeRex.StandInServer;

namespace ObbeRex.Backend.Tests;

/// <summary>Starts the stand-in server in this process on a free loopback port, once for all job tests.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication? server;
    /// <summary>
    /// Set in InitializeAsync; Configuration is only usable after that.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// Rebuilt on every access from Port. The service, data and portal origins all point at the
    /// same server.
    /// </summary>
    public AppConfiguration Configuration => new($"https://127.0.0.1:{Port}", $"https://127.0.0.1:{Port}", "stand-in-public-key", $"https://127.0.0.1:{Port}", "", "1.0.0-test");

    public async Task InitializeAsync()
    {
        // Port 0 asks the operating system for a free port. The probe listener is disposed before
        // the server binds that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        server = StandInServer.StandInServer.Build(["--urls", $"https://127.0.0.1:{Port}"]);
        await server.StartAsync();
    }

    /// <summary>
    /// The null check covers an InitializeAsync that failed before the server was built.
    /// </summary>
    public async Task DisposeAsync() { if (server is not null) await server.DisposeAsync(); }

    /// <summary>A handler that trusts only the stand-in's own certificate, with redirects off as the client's own.</summary>
    public static HttpMessageHandler Handler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == StandInServer.StandInServer.Certificate.GetCertHashString() },
    };

    /// <summary>A new installation: the backend services joined as the app joins them, on a temporary data folder.</summary>
    public Installation Install(string? data_root = null) => new(Configuration, data_root ?? Directory.CreateTempSubdirectory("obberex-test-").FullName);

    /// <summary>A new installation signed in with a seeded or registered account (consent sent).</summary>
    public async Task<Installation> SignIn(string email, string password)
    {
        // A fresh installation on its own temporary folder, so each sign-in starts with no stored
        // state.
        var installation = Install();
        await installation.Authentication.SignInAsync(email, password, true, true, CancellationToken.None);
        return installation;
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture> { }

/// <summary>
/// Keeps the token in memory only. Read returns null before any Write and after Delete.
/// </summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    public string? Token { get; set; }
    public string? Read() => Token;
    public void Write(string token) => Token = token;
    public void Delete() => Token = null;
}

/// <summary>The backend services built with the same constructors and arguments as the frontend's AppServices.</summary>
public sealed class Installation : IDisposable
{
    public AppConfiguration Configuration { get; }
    public string DataRoot { get; }
    public AppPreferences Preferences { get; }
    /// <summary>
    /// One session shared by every service built below.
    /// </summary>
    public UserSession Session { get; } = new();
    public AdministratorAccessPreview AccessPreview { get; }
    /// <summary>
    /// Separate stores for sign-in tokens and withdrawal tokens, both handed to AccountWithdrawal.
    /// </summary>
    public MemoryCredentialStore Accounts { get; } = new();
    public MemoryCredentialStore Withdrawals { get; } = new();
    public AppServiceClient Api { get; }
    public AccountAuthentication Authentication { get; }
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

    public Installation(AppConfiguration configuration, string data_root)
    {
        Configuration = configuration; DataRoot = data_root;
        // Preferences are loaded first because AgentProjects needs the installation id.
        Preferences = new AppPreferences(DataRoot);
        AccessPreview = new AdministratorAccessPreview(Session);
        // One storage shared by the Projects, AgentProjects, Results, Community and Activity
        // services.
        var storage = new ScopedStorage(DataRoot);
        // Api and Authentication each get their own handler instance with the same certificate
        // check.
        Api = new AppServiceClient(Configuration, Session, StandInFixture.Handler(), AccessPreview);
        Authentication = new AccountAuthentication(Configuration, Session, Api, Accounts, StandInFixture.Handler());
        Registration = new RegistrationService(Api);
        Profile = new ProfileService(Api, Session);
        Withdrawal = new AccountWithdrawal(Api, Session, Accounts, Withdrawals);
        Membership = new MembershipService(Api, Session, Configuration, AccessPreview);
        Classes = new ClassroomService(Api, Session);
        Surveys = new SurveyService(Api, Session);
        Projects = new ProjectService(Api, Session, storage, AccessPreview);
        AgentProjects = new AgentProjectStore(storage, Session, Preferences.InstallationId.ToString(), Api, AccessPreview);
        Agent = new AgentService(Api, Session, Configuration);
        Results = new ResultHistoryService(Api, Session, storage, AccessPreview);
        Community = new CommunityService(Api, Session, storage);
        Administration = new AdministrationService(Api, Session);
        Activity = new LearningActivityService(Api, Session, storage, Preferences, Configuration, AccessPreview);
        Announcements = new AnnouncementService(Api);
        // Any session change clears cached membership and project state, so a new sign-in does not
        // see the previous account's data.
        Session.Changed += (_, _) => { Membership.Clear(); Projects.Clear(); };
    }

    /// <summary>
    /// Disposes only Authentication, Api, AccessPreview and Session, in that order.
    /// </summary>
    public void Dispose()
    {
        Authentication.Dispose();
        Api.Dispose();
        AccessPreview.Dispose();
        Session.Dispose();
    }
}
