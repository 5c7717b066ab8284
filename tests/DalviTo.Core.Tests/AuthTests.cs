/*
 * Sign-in, token refresh and sign-out through CognitoAuth against the hosted UI stand-in.
 */
using DalviTo.Core;
using DalviTo.Stubs;

namespace DalviTo.Core.Tests;

/// <summary>
/// Drives CognitoAuth through the Harness. Tokens land in h.Store, and ReviewerBrowser counts each
/// time the browser is opened.
/// </summary>
public sealed class AuthTests
{
    /// <summary>A browser the test answers for.</summary>
    sealed class TestBrowser(Func<Uri, CancellationToken, Task<Uri>> answer) : IAuthenticationBrowser
    {
        /// <summary>
        /// The Uri the test returns stands for the browser's redirect back, so the test controls
        /// its code and state.
        /// </summary>
        public Task<Uri> AuthorizeAsync(Uri authorizationUrl, CancellationToken cancellation) => answer(authorizationUrl, cancellation);
    }

    [Fact]
    public async Task SignInSavesTokensTheServiceAccepts()
    {
        using var h = new Harness();
        Assert.False(h.Auth.HasSavedTokens);

        await h.Auth.SignInAsync();
        h.Service.MakePaid(2);
        await h.Api.EntitlementsAsync();

        Assert.True(h.Auth.HasSavedTokens);
        Assert.Equal(1, h.Browser.Opened);
        Assert.Equal(2, h.Api.Membership!.RunsLeft);
    }

    [Fact]
    public async Task AccessTokenIsRefreshedNearExpiry()
    {
        using var h = await Harness.PaidAsync();
        var first = await h.Auth.AccessTokenAsync();
        // While the token is fresh, the same access token is returned again.
        Assert.Equal(first, await h.Auth.AccessTokenAsync());

        // Moving the clock to 30 seconds before TokenLifetime ends puts the token near expiry, so
        // the next call yields a new token. Five minutes later that new one is still in use.
        h.Now += ServiceStub.TokenLifetime - TimeSpan.FromSeconds(30);
        var second = await h.Auth.AccessTokenAsync();
        h.Now += TimeSpan.FromMinutes(5);
        await h.Api.EntitlementsAsync();

        Assert.NotEqual(first, second);
        Assert.Equal(second, await h.Auth.AccessTokenAsync());
    }

    [Fact]
    public async Task SignOutRevokesAndAPendingRevocationIsRetriedAtNextSignIn()
    {
        using var h = new Harness();
        await h.Auth.SignInAsync();
        await h.Auth.SignOutAsync();
        Assert.Equal(1, h.Service.RevokedCount);
        Assert.False(h.Auth.HasSavedTokens);
        await Assert.ThrowsAsync<ClientException>(() => h.Auth.AccessTokenAsync());

        await h.Auth.SignInAsync();
        h.Transport.Offline = true;
        var pending = await Assert.ThrowsAsync<ClientException>(() => h.Auth.SignOutAsync());
        Assert.Equal(ClientError.RevocationPending, pending.Error);
        Assert.False(h.Auth.HasSavedTokens);
        // While the revocation cannot go through, no new sign-in starts.
        await Assert.ThrowsAsync<ClientException>(() => h.Auth.SignInAsync());
        // Opened stays at 2: the refused third sign-in never opened the browser.
        Assert.Equal(2, h.Browser.Opened);

        h.Transport.Offline = false;
        await h.Auth.SignInAsync();
        // The pending revocation went out with this sign-in, so RevokedCount reaches 2 and its
        // store entry is gone.
        Assert.Equal(2, h.Service.RevokedCount);
        Assert.DoesNotContain("pending-revocation", h.Store.Accounts);
    }

    [Fact]
    public async Task SignInCancelledOrOvertakenBySignOutSavesNothing()
    {
        var opened = new TaskCompletionSource();
        var browser = new TestBrowser(async (_, cancellation) =>
        {
            opened.TrySetResult();
            await Task.Delay(Timeout.Infinite, cancellation);
            // Not reached: a delay of Timeout.Infinite ends only by throwing on cancellation.
            throw new InvalidOperationException();
        });
        using var h = new Harness(browser);

        var signIn = h.Auth.SignInAsync();
        await opened.Task;
        h.Auth.CancelSignIn();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn);

        // A new source is needed because the first one is already set.
        opened = new TaskCompletionSource();
        signIn = h.Auth.SignInAsync();
        await opened.Task;
        await h.Auth.SignOutAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn);
        Assert.False(h.Auth.HasSavedTokens);
    }

    [Fact]
    public async Task CallbackWithAnotherStateIsRefused()
    {
        using var h = new Harness(new TestBrowser((_, _) => Task.FromResult(new Uri("dalvito://auth?code=abc&state=forged"))));
        var error = await Assert.ThrowsAsync<ClientException>(() => h.Auth.SignInAsync());
        Assert.Equal(ClientError.Authentication, error.Error);
        Assert.False(h.Auth.HasSavedTokens);
    }
}
