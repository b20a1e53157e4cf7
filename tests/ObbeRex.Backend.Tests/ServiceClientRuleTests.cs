/*
 * Calls AppServiceClient.CreateRequest directly to check which relative paths it accepts, which
 * origin each one goes to, and which bearer token the request carries. No request is sent. Client
 * builds an administrator session with a fixed token and switches AdministratorAccessPreview to a
 * chosen mode. The preview tests can then check the route limits for a previewed plan or for a
 * signed-out visitor.
 */
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>The routes AppServiceClient.CreateRequest lets out, where it sends them and which bearer goes with them.</summary>
public sealed class ServiceClientRuleTests
{
    /// <summary>
    /// Uses the same service origin and version layout that the configuration tests load.
    /// </summary>
    private static readonly AppConfiguration production = new("https://api.learning-service.example", "https://data.learning-service.example", "public-key", "https://portal.learning-service.example", "", "1.0.0");
    /// <summary>
    /// A random post id for the per-post routes.
    /// </summary>
    private static readonly string post = Guid.NewGuid().ToString();

    /// <summary>A client whose session is signed in as an administrator, in the given preview mode.</summary>
    private static AppServiceClient Client(string mode = "all_access", string role = "admin")
    {
        var session = new UserSession(); var preview = new AdministratorAccessPreview(session);
        // Replace installs the account with the given role together with the "session-token"
        // bearer.
        session.Replace(new Account.Login.Account(Guid.NewGuid().ToString(), "Tester", "tester@example.com", role, ""), "session-token");
        // change_mode runs after the account is set. Building a Client with a non-admin role
        // throws, as the end of PlanPreviewOnlyReadsAndNeverAdministration shows.
        preview.change_mode(mode);
        return new AppServiceClient(production, session, access_preview: preview);
    }

    [Theory]
    [InlineData("v3/community/posts?page=2", "https://api.learning-service.example/v3/community/posts?page=2")]
    [InlineData("v2/agent/stream", "https://api.learning-service.example/v2/agent/stream")]
    [InlineData("api/native/project/mentor?chat=1", "https://portal.learning-service.example/api/native/project/mentor?chat=1")]
    public void AllowedRoutesGoToTheirOrigin(string path, string expected)
        => Assert.Equal(expected, Client().CreateRequest(path, HttpMethod.Get).RequestUri!.AbsoluteUri);

    [Theory]
    [InlineData("/v3/community/posts")]
    [InlineData("v3/../v2/login")]
    [InlineData("v3/community/posts#x")]
    [InlineData("v3\\community")]
    [InlineData("v3/%2e%2e/admin")]
    [InlineData("v3/%5cadmin")]
    [InlineData("v3/%2525")]
    [InlineData("v2/login")]
    [InlineData("api/native/project/mentor/other")]
    public void OtherPathsAreRefused(string path)
        => Assert.Throws<ArgumentException>(() => Client().CreateRequest(path, HttpMethod.Get));

    [Fact]
    public void BearerComesFromTheExplicitTokenOrTheSession()
    {
        var client = Client();
        // An explicit token wins over the session's token.
        Assert.Equal("explicit", client.CreateRequest("v2/me", HttpMethod.Get, token: "explicit").Headers.Authorization!.Parameter);
        Assert.Equal("session-token", client.CreateRequest("v2/me", HttpMethod.Get).Headers.Authorization!.Parameter);
        var signed_out = new AppServiceClient(production, new UserSession());
        // With no signed-in session, no Authorization header is added.
        Assert.Null(signed_out.CreateRequest("v2/me", HttpMethod.Get).Headers.Authorization);
    }

    [Fact]
    public void PlanPreviewOnlyReadsAndNeverAdministration()
    {
        var client = Client("free");
        Assert.Equal("session-token", client.CreateRequest("v3/projects", HttpMethod.Get).Headers.Authorization!.Parameter);
        // Plan preview keeps GET requests with the session token but refuses a POST.
        Assert.Throws<UnauthorizedAccessException>(() => client.CreateRequest("v3/projects", HttpMethod.Post, new { }));
        Assert.Throws<UnauthorizedAccessException>(() => client.CreateRequest("v3/admin/users", HttpMethod.Get));
        // "v3/administration" is refused as well as paths under "v3/admin/".
        Assert.Throws<UnauthorizedAccessException>(() => client.CreateRequest("v3/administration", HttpMethod.Get));
        // Only an administrator can start a preview, and a preview ends with the administrator's session.
        Assert.Throws<UnauthorizedAccessException>(() => Client("free", "teacher"));
    }

    [Fact]
    public void SignedOutPreviewReadsOnlyPublicRoutesWithoutToken()
    {
        var client = Client("signed_out");
        // In signed-out preview even an explicit token is dropped.
        Assert.Null(client.CreateRequest("v3/community/posts", HttpMethod.Get, token: "explicit").Headers.Authorization);
        Assert.NotNull(client.CreateRequest($"v3/community/posts/{post}", HttpMethod.Get));
        Assert.NotNull(client.CreateRequest("v3/billing/catalog", HttpMethod.Get));
        // A single post and the billing catalog are readable, but a post's comments and the
        // account route are refused.
        Assert.Throws<UnauthorizedAccessException>(() => client.CreateRequest($"v3/community/posts/{post}/comments", HttpMethod.Get));
        Assert.Throws<UnauthorizedAccessException>(() => client.CreateRequest("v2/me", HttpMethod.Get));
    }

    [Theory]
    [InlineData("bookmarks_only=false", true)]
    [InlineData("BOOKMARKS_ONLY=True", false)]
    [InlineData("bookmarks%5Fonly=1", false)]
    [InlineData("page=2&bookmarks_only", false)]
    public void SignedOutPreviewRefusesBookmarks(string query, bool allowed)
    {
        // Only the exact lowercase "bookmarks_only=false" passes. Upper case, an encoded
        // underscore or a bare key are all refused.
        var create = () => Client("signed_out").CreateRequest("v3/community/posts?" + query, HttpMethod.Get);
        if (allowed) Assert.NotNull(create());
        else Assert.Throws<UnauthorizedAccessException>(create);
    }
}
