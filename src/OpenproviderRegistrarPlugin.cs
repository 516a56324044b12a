/*
 * Implements a domain registrar on top of Openprovider's REST API. Each public operation first
 * resolves credentials from its connection through RunAsync and checks its own input locally. It
 * then reads the domain's current state through the shared account helper and sends a change only
 * when one is still needed, so a repeated call answers AlreadyDone instead of acting twice.
 * Registration and transfer share handle creation, body building and reply reading; flag changes
 * share ChangeDomainAsync; DNS edits share ChangeZoneAsync, where a plan callback builds the zone
 * patch from the records already present. Refusal codes pass through Refuse or RefuseOperation,
 * which log them and turn Openprovider's domain-not-found into the NotFound outcome.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvalix.Plugins.Openprovider.Api;
using Dorvalix.Plugins.Openprovider.Contacts;
using Dorvalix.Plugins.Openprovider.Dns;
using Dorvalix.Plugins.Openprovider.Domains;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Plugins.Openprovider.Pricing;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Http;
using Dorvalix.Sdk.Plugins.Provisioning;
using Dorvalix.Sdk.Plugins.Registrar;
using Dorvalix.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging;

namespace Dorvalix.Plugins.Openprovider;

/// <summary>
/// The Openprovider registrar: registers, transfers and renews domains, handles the EPP and registry lock,
/// the nameservers, the contacts, the DNS records, pricing and whois.
/// </summary>
public sealed class OpenproviderRegistrarPlugin : IRegistrarWhoisPlugin
{
    /// <summary>The first year count Openprovider accepts for a new registration.</summary>
    private const int MinYears = 1;

    /// <summary>The longest registration Openprovider accepts.</summary>
    private const int MaxYears = 10;

    /// <summary>The fewest nameservers a domain may carry.</summary>
    private const int MinNameservers = 1;

    /// <summary>The most nameservers a domain may carry.</summary>
    private const int MaxNameservers = 13;

    /// <summary>The longest EPP code a transfer accepts.</summary>
    private const int MaxEppCodeLength = 255;

    /// <summary>The most TLDs one page returns; a full page means there may be another to read.</summary>
    private const int TldPageSize = 100;

    /// <summary>The most pages read before concluding the panel keeps returning full ones.</summary>
    private const int MaxTldPages = 50;

    /// <summary>
    /// Reported as the registrar in every whois answer this plugin builds.
    /// </summary>
    private const string RegistrarName = "Openprovider";
    /// <summary>
    /// The domains/check status of a registrable name, compared case-insensitively.
    /// </summary>
    private const string FreeStatus = "free";
    /// <summary>
    /// A check status equal to this, ignoring case, is reported as Taken; any other status that is
    /// not free is reported as Other.
    /// </summary>
    private const string ActiveStatus = "active";
    /// <summary>
    /// Sent as the autorenew value when renewal is wanted, and compared case-insensitively against
    /// the domain's stored AutoRenew.
    /// </summary>
    private const string AutoRenewOn = "on";
    /// <summary>
    /// Sent as the autorenew value when renewal is not wanted; ChangeDomainAsync compares it the
    /// same way as the "on" value.
    /// </summary>
    private const string AutoRenewOff = "off";
    /// <summary>
    /// Paired with "period" in registration and transfer bodies so the period counts years; the
    /// renewal body sends no unit.
    /// </summary>
    private const string YearUnit = "y";

    /// <summary>
    /// The client that carries every request; it is built once from the transport and shared by the
    /// account helper.
    /// </summary>
    private readonly OpenproviderApi _api;
    /// <summary>
    /// Performs the domain lookups, handle work and zone reads and writes on top of _api, so it
    /// goes through the same token cache.
    /// </summary>
    private readonly OpenproviderAccount _account;
    /// <summary>
    /// Used only by Refuse and RefuseOperation to log the operation and code of each refusal.
    /// </summary>
    private readonly ILogger<OpenproviderRegistrarPlugin> _logger;

    /// <summary>
    /// Uses the system clock and the default timeouts.
    /// </summary>
    public OpenproviderRegistrarPlugin(IPanelTransport transport, ILogger<OpenproviderRegistrarPlugin> logger)
        : this(transport, logger, TimeProvider.System, OpenproviderTimeouts.Default)
    { }

    /// <summary>
    /// Lets the clock and timeouts be supplied, while the public constructor fixes both.
    /// </summary>
    internal OpenproviderRegistrarPlugin(
        IPanelTransport transport,
        ILogger<OpenproviderRegistrarPlugin> logger,
        TimeProvider timeProvider,
        OpenproviderTimeouts timeouts)
    {
        // The transport and logger are checked before anything is built, so a missing dependency
        // fails at construction rather than on the first call.
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(logger);

        // Each plugin instance gets its own token cache, which every call on that instance then
        // shares.
        _api = new OpenproviderApi(transport, timeProvider, new OpenproviderTokenCache(), timeouts);
        // The account helper wraps the same _api instance, so its requests use the same tokens and
        // timeouts.
        _account = new OpenproviderAccount(_api);
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        RegistrarAvailabilityContext context,
        CancellationToken ct)
    {
        // The check runs before the task is returned, so a null context throws to the caller
        // directly rather than through the task.
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // A name that will not parse is answered as an ordinary result, unavailable with
            // reason Invalid, not as a refusal, so the caller still gets an availability answer.
            if (DomainName.Parse(context.DomainName) is not { } name)
            {
                return Done(new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.Invalid });
            }

            // Asks about exactly one name, split into label and extension, and requests prices so
            // premium data can come back with the status.
            var body = new JsonObject
            {
                ["domains"] = new JsonArray(new JsonObject { ["name"] = name.Name, ["extension"] = name.Extension }),
                ["with_price"] = true,
            };
            var reply = await _api.SendAsync(credentials, HttpMethod.Post, "domains/check", body, ct);
            // A failed check is read as a reserved name when its code maps to RegistryRefused; any
            // other failed code goes through Refuse, where it is logged and may become NotFound.
            if (!reply.IsSuccess)
            {
                return RefusalMapper.ToReason(reply.Code) == RegistrarRefusalReason.RegistryRefused
                    ? Done(new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.Reserved })
                    : Refuse<RegistrarAvailability>(nameof(CheckAvailabilityAsync), reply.Code);
            }

            // Only the first result is read, since the body asks about a single domain.
            var result = JsonReading.Array(reply.Data, "results").FirstOrDefault();
            var status = JsonReading.String(result, "status");
            // A reply without a status is treated as the service being unavailable; RunAsync does
            // not catch this exception, so it surfaces through the returned task.
            if (string.IsNullOrWhiteSpace(status))
            {
                throw new OpenproviderUnavailableException();
            }

            // Any status other than "free" means unavailable: "Active" in any case gives Taken,
            // and any other non-empty status gives Other.
            if (!string.Equals(status, FreeStatus, StringComparison.OrdinalIgnoreCase))
            {
                var reason = string.Equals(status, ActiveStatus, StringComparison.OrdinalIgnoreCase)
                    ? RegistrarAvailabilityReason.Taken
                    : RegistrarAvailabilityReason.Other;
                return Done(new RegistrarAvailability(false) { Reason = reason });
            }

            // A free name flagged is_premium true is available with reason Premium and whatever
            // price ReadPremiumPrice finds, which may be null; a missing or false flag gives a
            // plain available answer.
            return JsonReading.Bool(result, "is_premium") is true
                ? Done(new RegistrarAvailability(true) { Reason = RegistrarAvailabilityReason.Premium, PremiumPrice = ReadPremiumPrice(result) })
                : Done(new RegistrarAvailability(true));
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        RegistrarRegisterContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // Every local check comes before any request, so invalid input costs no call to
            // Openprovider.
            if (DomainName.Parse(context.DomainName) is not { } name)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid);
            }

            // Years must lie in 1 to 10 inclusive, so 0 or 11 is refused as Invalid.
            if (context.Years is < MinYears or > MaxYears)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid);
            }

            // An empty list passes here, unlike in SetNameserversAsync; the hosts are checked as
            // given, and trimming and lowercasing happen only later, in NameserverArray.
            if (context.Nameservers.Count > MaxNameservers || !context.Nameservers.All(DomainName.IsHostName))
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.InvalidNameservers);
            }

            // Builds four contacts in the order owner, admin, tech, billing, each missing role
            // falling back to the registrant; one invalid contact refuses the whole order.
            var roles = RoleContactsOf(context.Contact, context.RoleContacts);
            if (!roles.All(ContactMapper.IsValid))
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.InvalidContact);
            }

            // Looking the name up first makes a retry harmless: a domain already in the account
            // ends in ExistingOrder instead of a second order.
            var existing = await _account.FindByNameAsync(credentials, name, ct);
            if (existing.IsRefused)
            {
                return Refuse<RegistrarOrder>(nameof(RegisterAsync), existing.RefusalCode);
            }

            if (existing.Domain is not null)
            {
                return ExistingOrder(existing.Domain);
            }

            // Handles are found or created only after the lookup shows no domain; a non-zero code
            // or a missing array refuses with that code.
            var handles = await CreateHandlesAsync(credentials, roles, ct);
            if (handles.Code != 0 || handles.Handles is null)
            {
                return Refuse<RegistrarOrder>(nameof(RegisterAsync), handles.Code);
            }

            // OrderBody reads the handles by position, which is why RoleContactsOf fixes the role
            // order.
            var body = OrderBody(name, handles.Handles, context.WhoisPrivacy);
            body["period"] = context.Years;
            body["unit"] = YearUnit;
            // Autorenew is always sent explicitly as "on" or "off".
            body["autorenew"] = context.AutoRenew ? AutoRenewOn : AutoRenewOff;
            // With no nameservers given, the name_servers member is left out of the body entirely.
            if (context.Nameservers.Count > 0)
            {
                body["name_servers"] = NameserverArray(context.Nameservers);
            }

            // Only attribute keys of the accepted shape reach the body; see AddExtendedAttributes.
            AddExtendedAttributes(body, context.ExtendedAttributes);

            // AnswerOrderAsync reads both the success reply and the domain-taken case that a
            // retried order can cause.
            var reply = await _api.SendAsync(credentials, HttpMethod.Post, "domains", body, ct);
            return await AnswerOrderAsync(credentials, name, reply, nameof(RegisterAsync), ct);
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        RegistrarTransferContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            if (DomainName.Parse(context.DomainName) is not { } name)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid);
            }

            // A blank EPP code, or one longer than 255 characters, is refused as RejectedEppCode
            // without any request.
            if (string.IsNullOrWhiteSpace(context.EppCode) || context.EppCode.Length > MaxEppCodeLength)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.RejectedEppCode);
            }

            if (context.Years is < MinYears or > MaxYears)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid);
            }

            // Same four-role rule as registration: the registrant fills every role the context
            // leaves open.
            var roles = RoleContactsOf(context.Contact, context.RoleContacts);
            if (!roles.All(ContactMapper.IsValid))
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.InvalidContact);
            }

            // As in registration, a domain already in the account ends the call through
            // ExistingOrder, so a retried transfer is not sent twice.
            var existing = await _account.FindByNameAsync(credentials, name, ct);
            if (existing.IsRefused)
            {
                return Refuse<RegistrarOrder>(nameof(TransferAsync), existing.RefusalCode);
            }

            if (existing.Domain is not null)
            {
                return ExistingOrder(existing.Domain);
            }

            var handles = await CreateHandlesAsync(credentials, roles, ct);
            if (handles.Code != 0 || handles.Handles is null)
            {
                return Refuse<RegistrarOrder>(nameof(TransferAsync), handles.Code);
            }

            var body = OrderBody(name, handles.Handles, context.WhoisPrivacy);
            body["auth_code"] = context.EppCode;
            // The transfer body carries no nameservers of its own; this flag asks for the ones
            // recorded at the registry.
            body["import_nameservers_from_registry"] = true;
            body["period"] = context.Years;
            body["unit"] = YearUnit;
            AddExtendedAttributes(body, context.ExtendedAttributes);

            var reply = await _api.SendAsync(credentials, HttpMethod.Post, "domains/transfer", body, ct);
            return await AnswerOrderAsync(credentials, name, reply, nameof(TransferAsync), ct);
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        RegistrarRenewContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // Renewal parses no name up front; it takes the domain from context.Domain through
            // GetAsync.
            if (context.Years is < MinYears or > MaxYears)
            {
                return Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid);
            }

            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return Refuse<RegistrarOrder>(nameof(RenewAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
            }

            var domain = current.Domain;
            // Guards against renewing twice. With a known expiry E and Years of 2, a registry
            // expiry on or after E plus two years, compared by UTC calendar date, means the
            // renewal already went through.
            if (context.CurrentExpiresAt is { } expiresAt
                && domain.ExpiresAt is { } registryExpiry
                && registryExpiry.UtcDateTime.Date >= expiresAt.AddYears(context.Years).UtcDateTime.Date)
            {
                // Reports the registry's own expiry, with the third argument false, as for an
                // active order in AnswerOrderAsync.
                return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(
                    new RegistrarOrder(domain.RegistrarRef, registryExpiry, false));
            }

            // A stored name that will not parse is treated as the service being unavailable and is
            // thrown rather than refused.
            var name = DomainName.Parse(domain.FullName) ?? throw new OpenproviderUnavailableException();
            // The renewal body names the domain both by id and by split name and gives the period,
            // with no unit member.
            var body = new JsonObject
            {
                ["id"] = domain.Id,
                ["domain"] = new JsonObject { ["name"] = name.Name, ["extension"] = name.Extension },
                ["period"] = context.Years,
            };

            // The path uses RegistrarRef, while the body carries Id.
            var reply = await _api.SendAsync(credentials, HttpMethod.Post, $"domains/{domain.RegistrarRef}/renew", body, ct);
            if (!reply.IsSuccess)
            {
                return Refuse<RegistrarOrder>(nameof(RenewAsync), reply.Code);
            }

            // Success reports no expiry date, since none is read from the renewal reply.
            return Done(new RegistrarOrder(domain.RegistrarRef, null, false));
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return Refuse<RegistrarOrder>(nameof(CheckDomainActiveAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
            }

            // A domain whose status counts as dead is refused as Invalid; any other status is
            // reported through the domain's own order view.
            return OpenproviderDomainStatus.IsDead(current.Domain.Status)
                ? Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid)
                : Done(current.Domain.ToOrder());
        });
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Answers NotSupported without contacting Openprovider; the context is still checked, so a
        // null argument throws just as it does in the other operations.
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Like CancelTransferAsync, this returns NotSupported without any request.
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return Refuse<RegistrarEppCode>(nameof(GetEppCodeAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return ValueResult<RegistrarEppCode, RegistrarRefusalReason>.NotFound();
            }

            // The auth code is fetched by RegistrarRef only after the domain is found, so an
            // unknown domain gives NotFound and not an API refusal.
            var reply = await _api.GetAsync(credentials, $"domains/{current.Domain.RegistrarRef}/authcode", ct);
            if (!reply.IsSuccess)
            {
                return Refuse<RegistrarEppCode>(nameof(GetEppCodeAsync), reply.Code);
            }

            var code = JsonReading.String(reply.Data, "auth_code");
            // A successful reply with a blank auth_code is refused as Invalid rather than handed
            // on as an empty code.
            return string.IsNullOrWhiteSpace(code)
                ? Refused<RegistrarEppCode>(RegistrarRefusalReason.Invalid)
                : Done(new RegistrarEppCode(code));
        });
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        RegistrarNameserversContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // Normalizes each host: null becomes empty, then whitespace is trimmed, one trailing
            // dot is removed and letters are lowercased, so " NS1.Example.COM. " becomes
            // "ns1.example.com".
            var wanted = context.Nameservers.Select(host => (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant()).ToList();
            // Between 1 and 13 hosts are required here, unlike registration, which allows none.
            if (wanted.Count is < MinNameservers or > MaxNameservers)
            {
                return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidNameservers);
            }

            // Duplicates are judged after normalization, so "ns1.example.com." and
            // "NS1.EXAMPLE.COM" collide and the request is refused.
            if (!wanted.All(DomainName.IsHostName) || wanted.Distinct(StringComparer.Ordinal).Count() != wanted.Count)
            {
                return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidNameservers);
            }

            // Both lists are sorted before comparing, so a request that only reorders the same
            // hosts is answered AlreadyDone and not sent; every domain counts as supporting the
            // change.
            return await ChangeDomainAsync(
                credentials,
                context.Domain,
                nameof(SetNameserversAsync),
                domain => domain.Nameservers.Order(StringComparer.Ordinal).SequenceEqual(wanted.Order(StringComparer.Ordinal)),
                () => new JsonObject { ["name_servers"] = NameserverArray(wanted) },
                _ => true,
                ct);
        });
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The wanted value is computed once, and both the comparison and the request body use it.
        var wanted = context.Enabled ? AutoRenewOn : AutoRenewOff;
        // The comparison ignores case, and no domain is ruled out, so the outcome is AlreadyDone,
        // Done or the API's refusal.
        return RunAsync(context.Connection, credentials => ChangeDomainAsync(
            credentials,
            context.Domain,
            nameof(SetAutoRenewAsync),
            domain => string.Equals(domain.AutoRenew, wanted, StringComparison.OrdinalIgnoreCase),
            () => new JsonObject { ["autorenew"] = wanted },
            _ => true,
            ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Turning privacy off is always allowed, and turning it on needs IsPrivacyAllowed; because
        // isApplied is checked first, enabling privacy that is already on answers AlreadyDone even
        // where it is not allowed.
        return RunAsync(context.Connection, credentials => ChangeDomainAsync(
            credentials,
            context.Domain,
            nameof(SetWhoisPrivacyAsync),
            domain => domain.IsPrivacyEnabled == context.Enabled,
            () => new JsonObject { ["is_private_whois_enabled"] = context.Enabled },
            domain => !context.Enabled || domain.IsPrivacyAllowed,
            ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both locking and unlocking need IsLockable, unless the domain is already in the wanted
        // state.
        return RunAsync(context.Connection, credentials => ChangeDomainAsync(
            credentials,
            context.Domain,
            nameof(SetRegistrarLockAsync),
            domain => domain.IsLocked == context.Enabled,
            () => new JsonObject { ["is_locked"] = context.Enabled },
            domain => domain.IsLockable,
            ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return Refuse<RegistrarContact>(nameof(GetContactAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return ValueResult<RegistrarContact, RegistrarRefusalReason>.NotFound();
            }

            // A domain with no owner handle is refused as Invalid, since there is no contact to
            // read.
            if (string.IsNullOrWhiteSpace(current.Domain.OwnerHandle))
            {
                return Refused<RegistrarContact>(RegistrarRefusalReason.Invalid);
            }

            var owner = await _account.GetContactAsync(credentials, current.Domain.OwnerHandle, ct);
            // A missing contact is refused with the code the lookup returned.
            return owner.Contact is null
                ? Refuse<RegistrarContact>(nameof(GetContactAsync), owner.Code)
                : Done(owner.Contact);
        });
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        RegistrarContactContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // The new contact is validated before any request.
            if (!ContactMapper.IsValid(context.Contact))
            {
                return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidContact);
            }

            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return RefuseOperation(nameof(SetContactAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return OperationResult<RegistrarRefusalReason>.NotFound();
            }

            var domain = current.Domain;
            // When the domain has no owner handle, the in-place edit is skipped and the call goes
            // straight to find-or-create.
            var handle = domain.OwnerHandle;
            if (!string.IsNullOrWhiteSpace(handle))
            {
                var owner = await _account.GetContactAsync(credentials, handle, ct);
                if (owner.Contact is null)
                {
                    return RefuseOperation(nameof(SetContactAsync), owner.Code);
                }

                // An identical contact ends the call as AlreadyDone, which makes a repeated update
                // harmless.
                if (ContactMapper.SameContact(owner.Contact, context.Contact))
                {
                    return OperationResult<RegistrarRefusalReason>.AlreadyDone();
                }

                // Edit the handle itself only when it names this holder and nothing else borrows it; a handle
                // shared with other domains is left alone and pointed at a handle of its own.
                var edit = ContactMapper.SameHolder(owner.Contact, context.Contact)
                    && await _account.IsHandleExclusiveAsync(credentials, handle, ct);
                // Editing in place keeps the domain on the same handle, so no owner_handle change
                // is sent.
                if (edit)
                {
                    var updated = await _account.UpdateHandleAsync(credentials, handle, context.Contact, ct);
                    return updated.IsSuccess
                        ? OperationResult<RegistrarRefusalReason>.Done()
                        : RefuseOperation(nameof(SetContactAsync), updated.Code);
                }
            }

            // Otherwise a handle matching the new contact is found or created, and the domain is
            // then pointed at it.
            var found = await _account.FindOrCreateHandleAsync(credentials, context.Contact, ct);
            if (found.Handle is null)
            {
                return RefuseOperation(nameof(SetContactAsync), found.Code);
            }

            // Only owner_handle is sent; the admin, tech and billing handles are left as they are.
            var pointed = await _account.UpdateDomainAsync(credentials, domain, new JsonObject { ["owner_handle"] = found.Handle }, ct);
            return pointed.IsSuccess
                ? OperationResult<RegistrarRefusalReason>.Done()
                : RefuseOperation(nameof(SetContactAsync), pointed.Code);
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync<IReadOnlyList<RegistrarDnsRecord>>(context.Connection, async credentials =>
        {
            var current = await _account.GetAsync(credentials, context.Domain, ct);
            if (current.IsRefused)
            {
                return Refuse<IReadOnlyList<RegistrarDnsRecord>>(nameof(GetDnsRecordsAsync), current.RefusalCode);
            }

            if (current.Domain is null)
            {
                return ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.NotFound();
            }

            // Records are listed by the domain's full name; a null list means the listing was
            // refused, and its code is passed on.
            var zone = await _account.ListRecordsAsync(credentials, current.Domain.FullName, ct);
            return zone.Records is null
                ? Refuse<IReadOnlyList<RegistrarDnsRecord>>(nameof(GetDnsRecordsAsync), zone.Code)
                : Done(zone.Records);
        });
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(
        RegistrarDnsRecordContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only the new record is validated; an equal record already in the zone makes the plan
        // return null, which gives AlreadyDone, and otherwise a single add is sent.
        return RunAsync(context.Connection, credentials => ChangeZoneAsync(
            credentials,
            context.Domain,
            [context.Record],
            nameof(AddDnsRecordAsync),
            (zone, records) => records.Any(record => DnsRecordMapper.SameRecord(record, context.Record, zone.FullName))
                ? null
                : new JsonObject { ["add"] = new JsonArray(DnsRecordMapper.ToZoneRecord(context.Record, zone.FullName)) },
            false,
            ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both the current and the updated record must pass validation before the zone is read.
        return RunAsync(context.Connection, credentials => ChangeZoneAsync(
            credentials,
            context.Domain,
            [context.Current, context.Updated],
            nameof(UpdateDnsRecordAsync),
            (zone, records) =>
            {
                // When a record with the updated content already exists, the update counts as
                // applied.
                if (records.Any(record => DnsRecordMapper.SameContent(record, context.Updated, zone.FullName)))
                {
                    return null;
                }

                // A current record that cannot be found gives an empty plan, which ChangeZoneAsync
                // reports as NotFound, because missingIsDone is false here.
                var previous = records.FirstOrDefault(record => DnsRecordMapper.SameRecord(record, context.Current, zone.FullName));
                if (previous is null)
                {
                    return new JsonObject();
                }

                // The original is built from the record as stored in the zone rather than from the
                // caller's copy.
                return new JsonObject
                {
                    ["update"] = new JsonArray(new JsonObject
                    {
                        ["original_record"] = DnsRecordMapper.ToZoneRecord(previous, zone.FullName),
                        ["record"] = DnsRecordMapper.ToZoneRecord(context.Updated, zone.FullName),
                    }),
                };
            },
            false,
            ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(
        RegistrarDnsRecordRemovalContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A record that is already gone gives an empty plan, which counts as done because
        // missingIsDone is true, so deleting twice succeeds.
        return RunAsync(context.Connection, credentials => ChangeZoneAsync(
            credentials,
            context.Domain,
            [context.Record],
            nameof(DeleteDnsRecordAsync),
            (zone, records) =>
            {
                var previous = records.FirstOrDefault(record => DnsRecordMapper.SameRecord(record, context.Record, zone.FullName));
                return previous is null
                    ? new JsonObject()
                    : new JsonObject { ["remove"] = new JsonArray(DnsRecordMapper.ToZoneRecord(previous, zone.FullName)) };
            },
            true,
            ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(
        RegistrarPricingContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync<IReadOnlyList<RegistrarTldPricing>>(context.Connection, async credentials =>
        {
            var prices = new List<RegistrarTldPricing>();
            // Reads at most 50 pages of 100, which covers up to 5000 TLDs.
            for (var page = 0; page < MaxTldPages; page++)
            {
                // Offsets step by the page size: page 2 starts at 200.
                var offset = page * TldPageSize;
                var reply = await _api.GetAsync(
                    credentials,
                    $"tlds?with_price=true&is_active=true&limit={TldPageSize}&offset={offset}",
                    ct);
                // A failed page refuses the whole call, and the pages already read are discarded.
                if (!reply.IsSuccess)
                {
                    return Refuse<IReadOnlyList<RegistrarTldPricing>>(nameof(GetTldPricingAsync), reply.Code);
                }

                var results = JsonReading.Array(reply.Data, "results").ToList();
                // Entries the reader cannot turn into pricing come back null, and OfType drops
                // them.
                prices.AddRange(results.Select(TldPricingReader.Read).OfType<RegistrarTldPricing>());

                // A missing total counts as 0, so the first page ends the loop. With a total of
                // 230, pages of 100 and 100 continue, and the third page of 30 is short, so it
                // stops.
                var total = JsonReading.Long(reply.Data, "total") ?? 0;
                if (results.Count < TldPageSize || offset + results.Count >= total)
                {
                    return Done<IReadOnlyList<RegistrarTldPricing>>(prices);
                }
            }

            // Fifty full pages without an end throws as unavailable rather than returning a
            // partial list.
            throw new OpenproviderUnavailableException();
        });
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(
        RegistrarWhoisContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return RunAsync(context.Connection, async credentials =>
        {
            // Whois looks the name up in this account only, so a name held elsewhere is answered
            // NotFound.
            if (DomainName.Parse(context.DomainName) is not { } name)
            {
                return Refused<RegistrarWhois>(RegistrarRefusalReason.Invalid);
            }

            var found = await _account.FindByNameAsync(credentials, name, ct);
            if (found.IsRefused)
            {
                return Refuse<RegistrarWhois>(nameof(GetWhoisAsync), found.RefusalCode);
            }

            if (found.Domain is null)
            {
                return ValueResult<RegistrarWhois, RegistrarRefusalReason>.NotFound();
            }

            var domain = found.Domain;
            // Creation date, expiry date and owner handle are all needed; if any one is missing,
            // the answer is Invalid.
            if (domain.CreatedAt is not { } createdAt || domain.ExpiresAt is not { } expiresAt || string.IsNullOrWhiteSpace(domain.OwnerHandle))
            {
                return Refused<RegistrarWhois>(RegistrarRefusalReason.Invalid);
            }

            var owner = await _account.GetContactAsync(credentials, domain.OwnerHandle, ct);
            if (owner.Contact is null)
            {
                return Refuse<RegistrarWhois>(nameof(GetWhoisAsync), owner.Code);
            }

            // The organization is preferred; otherwise the first and last names are joined and
            // trimmed, so a missing half leaves no stray space.
            var registrant = string.IsNullOrWhiteSpace(owner.Contact.Organization)
                ? $"{owner.Contact.FirstName} {owner.Contact.LastName}".Trim()
                : owner.Contact.Organization;
            return Done(new RegistrarWhois(RegistrarName, registrant, createdAt, expiresAt));
        });
    }

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        RegistrarTestConnectionContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Credentials that cannot be resolved are reported as ConfigurationInvalid without any
        // request.
        if (OpenproviderEndpoint.Resolve(context.Connection) is not { } credentials)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConfigurationInvalid);
        }

        try
        {
            // A login exercises the credentials. An authentication failure maps to
            // AuthenticationFailed, and an unavailable service or an HTTP error maps to
            // ConnectionFailed; any other exception reaches the caller.
            await _api.LoginAsync(credentials, ct);
            return PanelConnectionTestResult.Connected();
        }
        catch (OpenproviderAuthenticationException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed);
        }
        catch (OpenproviderUnavailableException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }
        catch (PluginHttpException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }
    }

    /// <summary>Reads the holder's credentials, runs the operation against them and maps an expired session to a refusal.</summary>
    private static async Task<ValueResult<T, RegistrarRefusalReason>> RunAsync<T>(
        RegistrarConnection connection,
        Func<OpenproviderCredentials, Task<ValueResult<T, RegistrarRefusalReason>>> operation)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Credentials that cannot be resolved refuse as InvalidCredentials before the operation
        // runs.
        if (OpenproviderEndpoint.Resolve(connection) is not { } credentials)
        {
            return Refused<T>(RegistrarRefusalReason.InvalidCredentials);
        }

        // Only the authentication exception is turned into a result; an unavailable-service
        // exception and any others propagate through the task.
        try
        {
            return await operation(credentials);
        }
        catch (OpenproviderAuthenticationException)
        {
            return Refused<T>(RegistrarRefusalReason.InvalidCredentials);
        }
    }

    /// <summary>Reads the holder's credentials, runs the operation against them and maps an expired session to a refusal.</summary>
    private static async Task<OperationResult<RegistrarRefusalReason>> RunAsync(
        RegistrarConnection connection,
        Func<OpenproviderCredentials, Task<OperationResult<RegistrarRefusalReason>>> operation)
    {
        // Same flow as the generic overload, for operations that return no value.
        ArgumentNullException.ThrowIfNull(connection);
        if (OpenproviderEndpoint.Resolve(connection) is not { } credentials)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidCredentials);
        }

        try
        {
            return await operation(credentials);
        }
        catch (OpenproviderAuthenticationException)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidCredentials);
        }
    }

    /// <summary>
    /// Moves one flag of the domain to the wanted value: reads the current state, declines a change the domain cannot take,
    /// and otherwise asks Openprovider for it.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> ChangeDomainAsync(
        OpenproviderCredentials credentials,
        RegistrarDomain target,
        string operation,
        Func<OpenproviderDomain, bool> isApplied,
        Func<JsonObject> changes,
        Func<OpenproviderDomain, bool> isSupported,
        CancellationToken ct)
    {
        // A lookup refusal is logged and mapped, and a missing domain answers NotFound before the
        // flag is examined.
        var current = await _account.GetAsync(credentials, target, ct);
        if (current.IsRefused)
        {
            return RefuseOperation(operation, current.RefusalCode);
        }

        if (current.Domain is null)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // isApplied is checked before isSupported, so a no-op is never reported as NotSupported.
        if (isApplied(current.Domain))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        if (!isSupported(current.Domain))
        {
            return OperationResult<RegistrarRefusalReason>.NotSupported();
        }

        // The changes callback runs only here, after both checks pass.
        var reply = await _account.UpdateDomainAsync(credentials, current.Domain, changes(), ct);
        return reply.IsSuccess
            ? OperationResult<RegistrarRefusalReason>.Done()
            : RefuseOperation(operation, reply.Code);
    }

    /// <summary>
    /// Reads the zone, lets the plan build the change and writes the outcome: the change itself, an
    /// already-applied marker when the plan comes back empty, or a zone that has since disappeared.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> ChangeZoneAsync(
        OpenproviderCredentials credentials,
        RegistrarDomain target,
        IReadOnlyList<RegistrarDnsRecord> records,
        string operation,
        Func<DomainName, IReadOnlyList<RegistrarDnsRecord>, JsonObject?> plan,
        bool missingIsDone,
        CancellationToken ct)
    {
        // All the given records are validated before any request.
        if (!records.All(DnsRecordMapper.IsValid))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidDnsRecord);
        }

        var current = await _account.GetAsync(credentials, target, ct);
        if (current.IsRefused)
        {
            return RefuseOperation(operation, current.RefusalCode);
        }

        // A domain that is missing, or whose name will not parse, is reported as NotFound.
        if (current.Domain is not { } domain || DomainName.Parse(domain.FullName) is not { } zone)
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        var existing = await _account.ListRecordsAsync(credentials, zone.FullName, ct);
        if (existing.Records is null)
        {
            return RefuseOperation(operation, existing.Code);
        }

        // The plan's answer decides the outcome: null means already applied, an empty object means
        // the target record is absent, and any other object is sent as the zone patch.
        var body = plan(zone, existing.Records);
        if (body is null)
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        if (body.Count == 0)
        {
            // missingIsDone lets deletion count an absent record as success, while update reports
            // it as NotFound.
            return missingIsDone ? OperationResult<RegistrarRefusalReason>.AlreadyDone() : OperationResult<RegistrarRefusalReason>.NotFound();
        }

        var reply = await _account.UpdateZoneAsync(credentials, zone, body, ct);
        return reply.IsSuccess
            ? OperationResult<RegistrarRefusalReason>.Done()
            : RefuseOperation(operation, reply.Code);
    }

    /// <summary>Reads the order an Openprovider request created, or its refusal.</summary>
    private async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> AnswerOrderAsync(
        OpenproviderCredentials credentials,
        DomainName name,
        OpenproviderReply reply,
        string operation,
        CancellationToken ct)
    {
        if (!reply.IsSuccess)
        {
            // A repeat of a request that already succeeded is answered as though it just had: the domain is
            // found and reported, so the re-run clears.
            if (OpenproviderErrorCodes.IsDomainTaken(reply.Code))
            {
                // The lookup is tried only for the domain-taken code; when it finds nothing, the
                // original code is refused below.
                var existing = await _account.FindByNameAsync(credentials, name, ct);
                if (existing.Domain is not null)
                {
                    return ExistingOrder(existing.Domain);
                }
            }

            return Refuse<RegistrarOrder>(operation, reply.Code);
        }

        // The order id must be positive; a missing or zero id is treated as the service being
        // unavailable.
        var orderId = JsonReading.Long(reply.Data, "id");
        if (orderId is not > 0)
        {
            throw new OpenproviderUnavailableException();
        }

        // An active status reads the expiry date and clears the third argument; any other status
        // gives no expiry and sets it.
        var active = OpenproviderDomainStatus.IsActive(JsonReading.String(reply.Data, "status"));
        // Formatted with the invariant culture so the reference string does not vary with the
        // thread's culture.
        var orderRef = orderId.Value.ToString(CultureInfo.InvariantCulture);
        DateTimeOffset? expiresAt = active ? JsonReading.Date(reply.Data, "expiration_date") : null;
        return Done(new RegistrarOrder(orderRef, expiresAt, !active));
    }

    /// <summary>
    /// Finds a holder's handle for each role, creating one for a role whose contact the handles do not already hold. A
    /// repeated contact costs its registry one handle, not one for every role it takes.
    /// </summary>
    private async Task<(string[]? Handles, int Code)> CreateHandlesAsync(
        OpenproviderCredentials credentials,
        IReadOnlyList<RegistrarContact> roles,
        CancellationToken ct)
    {
        // Reuse depends on how RegistrarContact compares as a dictionary key; when the registrant
        // fills all four roles, there is one find-or-create call and four copies of the same
        // handle.
        var created = new Dictionary<RegistrarContact, string>();
        var handles = new string[roles.Count];
        for (var index = 0; index < roles.Count; index++)
        {
            if (!created.TryGetValue(roles[index], out var handle))
            {
                var outcome = await _account.FindOrCreateHandleAsync(credentials, roles[index], ct);
                if (outcome.Handle is null)
                {
                    // The first failure stops the loop and returns its code with no array.
                    return (null, outcome.Code);
                }

                handle = outcome.Handle;
                created[roles[index]] = handle;
            }

            handles[index] = handle;
        }

        // A code of 0 together with a non-null array is what the callers accept as success.
        return (handles, 0);
    }

    /// <summary>Every role filled, each left to the registrant's contact when the purchase named none.</summary>
    private static IReadOnlyList<RegistrarContact> RoleContactsOf(RegistrarContact registrant, RegistrarRoleContacts roles)
    {
        ArgumentNullException.ThrowIfNull(registrant);
        ArgumentNullException.ThrowIfNull(roles);
        // The order matters: OrderBody reads positions 0 to 3 as owner, admin, tech and billing.
        return [registrant, roles.AdminOr(registrant), roles.TechnicalOr(registrant), roles.BillingOr(registrant)];
    }

    /// <summary>The body common to a registration and a transfer.</summary>
    private static JsonObject OrderBody(DomainName name, string[] handles, bool whoisPrivacy) => new()
    {
        ["domain"] = new JsonObject { ["name"] = name.Name, ["extension"] = name.Extension },
        ["owner_handle"] = handles[0],
        ["admin_handle"] = handles[1],
        ["tech_handle"] = handles[2],
        ["billing_handle"] = handles[3],
        ["is_private_whois_enabled"] = whoisPrivacy,
    };

    /// <summary>
    /// Set each extended attribute Openprovider documents. A key it does not take is dropped rather than sent, since
    /// registrars implement them in many forms and an unknown key would fail the order.
    /// </summary>
    private static void AddExtendedAttributes(JsonObject body, IReadOnlyDictionary<string, string> attributes)
    {
        // Collected apart from the body, so no additional_data member is added when no key
        // survives.
        var values = new JsonObject();
        foreach (var (key, value) in attributes)
        {
            // Keeps keys of 1 to 64 characters made only of lowercase ASCII letters, digits and
            // underscore, so "id_number" is kept and "ID-Number" is dropped; values pass
            // unchanged.
            if (key.Length is > 0 and <= 64 && key.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_'))
            {
                values[key] = value;
            }
        }

        if (values.Count > 0)
        {
            body["additional_data"] = values;
        }
    }

    /// <summary>The name server list Openprovider sets, each numbered in order.</summary>
    private static JsonArray NameserverArray(IReadOnlyList<string> hosts)
    {
        var servers = new JsonArray();
        for (var index = 0; index < hosts.Count; index++)
        {
            // Normalizes again, so registration hosts, which were checked unnormalized, still go
            // out trimmed and lowercased; seq_nr counts from 1 in list order.
            servers.Add(new JsonObject { ["name"] = hosts[index].Trim().TrimEnd('.').ToLowerInvariant(), ["seq_nr"] = index + 1 });
        }

        return servers;
    }

    /// <summary>The price Openprovider asks for a premium domain, or null when it names no currency or price.</summary>
    private static RegistrarPremiumPrice? ReadPremiumPrice(JsonElement result)
    {
        if (JsonReading.Member(result, "premium") is not { } premium)
        {
            return null;
        }

        var currency = JsonReading.String(premium, "currency");
        // The price is the create amount under premium.price; a missing price member leaves it
        // null.
        var price = JsonReading.Member(premium, "price") is { } money ? JsonReading.Decimal(money, "create") : null;
        // A blank currency, or a missing or non-positive price, gives no premium price; a currency
        // of " usd " becomes "USD".
        return string.IsNullOrWhiteSpace(currency) || price is null || price <= 0m
            ? null
            : new RegistrarPremiumPrice(currency.Trim().ToUpperInvariant(), price.Value);
    }

    /// <summary>
    /// A domain that already exists: the purchase is done when it is alive, and refused when Openprovider holds a name
    /// an earlier request took and whose withdrawing has not gone through.
    /// </summary>
    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> ExistingOrder(OpenproviderDomain domain)
        => OpenproviderDomainStatus.IsDead(domain.Status)
            ? Refused<RegistrarOrder>(RegistrarRefusalReason.Invalid)
            : ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(domain.ToOrder());

    /// <summary>Logs a refused result, mapping Openprovider's domain-not-found to the not-found outcome.</summary>
    private ValueResult<T, RegistrarRefusalReason> Refuse<T>(string operation, int code)
        where T : class
    {
        // Logs only the operation name and the numeric code, with no domain or contact data.
        _logger.LogWarning("Openprovider refused {Operation} with code {Code}", operation, code);
        // Domain-not-found becomes NotFound; every other code becomes a refusal reason through
        // RefusalMapper.
        return OpenproviderErrorCodes.IsDomainNotFound(code)
            ? ValueResult<T, RegistrarRefusalReason>.NotFound()
            : Refused<T>(RefusalMapper.ToReason(code));
    }

    /// <summary>Logs a refused operation result, mapping Openprovider's domain-not-found to the not-found outcome.</summary>
    private OperationResult<RegistrarRefusalReason> RefuseOperation(string operation, int code)
    {
        // Same logging and mapping as Refuse, for results that carry no value.
        _logger.LogWarning("Openprovider refused {Operation} with code {Code}", operation, code);
        return OpenproviderErrorCodes.IsDomainNotFound(code)
            ? OperationResult<RegistrarRefusalReason>.NotFound()
            : OperationResult<RegistrarRefusalReason>.Refused(RefusalMapper.ToReason(code));
    }

    /// <summary>Builds a done value result.</summary>
    /// <typeparam name="T">The outcome's type.</typeparam>
    /// <param name="value">The outcome.</param>
    /// <returns>The result.</returns>
    private static ValueResult<T, RegistrarRefusalReason> Done<T>(T value)
        where T : class
        => ValueResult<T, RegistrarRefusalReason>.Done(value);

    /// <summary>Builds a refused value result.</summary>
    private static ValueResult<T, RegistrarRefusalReason> Refused<T>(RegistrarRefusalReason reason)
        where T : class
        => ValueResult<T, RegistrarRefusalReason>.Refused(reason);
}
