/*
 * Loads a flat string-to-string JSON resource embedded in the assembly once, on first use of the
 * class, and exposes its entries as typed properties. Resource and Hosted join a base with path
 * pieces, trimming slashes so one separator sits between them.
 */
using System.Text.Json;

namespace DalviTo.Core;

/// <summary>
/// Deployment constants compiled out of Backend.json. They remain build-time
/// data; no environment variable or settings screen supplies them.
/// </summary>
public static class BackendConfiguration
{
    public const int MaxPages = 1500;
    public const string DatabasePurpose = "evidencer_build";

    /// <summary>
    /// Any failure in Load surfaces as a TypeInitializationException on first access, and every
    /// later access to the class fails the same way.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Values = Load();

    private static IReadOnlyDictionary<string, string> Load()
    {
        using var stream = typeof(BackendConfiguration).Assembly
                .GetManifestResourceStream("Backend.json") ??
            throw new InvalidOperationException("Backend.json is missing from the build.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ??
            throw new InvalidOperationException("Backend.json is empty.");
    }

    public static string Region => Values["AWS_REGION"];
    public static string UserPoolId => Values["COGNITO_USER_POOL_ID"];
    public static string ClientId => Values["COGNITO_APP_CLIENT_ID"];
    public static Uri Api => new(Values["API_BASE_URL"]);
    public static string ResourcePrefix => Values["API_RESOURCE_PREFIX"];
    /// <summary>
    /// A prefix of "/v1/" on a base ending in "/" gives that base without its trailing slash plus
    /// "/v1"; an empty prefix returns Api unchanged.
    /// </summary>
    public static Uri ResourceBase =>
        string.IsNullOrEmpty(ResourcePrefix)
            ? Api
            : new Uri(Api.AbsoluteUri.TrimEnd('/') + "/" + ResourcePrefix.Trim('/'));
    public static Uri HostedUI => new("https://" + Values["COGNITO_HOSTED_UI_DOMAIN"]);
    public static string Callback => Values["OAUTH_CALLBACK"];
    public static string CallbackScheme => Callback.Split("://", 2)[0];
    public static string Scopes => Values["OAUTH_SCOPES"];

    /// <summary>
    /// Optional session purpose from Backend.json; empty when not configured.
    /// </summary>
    public static string PlaybookPurpose =>
        Values.TryGetValue("PLAYBOOK_SESSION_PURPOSE", out var value) ? value : "";

    public static Uri Resource(params string[] components)
    {
        var value = ResourceBase.AbsoluteUri.TrimEnd('/');
        // Components are appended without trimming or escaping, so ("billing", "stripe") adds
        // "/billing/stripe".
        foreach (var component in components) value += "/" + component;
        return new Uri(value);
    }

    public static Uri Hosted(string path) =>
        new(HostedUI.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));
}
