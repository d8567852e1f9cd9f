using System.Text.Json.Nodes;

namespace DralaLin.Services.Online;

public sealed record ApiResult(
    int Status,
    JsonObject? Body,
    string Error = "",
    /// <summary>
    /// A machine-readable explanation for an unsuccessful response that applies to the whole
    /// client state rather than to one control, such as unsupported build compatibility.
    /// </summary>
    string Code = "")
{
    public bool Ok => Status is >= 200 and < 300;
    /// <summary>
    /// Status 0 means no HTTP response came back. Ok and Offline are therefore never both true.
    /// </summary>
    public bool Offline => Status == 0;
    /// <summary>Seconds the server asks us to wait before retrying (429), or null.</summary>
    public double? RetryAfter { get; init; }

    /// <summary>
    /// The "offline" code lets callers tell this apart from a server error.
    /// </summary>
    public static ApiResult Unreachable(string why) =>
        new(0, null, "Can't reach the DralaLin server. Playing offline. (" + why + ")", "offline");
}
