using Lumina.App;
using Lumina.Core;

namespace Lumina.Tests;

/// <summary>The account as the sign-in window drives it, without the Lumina service.</summary>
public class AccountTests
{
    [Fact]
    public void TheGraceOpensOnceCannotRestartAndMayRunFollowsIt()
    {
        var s = new Settings();
        var account = new Account(s);
        Assert.False(account.MayRun);
        // The first call opens a grace period of seven days from now.
        Assert.True(account.StartGrace());
        Assert.True(account.MayRun);
        var ends = account.GraceEnds;
        Assert.InRange(ends!.Value, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7));
        // A second call during the grace still succeeds but does not move its end.
        Assert.True(account.StartGrace());
        Assert.Equal(ends, account.GraceEnds);

        // Putting the end in the past closes the grace; once used, it cannot be opened again.
        s.OfflineGraceUntil = DateTime.UtcNow.AddMinutes(-1).ToString("o");
        Assert.False(account.MayRun);
        Assert.False(account.StartGrace());
        Assert.True(account.GraceUsed);
        Assert.False(account.MayRun);
    }

    [Fact]
    public async Task SigningInWithTheServiceUnreachableIsANetworkError()
    {
        var account = new Account(new Settings());
        // With nothing to reach, sign-in returns a message rather than throwing, and marks the
        // failure as network.
        Assert.Equal("Couldn't reach Lumina.", await account.SignInAsync("me@example.com", "secret", create: false));
        Assert.True(account.LastFailureWasNetwork);
        Assert.False(account.MayRun);
        var (req, error) = await account.RequestEmailLinkAsync("Me", "me@example.com", false);
        Assert.Null(req);
        Assert.NotNull(error);
        Assert.True(account.LastFailureWasNetwork);
    }
}
