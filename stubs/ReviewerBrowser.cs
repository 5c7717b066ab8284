/*
 * Stand-in for the reviewer at the browser, for the tests: it opens the authorization URL at the
 * hosted UI stand-in and hands back the callback that the hosted UI redirects to, carrying the
 * state of that URL and a fresh code.
 */
using DalviTo.Core;

namespace DalviTo.Stubs;

public sealed class ReviewerBrowser(HttpMessageHandler hostedUi) : IAuthenticationBrowser
{
    readonly HttpClient _client = new(hostedUi, disposeHandler: false);

    /// <summary>How many authorization URLs were opened.</summary>
    public int Opened { get; private set; }

    public async Task<Uri> AuthorizeAsync(Uri authorizationUrl, CancellationToken cancellation)
    {
        Opened++;
        using var response = await _client.GetAsync(authorizationUrl, cancellation);
        return response.Headers.Location ?? throw ClientErrors.Raise(ClientError.Authentication);
    }
}
