using System.Globalization;
using System.Text.RegularExpressions;
using Dorvalix.Sdk.Plugins.Diagnostics;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Contacts;

/// <summary>
/// A phone number in EPP's <c>+CC.NUMBER</c> notation, as Openprovider split it
/// into a country-code element and a subscriber element.
/// </summary>
/// <remarks>
/// The Subscriber part is contact personal data; the value
/// itself never reaches a diagnostic event or a log.
/// </remarks>
internal sealed partial record PhoneNumber(
    string CountryCode,
    [property: SecretMember] string Subscriber)
{
    /// <summary>
    /// The contact's phone in E.164. Returns <c>null</c> rather than throwing:
    /// a contact without a recognisable phone simply cannot be registered yet.
    /// </summary>
    /// <remarks>
    /// Structured <see cref="RegistrarContact.PhoneNumber"/> wins outright: the
    /// legacy <see cref="RegistrarContact.Phone"/> string is a compatibility
    /// path and carries no guarantee of clean E.164.
    /// </remarks>
    internal static PhoneNumber? From(RegistrarContact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);

        // A structured number wins even when the legacy string is set, and it is used as is,
        // without Parse's pattern check.
        RegistrarPhone? phone = contact.PhoneNumber;
        return phone is null
            ? Parse(contact.Phone)
            : new PhoneNumber(
                "+" + phone.CountryCallingCode.ToString(CultureInfo.InvariantCulture),
                phone.NationalNumber);
    }

    /// <summary>Parses an E.164 string; <c>null</c> when it does not match.</summary>
    internal static PhoneNumber? Parse(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        // Spaces, hyphens and parentheses are removed, but the dot must stay: "+31 (6) 1234-5678"
        // fails, while "+31.6 1234-5678" becomes "+31.612345678".
        string compact = Separators().Replace(phone, string.Empty);

        Match match = EppPattern().Match(compact);
        return match.Success
            ? new PhoneNumber("+" + match.Groups["cc"].Value, match.Groups["number"].Value)
            : null;
    }

    /// <summary>Assembles the contact-update phone fields back into one string.</summary>
    internal static string Format(string? countryCode, string? areaCode, string? subscriber)
    {
        string cc = Digits().Replace(countryCode ?? string.Empty, string.Empty);
        // The area code is placed before the subscriber. Country code "+31", empty area code and
        // "612345678" give "+31.612345678", and if either part is missing the result is empty.
        string number = Digits().Replace((areaCode ?? string.Empty) + (subscriber ?? string.Empty), string.Empty);

        return cc.Length > 0 && number.Length > 0 ? "+" + cc + "." + number : string.Empty;
    }

    /// <summary>
    /// The country code is 1 to 3 digits and cannot start with 0. The number is 4 to 14 digits.
    /// </summary>
    [GeneratedRegex(@"^\+(?<cc>[1-9][0-9]{0,2})\.(?<number>[0-9]{4,14})$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex EppPattern();

    [GeneratedRegex(@"[\s\-()]", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Separators();

    [GeneratedRegex("[^0-9]", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Digits();
}
