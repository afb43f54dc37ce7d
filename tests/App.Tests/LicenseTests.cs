/*
 * The licence path against the provider's stand-in, whose licence server refuses every code:
 * a malformed code never leaves the app, a well-formed one comes back refused with the server's
 * reason, and premium stays off throughout.
 */
using System.ComponentModel;
using VelviRix.App.Core;
using Xunit;
using License = VelviRix.App.Core.License;

namespace VelviRix.App.Tests;

[Collection("provider")]
public class LicenseTests
{
    [Fact]
    public async Task ARefusedActivationLeavesNoPremium()
    {
        await Provider.ReadyAsync();
        var premium = new PremiumStore();

        var refused = await Assert.ThrowsAsync<LicenseException>(() => premium.ActivateAsync("abcd1234efgh5678"));

        Assert.Equal("The license code abcd-1234-efgh-5678 does not exist.", refused.Message);
        Assert.False(premium.IsPremium);
        Assert.Null(LicenseService.Stored);
        Assert.False(ApiClient.Shared.PremiumAccess);
    }

    [Fact]
    public async Task ARefusedRecheckIsARevocation()
    {
        await Provider.ReadyAsync();

        var (check, license) = await new LicenseService().RecheckAsync("abcd1234efgh5678");

        Assert.Equal(LicenseCheck.Revoked, check);
        Assert.Null(license);
    }

    [Fact]
    public void CodesAreNormalisedOrRejected()
    {
        Assert.Equal("abcd1234efgh5678", LicenseClient.NormalizedCode(" ABCD-1234 efgh-5678 "));

        var empty = Assert.Throws<LicenseException>(() => LicenseClient.NormalizedCode(" - "));
        Assert.Equal(Loc.Get("activate_empty"), empty.Message);
        foreach (var code in new[] { "abcd-1234", "abcd-1234-efgh-5678-9", "abcd-1234-efgh-567!", "abcd-1234-efgh-567é" })
            Assert.Equal(Loc.Get("activate_invalid"), Assert.Throws<LicenseException>(() => LicenseClient.NormalizedCode(code)).Message);
    }
}
