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
    /// Listed codes are matched before the authentication check, so a code in both is reported by
    /// its arm here. Every other code becomes Unsupported.
    /// </summary>
    internal static RegistrarRefusalReason ToReason(int code) => code switch
    {
        310 or 920 => RegistrarRefusalReason.DomainTaken,

        318 or 352 or 358 => RegistrarRefusalReason.DomainReserved,

        322 or 328 or 369 or 19004 => RegistrarRefusalReason.ExtensionNotSupported,

        222 or 224 or 226 or 227 => RegistrarRefusalReason.MissingInformation,

        176 or 193 or 195 => RegistrarRefusalReason.DomainChanged,

        307 or 15001 => RegistrarRefusalReason.NotFound,

        311 or 326 or 346 or 362 => RegistrarRefusalReason.InvalidDomain,

        _ when OpenproviderErrorCodes.IsAuthentication(code) =>
            RegistrarRefusalReason.RegistrarMisconfigured,

        _ => RegistrarRefusalReason.Unsupported
    };
}
