// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
namespace Dorvalix.Sdk.Plugins.Enums;

/// <summary>Why a registrar declined an operation.</summary>
public enum RegistrarRefusalReason
{
    Invalid,
    InvalidDomain,
    InvalidNameservers,
    InvalidContact,
    InvalidCredentials,
    InvalidDnsRecord,
    RejectedEppCode,
    DomainTaken,
    DomainReserved,
    DomainChanged,
    ExtensionNotSupported,
    MissingInformation,
    NotFound,
    RegistryRefused,
    RegistrarMisconfigured,
    Unsupported,
}

/// <summary>Why a name is or is not available.</summary>
public enum RegistrarAvailabilityReason
{
    Invalid,
    Reserved,
    Taken,
    Premium,
    Other,
}

/// <summary>The DNS record types the panel models.</summary>
public enum RegistrarDnsRecordType
{
    A,
    Aaaa,
    Cname,
    Mx,
    Txt,
    Ns,
    Srv,
    Caa,
}

/// <summary>Why a connection test failed.</summary>
public enum PanelConnectionOutcome
{
    ConfigurationInvalid,
    AuthenticationFailed,
    ConnectionFailed,
}
