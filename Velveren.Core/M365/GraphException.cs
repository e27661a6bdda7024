namespace Velveren.Core.M365;

/// <summary>An error answer of Microsoft Graph: HTTP status (0 for no answer) and Graph's error code.</summary>
public sealed class GraphException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
