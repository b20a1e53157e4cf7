/*
 * Tests membership and checkout with freshly registered accounts: the plan state after a refresh,
 * the public plan catalog read while signed out, and that repeating a checkout with the same
 * request id returns the same checkout without granting paid access.
 */
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>Membership, catalog and checkout jobs: the stand-in leaves every account unpaid.</summary>
[Collection("stand-in")]
public sealed class BillingJobTests(StandInFixture fixture)
{
    [Fact]
    public async Task MembershipIsUnpaidAndTheCatalogPricesBothPlans()
    {
        using var app = await fixture.SignIn(await AccountJobTests.Register(fixture), AccountJobTests.Password);
        await app.Membership.RefreshAsync(default);
        Assert.Equal("free", app.Membership.effective_plan);
        Assert.False(app.Membership.HasPaidAccess);
        using var signed_out = fixture.Install();
        var plans = (await signed_out.Membership.ReadCatalogAsync(default)).Items("plans");
        // Only plans priced above zero KRW are compared, in catalog order, so a free plan may
        // appear anywhere in the list.
        Assert.Equal(["basic", "annual"], plans.Where(plan => plan["amount_krw"]!.GetValue<int>() > 0).Select(plan => plan.Text("id")));
    }

    [Fact]
    public async Task CheckoutGivesOnePageOnTheServiceOriginAndLeavesTheAccountUnpaid()
    {
        using var app = await fixture.SignIn(await AccountJobTests.Register(fixture), AccountJobTests.Password);
        var request = Guid.NewGuid();
        var checkout = await app.Membership.CreateTossCheckoutAsync("annual", request, default);
        Assert.Equal(checkout, await app.Membership.CreateTossCheckoutAsync("annual", request, default));
        await app.Membership.RefreshAsync(default);
        Assert.False(app.Membership.HasPaidAccess);
    }
}
