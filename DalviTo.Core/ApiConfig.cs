/*
 * Names the backend endpoints by joining fixed path segments onto the configured resource base;
 * each property builds a new Uri on every read.
 */
namespace DalviTo.Core;

/// <summary>Fixed API URLs for the protected backend in Backend.json.</summary>
public static class ApiConfig
{
    public static string BaseUrl => BackendConfiguration.Api.AbsoluteUri;
    public static Uri Sessions => BackendConfiguration.Resource("sessions");
    public static Uri Entitlements => BackendConfiguration.Resource("entitlements");
    public static Uri EngineGrants => BackendConfiguration.Resource("engine-grants");
    public static Uri Billing => BackendConfiguration.Resource("billing", "stripe");
}
