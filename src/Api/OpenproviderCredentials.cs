using Dorvalix.Sdk.Plugins.Diagnostics;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// What one connection signs in with. The username and password are never printed.
/// </summary>
/// <param name="BaseUri">Where the API is, always ending in a slash and always https.</param>
/// <param name="ClientIp"><see langword="null" /> when none was configured; the login then sends
/// 0.0.0.0 for it.</param>
internal sealed partial record OpenproviderCredentials(
    Uri BaseUri,
    [property: SecretMember] string Username,
    [property: SecretMember] string Password,
    string? ClientIp);
