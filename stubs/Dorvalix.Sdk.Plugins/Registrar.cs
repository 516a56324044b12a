// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
using Dorvalix.Sdk.Plugins.Diagnostics;
using Dorvalix.Sdk.Plugins.Enums;

namespace Dorvalix.Sdk.Plugins.Registrar;

/// <summary>The registrar account one operation runs against, as the panel saved it.</summary>
public sealed record RegistrarConnection(
    string AccountName,
    [property: SecretMember] string ApiKey,
    string? ApiUrl,
    bool TestMode,
    string? ClientIp);

/// <summary>A domain the panel holds, with the registrar's own reference to it.</summary>
public sealed record RegistrarDomain(string Name, string RegistrarRef);

/// <summary>A phone number split into its country calling code and national number.</summary>
public sealed record RegistrarPhone(int CountryCallingCode, string NationalNumber);

/// <summary>A domain contact. <see cref="PhoneNumber" />, when set, wins over <see cref="Phone" />.</summary>
public sealed record RegistrarContact(
    string FirstName,
    string LastName,
    string? Organization,
    string Email,
    string Phone,
    string Address1,
    string? Address2,
    string City,
    string? State,
    string PostalCode,
    string Country)
{
    public RegistrarPhone? PhoneNumber { get; init; }
}

/// <summary>The contacts for the other roles; a role left unset falls to the registrant.</summary>
public sealed record RegistrarRoleContacts(
    RegistrarContact? Admin = null,
    RegistrarContact? Technical = null,
    RegistrarContact? Billing = null)
{
    public RegistrarContact AdminOr(RegistrarContact registrant) => Admin ?? registrant;

    public RegistrarContact TechnicalOr(RegistrarContact registrant) => Technical ?? registrant;

    public RegistrarContact BillingOr(RegistrarContact registrant) => Billing ?? registrant;
}

public sealed record RegistrarPremiumPrice(string Currency, decimal Amount);

public sealed record RegistrarAvailability(bool Available)
{
    public RegistrarAvailabilityReason? Reason { get; init; }

    public RegistrarPremiumPrice? PremiumPrice { get; init; }
}

/// <summary>A registration, transfer or renewal: its reference, its expiry when known, and whether it is still pending.</summary>
public sealed record RegistrarOrder(string RegistrarRef, DateTimeOffset? ExpiresAt, bool Pending);

public sealed record RegistrarEppCode([property: SecretMember] string Code);

public sealed record RegistrarWhois(string Registrar, string Registrant, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

/// <summary>One TLD's prices, each keyed by the number of years.</summary>
public sealed record RegistrarTldPricing(
    string Tld,
    string Currency,
    IReadOnlyDictionary<int, decimal> Register,
    IReadOnlyDictionary<int, decimal> Transfer,
    IReadOnlyDictionary<int, decimal> Renew);

public sealed record RegistrarDnsRecord(
    string? Id,
    RegistrarDnsRecordType Type,
    string Host,
    string Value,
    int Ttl,
    int? Priority);

public sealed record RegistrarAvailabilityContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarWhoisContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarRegisterContext(
    RegistrarConnection Connection,
    string DomainName,
    int Years,
    IReadOnlyList<string> Nameservers,
    RegistrarContact Contact,
    RegistrarRoleContacts RoleContacts,
    bool WhoisPrivacy,
    bool AutoRenew,
    IReadOnlyDictionary<string, string> ExtendedAttributes);

public sealed record RegistrarTransferContext(
    RegistrarConnection Connection,
    string DomainName,
    [property: SecretMember] string EppCode,
    int Years,
    RegistrarContact Contact,
    RegistrarRoleContacts RoleContacts,
    bool WhoisPrivacy,
    IReadOnlyDictionary<string, string> ExtendedAttributes);

public sealed record RegistrarRenewContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    int Years,
    DateTimeOffset? CurrentExpiresAt);

public sealed record RegistrarDomainContext(RegistrarConnection Connection, RegistrarDomain Domain);

public sealed record RegistrarNameserversContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    IReadOnlyList<string?> Nameservers);

public sealed record RegistrarFlagContext(RegistrarConnection Connection, RegistrarDomain Domain, bool Enabled);

public sealed record RegistrarContactContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarContact Contact);

public sealed record RegistrarDnsRecordContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordRemovalContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordUpdateContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    RegistrarDnsRecord Current,
    RegistrarDnsRecord Updated);

public sealed record RegistrarPricingContext(RegistrarConnection Connection);

public sealed record RegistrarTestConnectionContext(RegistrarConnection Connection);
