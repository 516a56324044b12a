namespace Dorvalix.Plugins.Openprovider.Domains;

/// <summary>
/// One domain out of an Openprovider search, along with the status code that
/// says whether the answer can be acted on.
/// </summary>
/// <remarks>
/// <c>RefusalCode</c> <c>0</c> means the name was actually checked; anything
/// else means it was not.
/// </remarks>
internal sealed record DomainLookup(OpenproviderDomain? Domain, int RefusalCode)
{
    /// <summary>
    /// The code is 0, so IsRefused is false: a missing domain is a checked answer, not a refusal.
    /// </summary>
    internal static DomainLookup Missing { get; } = new(null, 0);

    internal bool IsRefused => RefusalCode != 0;
}
