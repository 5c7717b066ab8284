/*
 * Declares the single send operation for HTTP traffic; each call carries its own timeout beside
 * the cancellation token and yields an HttpReply rather than a raw response message.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalviTo.Core;

/// <summary>
/// Injectable HTTP boundary, intentionally shaped like HttpClient.SendAsync so the
/// production implementation is a thin HttpClient adapter while tests substitute a
/// strict fixture transport.
/// </summary>
public interface IHttpTransport {
    Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken cancellation);
}
