/*
 * Declares an asynchronous, cancelable source of access tokens for API requests.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalviTo.Core;

/// <summary>
/// Bearer-token source for the API.
/// </summary>
public interface IAccessTokenProvider {
    Task<string> AccessTokenAsync(CancellationToken cancellation = default);
}
