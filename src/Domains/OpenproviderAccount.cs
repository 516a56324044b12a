/*
 * Wraps one API client for single domain, customer-handle and DNS-zone calls, and turns the JSON
 * replies into records or error codes. The domain lookups report a not-found code as
 * DomainLookup.Missing and pass any other failure code to the caller. Reads and writes go
 * together: UpdateDomainAsync needs an OpenproviderDomain from FindByNameAsync or GetAsync,
 * because it takes its id from there. OpenproviderDomain.Read parses and normalizes a domain
 * reply, and ToOrder maps it to the SDK's order shape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dorvalix.Plugins.Openprovider.Api;
using Dorvalix.Plugins.Openprovider.Contacts;
using Dorvalix.Plugins.Openprovider.Dns;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Domains;

// Single upstream operations without fallback logic; the caller decides how to react to a rejected
// operation. Provider numeric ids remain in the adapter's state; the panel-visible identity is the
// domain's FullName.
internal sealed class OpenproviderAccount
{
    // Records page at 500, 20 pages at most (10000 records).
    private const int NameLookupLimit = 10;
    /// <summary>
    /// Caps both the search's limit and the number of candidates checked, and each candidate costs
    /// one more GET.
    /// </summary>
    private const int HandleLookupLimit = 5;
    private const int RecordPageSize = 500;
    private const int MaxRecordPages = 20;

    private readonly OpenproviderApi _api;

    internal OpenproviderAccount(OpenproviderApi api)
    {
        ArgumentNullException.ThrowIfNull(api);

        _api = api;
    }

    internal async Task<DomainLookup> FindByNameAsync(
        OpenproviderCredentials credentials, DomainName name, CancellationToken ct)
    {
        // Up to ten results come back, and the exact comparison below picks one of them.
        var path = "domains?full_name=" + Uri.EscapeDataString(name.FullName) +
                   "&limit=" + NameLookupLimit.ToString(CultureInfo.InvariantCulture);
        var reply = await _api.GetAsync(credentials, path, ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            // A not-found answer reads as a missing domain. Any other failure is propagated unclassified.
            return OpenproviderErrorCodes.IsDomainNotFound(reply.Code)
                ? DomainLookup.Missing
                : new DomainLookup(null, reply.Code);
        }

        // Entries that OpenproviderDomain.Read cannot parse become null and are skipped. Read
        // lowercases the name, so the comparison relies on DomainName.FullName also being
        // lowercase.
        var match = reply.Data.Array("results")
                              .Select(OpenproviderDomain.Read)
                              .FirstOrDefault(domain => domain is not null && domain.FullName == name.FullName);

        // Only an exact match on the normalized full name counts.
        return match is null ? DomainLookup.Missing : new DomainLookup(match, 0);
    }

    internal async Task<DomainLookup> GetAsync(
        OpenproviderCredentials credentials, RegistrarDomain domain, CancellationToken ct)
    {
        var name = DomainName.Parse(domain.Name);
        // NumberStyles.None accepts plain digits only, so "+42", " 42" and "-1" fail to parse. "0"
        // parses but is rejected by id <= 0. Each of these returns Missing without a network call.
        if (name is null || !long.TryParse(domain.RegistrarRef,
                NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
        {
            return DomainLookup.Missing;
        }

        var reply = await _api.GetAsync(
            credentials, "domains/" + id.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            return OpenproviderErrorCodes.IsDomainNotFound(reply.Code)
                ? DomainLookup.Missing
                : new DomainLookup(null, reply.Code);
        }

        // The identity check guards against an id that re-pointed at another domain.
        var read = OpenproviderDomain.Read(reply.Data);
        // A reply whose id or full name differs from the request counts as Missing, not as an
        // error.
        return read is not null && read.Id == id && read.FullName == name.FullName
            ? new DomainLookup(read, 0)
            : DomainLookup.Missing;
    }

    internal Task<OpenproviderReply> UpdateDomainAsync(
        OpenproviderCredentials credentials, OpenproviderDomain domain, JsonObject changes, CancellationToken ct)
    {
        // The update names the domain in the body as well as the path.
        changes["id"] = domain.Id;
        return _api.SendAsync(credentials, HttpMethod.Put, "domains/" + domain.RegistrarRef, changes, ct);
    }

    // One creation attempt without any retry logic; a rejected response is returned with its error code.
    private async Task<(string Handle, int Code)> CreateHandleAsync(
        OpenproviderCredentials credentials, RegistrarContact contact, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            credentials, HttpMethod.Post, "customers", ContactMapper.ToCreateRequest(contact), ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            // The handle is null whenever Code is nonzero, so callers must check Code first.
            return (null!, reply.Code);
        }

        var handle = reply.Data.String("handle");
        // A successful reply without a handle is treated as an upstream fault and thrown, not
        // returned as a code.
        return string.IsNullOrWhiteSpace(handle)
            ? throw new OpenproviderUnavailableException()
            : (handle, 0);
    }

    // Reuses an existing handle found by the contact's e-mail whose data matches the contact; the
    // search is bounded by HandleLookupLimit. When none matches, a new handle is created.
    internal async Task<(string Handle, int Code)> FindOrCreateHandleAsync(
        OpenproviderCredentials credentials, RegistrarContact contact, CancellationToken ct)
    {
        // A failed search is not reported; control falls through to creating a new handle.
        var search = "customers?email_pattern=" + Uri.EscapeDataString(contact.Email.Trim()) +
                     "&limit=" + HandleLookupLimit.ToString(CultureInfo.InvariantCulture);
        var found = await _api.GetAsync(credentials, search, ct).ConfigureAwait(false);
        if (found.IsSuccess)
        {
            var candidates = found.Data.Array("results").Select(item => item.String("handle"))
                                  .Where(handle => !string.IsNullOrWhiteSpace(handle)).Take(HandleLookupLimit).ToList();
            foreach (var candidate in candidates)
            {
                // A rejected lookup just skips the candidate. An unreadable contact still throws
                // from GetContactAsync and ends the search.
                var (existing, _) = await GetContactAsync(credentials, candidate!, ct).ConfigureAwait(false);
                if (existing is not null && ContactMapper.SameContact(existing, contact))
                {
                    return (candidate!, 0);
                }
            }
        }

        // A rejected creation comes back with its nonzero code and a null handle.
        return await CreateHandleAsync(credentials, contact, ct).ConfigureAwait(false);
    }

    internal async Task<(RegistrarContact? Contact, int Code)> GetContactAsync(
        OpenproviderCredentials credentials, string handle, CancellationToken ct)
    {
        var reply = await _api.GetAsync(
            credentials, "customers/" + Uri.EscapeDataString(handle), ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            return (null, reply.Code);
        }

        var read = ContactMapper.Read(reply.Data);
        // A successful reply that ContactMapper cannot read throws instead of returning a null
        // contact.
        return read is null ? throw new OpenproviderUnavailableException() : (read, 0);
    }

    internal Task<OpenproviderReply> UpdateHandleAsync(
        OpenproviderCredentials credentials, string handle, RegistrarContact contact, CancellationToken ct)
    {
        // The contact update names the customer in the body as well as the path.
        var body = ContactMapper.ToUpdateRequest(contact);
        // Overrides any handle the mapper put in the body, so the body matches the path.
        body["handle"] = handle;
        return _api.SendAsync(
            credentials, HttpMethod.Put, "customers/" + Uri.EscapeDataString(handle), body, ct);
    }

    // A handle reads as exclusive only while at most one domain uses it. Unproven cases read as
    // "not exclusive".
    internal async Task<bool> IsHandleExclusiveAsync(
        OpenproviderCredentials credentials, string handle, CancellationToken ct)
    {
        // Only the total count is used, so two results are enough.
        var path = "domains?contact_handle=" + Uri.EscapeDataString(handle) + "&limit=2";
        var reply = await _api.GetAsync(credentials, path, ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            return false;
        }

        var claims = reply.Data.Long("total");
        // A missing total gives null, which fails the pattern and yields false. A total of 0 or 1
        // gives true, and 2 gives false.
        return claims is >= 0 and <= 1;
    }

    internal async Task<(IReadOnlyList<RegistrarDnsRecord>? Records, int Code)> ListRecordsAsync(
        OpenproviderCredentials credentials, string zone, CancellationToken ct)
    {
        var all = new List<RegistrarDnsRecord>();
        for (var page = 0; page < MaxRecordPages; page++)
        {
            // For example, page 3 starts at offset 1500.
            var offset = page * RecordPageSize;
            var path = "dns/zones/" + Uri.EscapeDataString(zone) +
                       "/records?limit=" + RecordPageSize.ToString(CultureInfo.InvariantCulture) +
                       "&offset=" + offset.ToString(CultureInfo.InvariantCulture);
            var reply = await _api.GetAsync(credentials, path, ct).ConfigureAwait(false);
            if (!reply.IsSuccess)
            {
                return (null, reply.Code);
            }

            var results = reply.Data.Array("results").ToList();
            // Records that DnsRecordMapper cannot read are dropped, but the paging check below
            // counts the raw results.
            all.AddRange(results.Select(item => DnsRecordMapper.Read(item, zone)).OfType<RegistrarDnsRecord>());

            // With no total, the check below is always true, so paging stops after the first page.
            var total = reply.Data.Long("total") ?? 0;
            // With total 1200, pages return 500, 500 and 200, and the short third page stops the
            // loop. With total 1000, the second page reaches offset 500 + 500 >= 1000, so no third
            // request is made.
            if (results.Count < RecordPageSize || offset + results.Count >= total)
            {
                return (all, 0);
            }
        }

        // Reached only after 20 full pages (10000 records) with more still reported, so a partial
        // list is never returned.
        throw new OpenproviderUnavailableException(); // The snapshot exceeded the page bound.
    }

    internal Task<OpenproviderReply> UpdateZoneAsync(
        OpenproviderCredentials credentials, DomainName name, JsonObject records, CancellationToken ct)
    {
        // An empty record set is sent as-is.
        var body = new JsonObject
        {
            ["name"] = name.FullName,
            ["domain"] = new JsonObject { ["name"] = name.Name, ["extension"] = name.Extension },
            ["records"] = records,
        };
        // The zone is addressed by full name in the path, and the body repeats it split into name
        // and extension.
        return _api.SendAsync(credentials, HttpMethod.Put, "dns/zones/" + Uri.EscapeDataString(name.FullName), body, ct);
    }
}

// One domain as read from the upstream.
internal sealed record OpenproviderDomain(
    long Id,
    string FullName,
    string? Status,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool IsLocked,
    bool IsLockable,
    string? AutoRenew,
    bool IsPrivacyEnabled,
    bool IsPrivacyAllowed,
    IReadOnlyList<string> Nameservers,
    string? OwnerHandle)
{
    /// <summary>
    /// Used as the path segment in UpdateDomainAsync and as the order reference in ToOrder.
    /// </summary>
    internal string RegistrarRef => Id.ToString(CultureInfo.InvariantCulture);

    internal static OpenproviderDomain? Read(JsonElement data)
    {
        var id = data.Long("id");
        var domain = data.Member("domain");
        // `is not > 0` rejects a missing id as well as zero or negative ones.
        if (id is not > 0 || domain is null)
        {
            return null;
        }

        var name = domain.Value.String("name");
        var extension = domain.Value.String("extension");
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        // Hosts are normalized, so " NS1.Example.COM. " becomes "ns1.example.com", and blank
        // entries are dropped.
        var nameservers = data.Array("name_servers")
                              .Select(item => item.String("name"))
                              .Where(host => !string.IsNullOrWhiteSpace(host))
                              .Select(host => host!.Trim().TrimEnd('.').ToLowerInvariant())
                              .ToList();
        // FullName is built and lowercased here, so "Example" and "com" give "example.com". Flags
        // the reply omits default to false.
        return new OpenproviderDomain(
            id.Value,
            (name + "." + extension).ToLowerInvariant(),
            data.String("status"),
            data.Date("creation_date"),
            data.Date("expiration_date"),
            data.Bool("is_locked") ?? false,
            data.Bool("is_lockable") ?? false,
            data.String("autorenew"),
            data.Bool("is_private_whois_enabled") ?? false,
            data.Bool("is_private_whois_allowed") ?? false,
            nameservers,
            data.String("owner_handle"));
    }

    // The expiry is only exposed for active domains; any other status marks the order as inactive.
    internal RegistrarOrder ToOrder()
    {
        var active = OpenproviderDomainStatus.IsActive(Status);
        // The third argument is true for any status that IsActive rejects, including a null status
        // if IsActive rejects it.
        return new RegistrarOrder(RegistrarRef, active ? ExpiresAt : null, !active);
    }
}
