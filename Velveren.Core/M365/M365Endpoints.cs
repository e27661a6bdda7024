namespace Velveren.Core.M365;

/// <summary>
/// Where Microsoft Graph and the Microsoft sign-in service are reached. The environment variables
/// VELVEREN_GRAPH_BASE and VELVEREN_LOGIN_BASE point them elsewhere (the stand-ins in stubs/).
/// </summary>
public static class M365Endpoints
{
    public static string GraphBase { get; set; } =
        Environment.GetEnvironmentVariable("VELVEREN_GRAPH_BASE") ?? "https://graph.microsoft.com/v1.0";

    public static string LoginBase { get; set; } =
        Environment.GetEnvironmentVariable("VELVEREN_LOGIN_BASE") ?? "https://login.microsoftonline.com";

    /// <summary>The Graph scope of app tokens.</summary>
    public const string GraphScope = "https://graph.microsoft.com/.default";

    /// <summary>Microsoft Graph's own application id, the resource of its app roles.</summary>
    public const string GraphAppId = "00000003-0000-0000-c000-000000000000";
}
