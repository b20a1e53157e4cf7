/*
 * Holds the signed-in account and access token, and derives permission flags from the role string.
 * Replace swaps both together, cancels the token it handed out before and increments Generation.
 * Work started under an earlier account can then be stopped through Cancellation, or rejected by
 * VerifyGeneration using the generation captured when it began.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ObbeRex.Backend.TorrozaProject.Curriculum;

namespace ObbeRex.Backend.Account.Login;

public sealed record Account(
    [property: JsonPropertyName("accountId")] string AccountId,
    string Name,
    string Email,
    string Role,
    [property: JsonPropertyName("avatarUrl")] string AvatarUrl)
{
    /// <summary>
    /// A name that is null, empty or only whitespace falls back to the fixed label.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "TORROZA" : Name;
    public bool IsAdministrator => Role == "admin";
    public bool IsTester => Role == "tester";
    /// <summary>
    /// Role checks are exact and case-sensitive, so "Admin" grants nothing.
    /// </summary>
    public bool CanCreateClasses => Role is "admin" or "teacher";
    public bool CanReadAdministration => IsAdministrator || IsTester;
}

public sealed class UserSession : IDisposable
{
    private CancellationTokenSource scope = new();
    public Account? Account { get; private set; }
    public string? AccessToken { get; private set; }
    public long Generation { get; private set; }
    public CancellationToken Cancellation => scope.Token;
    public event EventHandler? Changed;

    public void Replace(Account? account, string? token)
    {
        // Cancelling before disposing lets every holder of the old Cancellation token see it
        // cancelled, while the new source hands out a fresh token.
        scope.Cancel();
        scope.Dispose();
        scope = new();
        Generation++;
        Account = account;
        AccessToken = token;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void VerifyGeneration(long expected)
    {
        if (expected != Generation) throw new OperationCanceledException("계정이 변경되었습니다.");
    }

    public void RequireSignIn()
    {
        if (Account is null || string.IsNullOrEmpty(AccessToken)) throw new InvalidOperationException("로그인해 주세요.");
    }

    public void RequireAdministrator()
    {
        RequireSignIn();
        if (Account?.IsAdministrator != true) throw new UnauthorizedAccessException("admin만 변경할 수 있습니다.");
    }

    public void Dispose()
    {
        scope.Cancel();
        scope.Dispose();
    }
}
