/*
 * Converts SDK DNS records to and from Openprovider zone-record JSON and decides when two records
 * count as the same. Host names pass through Relative, which strips the zone suffix and maps the
 * zone itself to "@", so absolute and relative spellings compare alike. ToZoneRecord then writes
 * the apex as an empty name. Eight record types map in each direction, and priority is carried
 * only for MX and SRV. SameRecord identifies a record without regard to TTL, while SameContent
 * also requires equal TTLs.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Dns;

/// <summary>
/// Conversion between SDK DNS records and Openprovider zone records.
/// </summary>
internal static class DnsRecordMapper
{
    /// <summary>The apex host name. Openprovider spells it as an empty string.</summary>
    private const string Apex = "@";

    private const int MaxValueLength = 4096;
    private const int MaxHostLength = 253;
    /// <summary>
    /// Seven days in seconds; IsValid accepts TTLs from 0 up to this.
    /// </summary>
    private const int MaxTtl = 604_800;

    /// <summary>Whether a record is well-formed enough to send to Openprovider.</summary>
    internal static bool IsValid(RegistrarDnsRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // A type with no Openprovider name cannot be sent, so it is rejected before any other
        // check.
        if (TypeName(record.Type) is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(record.Host) || record.Host.Length > MaxHostLength ||
            record.Host.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // Control characters, including tabs and line breaks, make the value invalid.
        if (string.IsNullOrWhiteSpace(record.Value) || record.Value.Length > MaxValueLength ||
            record.Value.Any(char.IsControl))
        {
            return false;
        }

        if (record.Ttl is < 0 or > MaxTtl)
        {
            return false;
        }

        // For MX and SRV the priority must be present and fit 0 to 65535; a null priority fails
        // the pattern. Other types ignore Priority.
        return !RequiresPriority(record.Type) || record.Priority is >= 0 and <= 65535;
    }

    /// <summary>One zone record as Openprovider's <c>ZoneRecord</c> expects it.</summary>
    internal static JsonObject ToZoneRecord(RegistrarDnsRecord record, string zone)
    {
        JsonObject item = new()
        {
            ["name"] = Relative(record.Host, zone) is var host && host == Apex ? string.Empty : host,
            ["type"] = TypeName(record.Type),
            ["value"] = record.Value,
            ["ttl"] = record.Ttl
        };

        // Priority is omitted for types that do not use it, even when the record carries one.
        if (RequiresPriority(record.Type) && record.Priority is { } priority)
        {
            item["prio"] = priority;
        }

        return item;
    }

    /// <summary>
    /// One zone record from an Openprovider reply, or <c>null</c> for a type the
    /// panel does not model (NAPTR and friends) or a record with no value.
    /// </summary>
    internal static RegistrarDnsRecord? Read(JsonElement item, string zone)
    {
        // Unrecognised types and records without a value are dropped by returning null.
        RegistrarDnsRecordType? type = ParseType(JsonReading.String(item, "type"));
        string? value = JsonReading.String(item, "value");
        if (type is null || value is null)
        {
            return null;
        }

        // A missing ttl reads as 0; a missing prio leaves Priority null for MX and SRV.
        return new RegistrarDnsRecord(
            Id: null,
            Type: type.Value,
            Host: Relative(JsonReading.String(item, "name") ?? string.Empty, zone),
            Value: value,
            Ttl: (int)(JsonReading.Long(item, "ttl") ?? 0),
            Priority: RequiresPriority(type.Value) ? (int?)JsonReading.Long(item, "prio") : null);
    }

    /// <summary>
    /// Whether two records describe the same answer. Values compare
    /// case-insensitively for the name-bearing types, where a trailing dot and
    /// case carry no meaning.
    /// </summary>
    internal static bool SameRecord(RegistrarDnsRecord left, RegistrarDnsRecord right, string zone) =>
        left.Type == right.Type &&
        string.Equals(Relative(left.Host, zone), Relative(right.Host, zone),
            StringComparison.OrdinalIgnoreCase) &&
        string.Equals(NormalizeValue(left), NormalizeValue(right), StringComparison.Ordinal) &&
        (!RequiresPriority(left.Type) || left.Priority == right.Priority);

    /// <summary>Whether two records carry identical content, TTL included.</summary>
    internal static bool SameContent(RegistrarDnsRecord left, RegistrarDnsRecord right, string zone) =>
        SameRecord(left, right, zone) && left.Ttl == right.Ttl;

    private static string Relative(string host, string zone)
    {
        // The host is trimmed, stripped of trailing dots and lower-cased, but the zone is compared
        // exactly as passed in.
        string name = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (name.Length == 0 || name == Apex || name == zone)
        {
            return Apex;
        }

        // "mail.example.com" in zone "example.com" becomes "mail"; a name outside the zone is
        // returned whole.
        string suffix = "." + zone;
        return name.EndsWith(suffix, StringComparison.Ordinal)
            ? name[..^suffix.Length]
            : name;
    }

    /// <summary>
    /// For CNAME, MX and NS, "Mail.Example.com." and "mail.example.com" normalise alike; other
    /// types are only trimmed, so TXT case still matters.
    /// </summary>
    private static string NormalizeValue(RegistrarDnsRecord record) =>
        record.Type is RegistrarDnsRecordType.Cname or RegistrarDnsRecordType.Mx or
            RegistrarDnsRecordType.Ns
            ? record.Value.Trim().TrimEnd('.').ToLowerInvariant()
            : record.Value.Trim();

    private static bool RequiresPriority(RegistrarDnsRecordType type) =>
        type is RegistrarDnsRecordType.Mx or RegistrarDnsRecordType.Srv;

    private static string? TypeName(RegistrarDnsRecordType type) => type switch
    {
        RegistrarDnsRecordType.A => "A",
        RegistrarDnsRecordType.Aaaa => "AAAA",
        RegistrarDnsRecordType.Cname => "CNAME",
        RegistrarDnsRecordType.Mx => "MX",
        RegistrarDnsRecordType.Txt => "TXT",
        RegistrarDnsRecordType.Ns => "NS",
        RegistrarDnsRecordType.Srv => "SRV",
        RegistrarDnsRecordType.Caa => "CAA",
        _ => null
    };

    /// <summary>
    /// Reply type names are matched regardless of case and surrounding whitespace; a null name
    /// yields null.
    /// </summary>
    private static RegistrarDnsRecordType? ParseType(string? name) => name?.Trim().ToUpperInvariant() switch
    {
        "A" => RegistrarDnsRecordType.A,
        "AAAA" => RegistrarDnsRecordType.Aaaa,
        "CNAME" => RegistrarDnsRecordType.Cname,
        "MX" => RegistrarDnsRecordType.Mx,
        "TXT" => RegistrarDnsRecordType.Txt,
        "NS" => RegistrarDnsRecordType.Ns,
        "SRV" => RegistrarDnsRecordType.Srv,
        "CAA" => RegistrarDnsRecordType.Caa,
        _ => null
    };
}
