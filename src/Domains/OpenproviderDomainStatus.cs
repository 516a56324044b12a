namespace Dorvalix.Plugins.Openprovider.Domains;

/// <summary>
/// The raw status values Openprovider returns for <c>domain.status</c>.
/// </summary>
internal static class OpenproviderDomainStatus
{
    internal const string Active = "ACT";
    internal const string Failed = "FAI";
    internal const string Deleted = "DEL";

    /// <summary>
    /// Matches "ACT" in any letter case; a null status is never active.
    /// </summary>
    internal static bool IsActive(string? status) =>
        string.Equals(status, Active, StringComparison.OrdinalIgnoreCase);

    /// <summary>A failed or deleted domain is no longer a registration at all.</summary>
    internal static bool IsDead(string? status) =>
        string.Equals(status, Failed, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Deleted, StringComparison.OrdinalIgnoreCase);
}
