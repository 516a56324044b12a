using Dorvalix.Sdk.Plugins.Diagnostics;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>One token and when its holder asks for another.</summary>
internal sealed partial record OpenproviderToken(
    [property: SecretMember] string Value,
    DateTimeOffset RefreshAfter);
