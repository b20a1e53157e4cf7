// Stand-in server state of the account, registration, billing and banner routes: in memory only.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

/// <summary>One withdrawal, from its verification (W3) to its acceptance (W4).</summary>
public sealed class Withdrawal
{
    public required Member Member { get; init; }
    public required string Proof { get; init; }
    public required string StatusToken { get; init; }
    /// <summary>Null until W4 accepts it; the stand-in then withdraws at once ("completed").</summary>
    public string? State { get; set; }
}

public sealed partial class State
{
    /// <summary>Replies already given, by route and request_id, so a retry gets the same answer.</summary>
    public Dictionary<string, JsonObject> Replies { get; } = [];
    /// <summary>The latest withdrawal email code of each account (W2); no mail is sent, the console shows it.</summary>
    public Dictionary<string, string> WithdrawalCodes { get; } = [];
    public Dictionary<string, Withdrawal> Withdrawals { get; } = [];
    /// <summary>Checkout pages made by B3, by id: the plan asked for.</summary>
    public Dictionary<string, string> CheckoutPages { get; } = [];
    /// <summary>Banner hides by account id, then banner id: hidden until that time.</summary>
    public Dictionary<string, Dictionary<string, DateTimeOffset>> BannerHides { get; } = [];

    /// <summary>The name of a school in the school catalog the app ships for its level, or null.</summary>
    public static string? SchoolName(string level, string id) => level is "primary" or "middle" or "high" or "university"
        ? AppFile($"backend/account/signup/school_catalog/registration_schools_{level}.json").AsArray().FirstOrDefault(x => StandInServer.Text(x, "id") == id)?["name"]?.GetValue<string>()
        : null;
}
