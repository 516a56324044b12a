using System.Net;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// Reads one connection's credentials and address. A connection without a usable username,
/// password and secure address has no endpoint and is never a request.
/// </summary>
internal static class OpenproviderEndpoint
{
    /// <summary>
    /// Test mode compares against this host alone, so any path on it counts as live.
    /// </summary>
    private const string LiveHost = "api.openprovider.eu";

    /// <summary>A username or password longer than this is not sent to the API.</summary>
    private const int MaxCredentialLength = 256;

    /// <returns><see langword="null" /> when the connection does not yield usable credentials or
    /// a usable address.</returns>
    internal static OpenproviderCredentials? Resolve(RegistrarConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var username = connection.AccountName;
        var password = connection.ApiKey;
        // Lengths are counted in UTF-16 chars on the untrimmed value. Each may have at most 256.
        if (!IsCredential(username) || !IsCredential(password))
        {
            return null;
        }

        var baseUri = ResolveBaseUri(connection.ApiUrl, connection.TestMode);
        if (baseUri is null)
        {
            return null;
        }

        // Without a configured value the login sends its own zeros; a configured value must be
        // an address, because it is written into a request as it stands.
        string? clientIp = null;
        if (!string.IsNullOrWhiteSpace(connection.ClientIp))
        {
            clientIp = connection.ClientIp.Trim();
            // IPAddress.TryParse accepts IPv4 and IPv6 forms alike.
            if (!IPAddress.TryParse(clientIp, out _))
            {
                return null;
            }
        }

        // Only the username is trimmed. The password is kept exactly as configured, spaces
        // included.
        return new OpenproviderCredentials(baseUri, username.Trim(), password, clientIp);
    }

    /// <returns><see langword="null" /> when no address can be used: none in test mode, one that is
    /// not plain https, or the live one in test mode.</returns>
    private static Uri? ResolveBaseUri(string? apiUrl, bool testMode)
    {
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            // Without an address, the live one — unless in test mode.
            return testMode ? null : LiveBaseUri;
        }

        // An address with user info, a query or a fragment is refused along with any that is not
        // https.
        if (!Uri.TryCreate(apiUrl.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            // Plain HTTP is never used: the username and the password would cross it.
            return null;
        }

        // With test mode on, the address must not be the live one.
        if (testMode && string.Equals(uri.Host, LiveHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A trailing slash, if not there, and never more of a path than what was stated.
        var path = uri.GetLeftPart(UriPartial.Path);
        // A path of /v1 becomes /v1/. A relative "domains" then joins to /v1/domains instead of
        // replacing v1.
        return new Uri(path.EndsWith('/') ? path : path + '/');
    }

    private static bool IsCredential(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= MaxCredentialLength;
    }

    internal static readonly Uri LiveBaseUri = new Uri($"https://{LiveHost}/v1/");
}
