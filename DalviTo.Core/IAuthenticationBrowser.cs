/*
 * Declares the interactive sign-in step; unlike the token provider, it gives the cancellation
 * token no default, so every caller must pass one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalviTo.Core;

/// <summary>
/// Runs an interactive authorization step: opens the presented URL and returns the
/// redirect URI once the identity provider redirects back into the app.
/// </summary>
public interface IAuthenticationBrowser {
    Task<Uri> AuthorizeAsync(Uri authorizationUrl, CancellationToken cancellation);
}
