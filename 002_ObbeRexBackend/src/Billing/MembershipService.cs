/*
 * Decides locally what the signed-in account may use, based on the last membership node fetched
 * from the server, and starts Toss checkout for paid plans. RefreshAsync must run after sign-in to
 * fill Entitlement. Until then, or after Clear, the plan checks fall back to "free", and academy
 * access is limited to the open pack and to tester or administrator accounts. When the access
 * preview is active, it overrides both the account role and the stored entitlement. A checkout URL
 * returned by the server is accepted only if it points back to the configured service origin.
 */
namespace ObbeRex.Backend.Billing;

using System.Net.Http;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Common;

/// <summary>SOLVALIX_v1 이용권/Toss 계약과 계산 방식을 .NET으로 옮긴 원격 권한판정 서비스다.</summary>
public sealed class MembershipService(
    AppServiceClient api, UserSession session,
    AppConfiguration configuration, AdministratorAccessPreview access_preview = null)
{
    public JsonNode? Entitlement { get; private set; }
    public bool CanPreviewUnreleased
    {
        get
        {
            // An active preview turns this off even for the configured administrator account.
            if (access_preview?.is_active == true) return false;
            var account = session.Account;
            return account is not null && account.IsAdministrator
                && account.AccountId == configuration.UnreleasedPreviewAccountId;
        }
    }
    public string effective_plan
    {
        get
        {
            if (access_preview?.is_active == true)
            {
                // Any preview mode other than the three paid names collapses to "free"; for
                // example, an unknown mode yields "free".
                return access_preview.mode is "basic" or "annual" or "plus"
                    ? access_preview.mode : "free";
            }
            // Administrators are always "plus". Otherwise the stored plan counts only while status
            // is "active" and expires_at parses to a time after now; an active entitlement that
            // expired a minute ago, or one with no plan field, yields "free".
            return session.Account?.IsAdministrator == true ? "plus" : Entitlement.Text("status") == "active"
                && DateTimeOffset.TryParse(Entitlement.Text("expires_at"), out DateTimeOffset end)
                && end > DateTimeOffset.UtcNow ? Entitlement.Text("plan", "free") : "free";
        }
    }
    public bool is_preview_membership => access_preview?.is_active == true;
    /// <summary>
    /// Reuses the academy check with a pack id other than the open pack, so the result reflects
    /// tester, administrator or paid entitlement status.
    /// </summary>
    public bool HasPaidAccess => CanUseAcademy("paid-access-check");
    public bool CanUseAcademy(string packId)
    {
        if (access_preview?.is_active == true)
        {
            // In preview, only the open pack is free; every other pack needs the preview to act as
            // signed in and to carry one of the paid plan names.
            return packId == "minecraft-build" || (access_preview.effective_signed_in
                && effective_plan is "basic" or "annual" or "plus");
        }
        if (packId == "minecraft-build" || session.Account?.IsTester == true
            || session.Account?.IsAdministrator == true) return true;
        // Unlike effective_plan, any plan name other than "free" counts here, but the same
        // active-status and unexpired checks apply.
        return Entitlement.Text("status") == "active" && Entitlement.Text("plan") != "free"
            && DateTimeOffset.TryParse(Entitlement.Text("expires_at"), out var end) && end > DateTimeOffset.UtcNow;
    }
    public void Clear() => Entitlement = null;
    public async Task RefreshAsync(CancellationToken cancellation)
    {
        session.RequireSignIn();
        var node = await api.SendAsync(
            "v3/billing/membership", cancellation: cancellation);
        // The response must belong to the current session account; a mismatch throws and leaves
        // the previous Entitlement unchanged.
        if (node.Text("account_id") != session.Account.AccountId)
            throw new InvalidDataException("이용권의 계정이 다릅니다.");
        Entitlement = node;
    }

    /// <summary>요금제와 결제 수단 원장을 계정 토큰으로 조회한다. 가격 표시의 권한은 서버에 남겨 둔다.</summary>
    public async Task<JsonNode?> ReadCatalogAsync(CancellationToken cancellation) =>
        await api.SendAsync("v3/billing/catalog?catalog_version=3", cancellation: cancellation);

    /// <summary>Toss v3 비정기 구독 checkout을 만든다. 요금과 만료 시각은 서버만 계산한다.</summary>
    public async Task<Uri> CreateTossCheckoutAsync(
        string plan, Guid requestId, CancellationToken cancellation)
    {
        session.RequireSignIn();
        // Only "basic" and "annual" can be bought here; "plus" and any other name are rejected
        // before a request is sent.
        if (plan is not ("basic" or "annual"))
            throw new ArgumentException("요금제를 확인해 주세요.");
        var node = await api.SendAsync("v3/billing/toss/checkout",
            HttpMethod.Post,
            new { plan, request_id = requestId, device_class = "windows",
                catalog_version = "membership-20261019" },
            cancellation);
        // The Uri constructor throws on a malformed URL, and RequiredText throws if the field is
        // missing or blank.
        var checkout = new Uri(node.RequiredText("checkout_url"));
        // The URL must use HTTPS, sit on exactly the configured origin, fall under the
        // checkout-pages path and carry no user-info part, so a response cannot send payment to
        // another host.
        if (checkout.Scheme != "https"
            || checkout.GetLeftPart(UriPartial.Authority) != configuration.ServiceOrigin
            || !checkout.AbsolutePath.StartsWith("/v3/billing/toss/checkout-pages/")
            || !string.IsNullOrEmpty(checkout.UserInfo))
            throw new InvalidDataException("회사 결제 주소를 확인하지 못했습니다.");
        return checkout;
    }
}
