/*
 * Names one service endpoint the client calls: its kind and, for the session routes, the session
 * id. Components are the URL path pieces BackendConfiguration.Resource joins; RoutePattern is the
 * same route with the session as a placeholder, so every call on one route shares one pattern.
 */
namespace DalviTo.Core;

public sealed record Endpoint(EndpointKind Kind, string? Session = null)
{
    public static Endpoint Entitlements { get; } = new(EndpointKind.Entitlements);
    public static Endpoint Sessions { get; } = new(EndpointKind.Sessions);
    public static Endpoint Upload(string session) => new(EndpointKind.Upload, session);
    public static Endpoint Start(string session) => new(EndpointKind.Start, session);
    public static Endpoint Status(string session) => new(EndpointKind.Status, session);
    public static Endpoint Delivery(string session) => new(EndpointKind.Delivery, session);
    public static Endpoint Acknowledge(string session) => new(EndpointKind.Acknowledge, session);
    public static Endpoint DeleteSession(string session) => new(EndpointKind.DeleteSession, session);

    /// <summary>
    /// For example, Status("abc") gives ["sessions", "abc", "status"]; DeleteSession names the
    /// session itself.
    /// </summary>
    public string[] Components => Kind switch
    {
        EndpointKind.Entitlements => ["entitlements"],
        EndpointKind.Sessions => ["sessions"],
        EndpointKind.Upload => ["sessions", Session ?? "", "uploads"],
        EndpointKind.Start => ["sessions", Session ?? "", "start"],
        EndpointKind.Status => ["sessions", Session ?? "", "status"],
        EndpointKind.Delivery => ["sessions", Session ?? "", "delivery"],
        EndpointKind.Acknowledge => ["sessions", Session ?? "", "acknowledge"],
        EndpointKind.DeleteSession => ["sessions", Session ?? ""],
        _ => throw new ArgumentOutOfRangeException(nameof(Kind))
    };

    /// <summary>
    /// "/sessions/{session}/status" for Status, whatever the session id.
    /// </summary>
    public string RoutePattern => "/" + string.Join("/", (Session is null ? this : this with { Session = "{session}" }).Components);

    /// <summary>Every endpoint the client calls is deployed live.</summary>
    public BackendRoutes Availability => BackendRoutes.Live;
}
