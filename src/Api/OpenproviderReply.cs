using System.Net;
using System.Text.Json;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// One answer to one request, as far as it is read: the HTTP status, the code every Openprovider
/// answer carries, and the data it carries alongside it. The single home of that reading.
/// </summary>
/// <param name="Code">The numeric value the body's code field holds — or, where a 401 carried
/// no code that reads as one, <see cref="OpenproviderErrorCodes.AuthenticationFailed"/>.</param>
/// <param name="Data">The body's data field, a clone that outlives the document it was read from;
/// an empty element when there was none to read.</param>
internal sealed record OpenproviderReply(HttpStatusCode Status, int Code, JsonElement Data)
{
    /// <summary>
    /// A 2xx reply whose code is zero.
    /// </summary>
    internal bool IsSuccess => Code == 0 && (int)Status is >= 200 and < 300;

    /// <summary>
    /// The token or login was refused: a 401, or one of the codes the API gives for it.
    /// </summary>
    internal bool IsAuthenticationFailure =>
        Status == HttpStatusCode.Unauthorized || OpenproviderErrorCodes.IsAuthentication(Code);
}
