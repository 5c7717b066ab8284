/*
 * Holds the JSON settings for the service's wire format and a looser set for local files. Decode
 * and TryDecode run payloads through the wire settings, and the two converters plug into it. Dates
 * must be ISO strings containing 'T'. Job states must be one of eight uppercase names. Any JSON or
 * conversion failure becomes InvalidResponse, or null in TryDecode, rather than leaking serializer
 * exceptions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviTo.Core;

public static class Wire
{
    /// <summary>
    /// Names are snake_case and matched case-sensitively. Numbers quoted as strings are rejected,
    /// and null properties are omitted on write.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        Converters = { new JobStateConverter(), new StrictDateTimeOffsetConverter() }
    };

    /// <summary>
    /// Keeps default PascalCase names, strings and the built-in converters.
    /// </summary>
    public static readonly JsonSerializerOptions Local = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T Decode<T>(ReadOnlySpan<byte> payload)
    {
        // A literal JSON null also becomes InvalidResponse, so callers never receive null.
        try { return JsonSerializer.Deserialize<T>(payload, Options) ?? throw ClientErrors.Raise(ClientError.InvalidResponse); }
        catch (JsonException error) { throw ClientErrors.Raise(ClientError.InvalidResponse, error); }
        catch (NotSupportedException error) { throw ClientErrors.Raise(ClientError.InvalidResponse, error); }
    }

    public static T? TryDecode<T>(ReadOnlySpan<byte> payload) where T : class
    {
        // Returns null both for bad input and for a JSON null payload.
        try { return JsonSerializer.Deserialize<T>(payload, Options); }
        catch (Exception error) when (error is JsonException or NotSupportedException) { return null; }
    }

    private sealed class StrictDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException("Expected an ISO-8601 string.");

            var text = reader.GetString();
            // TryParse alone would accept forms without a time part; requiring 'T' rejects a
            // date-only string.
            if (text is not null
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                && text.Contains('T'))
                return value;
            throw new JsonException("Unsupported date.");
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
    }
}

public static class JobStates
{
    /// <summary>
    /// Every state other than the three in-progress ones counts as terminal, including
    /// PaymentRequired.
    /// </summary>
    public static bool IsTerminal(this JobState state) =>
        state is not (JobState.AwaitingUpload or JobState.Queued or JobState.Running);

    public static string Wire(this JobState state) => state switch
    {
        JobState.AwaitingUpload => "AWAITING_UPLOAD",
        JobState.Queued => "QUEUED",
        JobState.Running => "RUNNING",
        JobState.Completed => "COMPLETED",
        JobState.Failed => "FAILED",
        JobState.PaymentRequired => "PAYMENT_REQUIRED",
        JobState.Canceled => "CANCELED",
        JobState.Expired => "EXPIRED",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    public static JobState? Parse(string? text) => text switch
    {
        "AWAITING_UPLOAD" => JobState.AwaitingUpload,
        "QUEUED" => JobState.Queued,
        "RUNNING" => JobState.Running,
        "COMPLETED" => JobState.Completed,
        "FAILED" => JobState.Failed,
        "PAYMENT_REQUIRED" => JobState.PaymentRequired,
        "CANCELED" => JobState.Canceled,
        "EXPIRED" => JobState.Expired,
        _ => null
    };
}

internal sealed class JobStateConverter : JsonConverter<JobState>
{
    /// <summary>
    /// A non-string token or an unknown name throws JsonException, which Decode turns into
    /// InvalidResponse.
    /// </summary>
    public override JobState Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JobStates.Parse(reader.TokenType == JsonTokenType.String ? reader.GetString() : null)
        ?? throw new JsonException("Unknown job state.");

    public override void Write(Utf8JsonWriter writer, JobState value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Wire());
}

/// <summary>Worker progress.</summary>
public sealed record ProcessTelemetry(
    int UploadedFiles,
    int? TotalFiles,
    int? PipelineOrdinal,
    int? PromptOrdinal,
    int? PromptCount,
    DateTimeOffset? WorkerUpdatedAt);
