namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// Openprovider's numeric codes, as the code field of a reply carries them — read out of
/// <see cref="OpenproviderReply.Code" />, never out of anything else. The reason text is a
/// different thing, and is not part of any contract.
/// </summary>
internal static class OpenproviderErrorCodes
{
    /// <summary>The token was rejected. Also the code given to a 401 that carried none.</summary>
    internal const int AuthenticationFailed = 196;

    internal const int LoginFailed = 900;
    internal const int InvalidUsername = 10002;
    internal const int InvalidPassword = 10004;
    internal const int AccessDenied = 10005;

    internal const int DomainNotInAccount = 320;
    internal const int DomainNotUnderAccount = 365;
    internal const int DomainNotWithOpenprovider = 500;
    internal const int DomainUnknownToRegistry = 353;
    internal const int DomainAlreadyInAccount = 326;
    internal const int DuplicateDomain = 346;
    internal const int DomainAlreadyAtOpenprovider = 362;
    internal const int DomainNotFree = 311;

    internal const int CreditTooLow = 310;
    internal const int BalanceTooLow = 920;

    internal const int AuthCodeMissing = 318;
    internal const int AuthCodeIncorrect = 358;
    internal const int AuthCodeExpired = 352;
    internal const int ExtensionNotTransferable = 322;
    internal const int TransferProhibited = 369;
    internal const int TransferTooSoon = 19004;
    internal const int DomainLocked = 328;

    internal const int NameserverHostInvalid = 226;
    internal const int NameserverAddressInvalid = 227;
    internal const int NameserverDuplicate = 222;
    internal const int NameserverUnknown = 224;

    internal const int HandleUnknown = 193;
    internal const int HandleInvalid = 195;
    internal const int CustomerNotFound = 176;
    internal const int ExtensionUnknown = 307;
    internal const int ExtensionNotEnabled = 15001;

    /// <summary>
    /// Any of these codes makes a reply an authentication failure even with a 2xx status, so
    /// SendAsync sends it once more with a fresh token.
    /// </summary>
    internal static bool IsAuthentication(int code) => code is
        AuthenticationFailed or LoginFailed or InvalidUsername or InvalidPassword or AccessDenied;

    /// <summary>
    /// None of these four codes is in IsDomainTaken or IsAuthentication, so a code falls into at
    /// most one group.
    /// </summary>
    internal static bool IsDomainNotFound(int code) => code is
        DomainNotInAccount or DomainUnknownToRegistry or DomainNotUnderAccount or DomainNotWithOpenprovider;

    internal static bool IsDomainTaken(int code) => code is
        DomainNotFree or DomainAlreadyInAccount or DuplicateDomain or DomainAlreadyAtOpenprovider;
}
