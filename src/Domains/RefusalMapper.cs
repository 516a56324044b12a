/*
 * Translates a numeric Openprovider error code into the SDK refusal reason the storefront reports.
 * ToReason is a pure switch over the OpenproviderErrorCodes constants, grouping several codes
 * under each reason.
 */
using Dorvalix.Plugins.Openprovider.Api;
using Dorvalix.Sdk.Plugins.Enums;

namespace Dorvalix.Plugins.Openprovider.Domains;

/// <summary>
/// Maps Openprovider error codes to <see cref="RegistrarRefusalReason"/>, so the
/// storefront can explain to the customer *why* a check or a registration failed
/// instead of a stack trace.
/// </summary>
internal static class RefusalMapper
{
    /// <summary>
    /// Arms are tried in order, so a code listed explicitly wins over the IsAuthentication check,
    /// which only sees codes not matched above; any code that no arm recognises becomes
    /// Unsupported.
    /// </summary>
    internal static RegistrarRefusalReason ToReason(int code) => code switch
    {
        OpenproviderErrorCodes.CreditTooLow or OpenproviderErrorCodes.BalanceTooLow =>
            RegistrarRefusalReason.DomainTaken,

        OpenproviderErrorCodes.AuthCodeMissing or OpenproviderErrorCodes.AuthCodeExpired
            or OpenproviderErrorCodes.AuthCodeIncorrect => RegistrarRefusalReason.DomainReserved,

        OpenproviderErrorCodes.ExtensionNotTransferable or OpenproviderErrorCodes.DomainLocked
            or OpenproviderErrorCodes.TransferProhibited or OpenproviderErrorCodes.TransferTooSoon =>
            RegistrarRefusalReason.ExtensionNotSupported,

        OpenproviderErrorCodes.NameserverDuplicate or OpenproviderErrorCodes.NameserverUnknown
            or OpenproviderErrorCodes.NameserverHostInvalid or OpenproviderErrorCodes.NameserverAddressInvalid =>
            RegistrarRefusalReason.MissingInformation,

        OpenproviderErrorCodes.CustomerNotFound or OpenproviderErrorCodes.HandleUnknown
            or OpenproviderErrorCodes.HandleInvalid => RegistrarRefusalReason.DomainChanged,

        OpenproviderErrorCodes.ExtensionUnknown or OpenproviderErrorCodes.ExtensionNotEnabled =>
            RegistrarRefusalReason.NotFound,

        OpenproviderErrorCodes.DomainNotFree or OpenproviderErrorCodes.DomainAlreadyInAccount
            or OpenproviderErrorCodes.DuplicateDomain or OpenproviderErrorCodes.DomainAlreadyAtOpenprovider =>
            RegistrarRefusalReason.InvalidDomain,

        _ when OpenproviderErrorCodes.IsAuthentication(code) =>
            RegistrarRefusalReason.RegistrarMisconfigured,

        _ => RegistrarRefusalReason.Unsupported
    };
}
