// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Provisioning;
using Dorvalix.Sdk.Plugins.Results;

namespace Dorvalix.Sdk.Plugins.Registrar;

/// <summary>A registrar plug-in that also answers whois: every operation the panel calls on it.</summary>
public interface IRegistrarWhoisPlugin
{
    /// <summary>Whether a name can be registered, and at what premium price.</summary>
    Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(RegistrarAvailabilityContext context, CancellationToken ct);

    /// <summary>Registers a name.</summary>
    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(RegistrarRegisterContext context, CancellationToken ct);

    /// <summary>Transfers a name in with its EPP code.</summary>
    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(RegistrarTransferContext context, CancellationToken ct);

    /// <summary>Renews a domain for the given years.</summary>
    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(RegistrarRenewContext context, CancellationToken ct);

    /// <summary>The domain's order as the registrar holds it now.</summary>
    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>Cancels an incoming transfer.</summary>
    Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>Starts a transfer away from this registrar.</summary>
    Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>The domain's EPP code.</summary>
    Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>Sets the domain's name servers.</summary>
    Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(RegistrarNameserversContext context, CancellationToken ct);

    /// <summary>Turns automatic renewal on or off.</summary>
    Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(RegistrarFlagContext context, CancellationToken ct);

    /// <summary>Turns whois privacy on or off.</summary>
    Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(RegistrarFlagContext context, CancellationToken ct);

    /// <summary>Turns the registrar lock on or off.</summary>
    Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(RegistrarFlagContext context, CancellationToken ct);

    /// <summary>The domain's registrant contact.</summary>
    Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>Sets the domain's registrant contact.</summary>
    Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(RegistrarContactContext context, CancellationToken ct);

    /// <summary>The records of the domain's DNS zone.</summary>
    Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(RegistrarDomainContext context, CancellationToken ct);

    /// <summary>Adds one DNS record.</summary>
    Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(RegistrarDnsRecordContext context, CancellationToken ct);

    /// <summary>Replaces one DNS record with another.</summary>
    Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(RegistrarDnsRecordUpdateContext context, CancellationToken ct);

    /// <summary>Removes one DNS record.</summary>
    Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(RegistrarDnsRecordRemovalContext context, CancellationToken ct);

    /// <summary>The price of each TLD the registrar sells.</summary>
    Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(RegistrarPricingContext context, CancellationToken ct);

    /// <summary>The whois facts of a domain in this account.</summary>
    Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(RegistrarWhoisContext context, CancellationToken ct);

    /// <summary>Whether the saved connection signs in.</summary>
    Task<PanelConnectionTestResult> TestConnectionAsync(RegistrarTestConnectionContext context, CancellationToken ct);
}
