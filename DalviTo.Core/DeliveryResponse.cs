/*
 * Immutable record of a prepared download; every property is required, so each initializer must
 * set all five.
 */
using System;
using System.Collections.Generic;

namespace DalviTo.Core;

public sealed record DeliveryResponse
{
    public required Uri Url { get; init; }
    public required Dictionary<string, string> Headers { get; init; }
    public required string Sha256 { get; init; }
    public required long ByteCount { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}
