/*
 * Translates between the SDK's RegistrarContact and the JSON bodies and replies of Openprovider
 * contact handles. IsValid checks a contact before ToCreateRequest or ToUpdateRequest builds a
 * body. The create body is the update body plus the holder's name and company, so both send the
 * same email, phone and address shapes. Read turns a reply back into a RegistrarContact, and
 * SameHolder and SameContact compare contacts through Same. Phone parsing and formatting go
 * through PhoneNumber, whose From must succeed for a contact to validate or serialise.
 */
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Contacts;

/// <summary>
/// Conversion between SDK contacts and Openprovider's reseller contact handles
/// (<c>contact/create</c>, <c>contact/update</c>, <c>contact/get</c>).
/// </summary>
internal static partial class ContactMapper
{
    /// <summary>
    /// Upper bound in characters for every text field IsValid measures, required or optional;
    /// Country is bounded instead by its two-letter pattern.
    /// </summary>
    private const int MaxFieldLength = 255;

    /// <summary>Whether a contact carries everything an Openprovider handle needs.</summary>
    internal static bool IsValid(RegistrarContact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);

        // Fields a handle cannot be built without; a whitespace-only value counts as missing and
        // makes the contact invalid.
        string[] names =
        [
            contact.FirstName, contact.LastName, contact.Email,
            contact.Address1, contact.City, contact.PostalCode
        ];

        if (names.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        // Optional fields take part only in the length check, and a null optional field passes it.
        string[] lengths = [.. names, contact.Organization, contact.Address2, contact.State, contact.Phone];
        if (lengths.Any(value => value is not null && value.Length > MaxFieldLength))
        {
            return false;
        }

        // Email is tested after trimming, matching the trimmed value the bodies send. The phone
        // must resolve through PhoneNumber.From, and Country must be exactly two ASCII letters, so
        // a null Country fails via the empty-string fallback.
        return MailAddress.TryCreate(contact.Email.Trim(), out _) &&
               PhoneNumber.From(contact) is not null &&
               CountryPattern().IsMatch(contact.Country ?? string.Empty);
    }

    /// <summary>A handle-create body ready to send to the registry.</summary>
    internal static JsonObject ToCreateRequest(RegistrarContact contact)
    {
        // Builds on the update body, which also performs the null check and phone validation
        // before any field here is read.
        JsonObject body = ToUpdateRequest(contact);
        body["name"] = new JsonObject
        {
            ["first_name"] = contact.FirstName.Trim(),
            ["last_name"] = contact.LastName.Trim()
        };

        // company_name is left out entirely, not sent blank, when there is no organization.
        if (!string.IsNullOrWhiteSpace(contact.Organization))
        {
            body["company_name"] = contact.Organization.Trim();
        }

        return body;
    }

    /// <summary>A handle-update body. Updating never changes the name or org.</summary>
    internal static JsonObject ToUpdateRequest(RegistrarContact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);

        // Throws rather than returning null, so callers are expected to have passed the contact
        // through IsValid first.
        PhoneNumber phone = PhoneNumber.From(contact)
                            ?? throw new ArgumentException("The contact has no valid phone number.", nameof(contact));

        // Address2 is folded into the single street field after a comma, e.g. "Main St 12" and
        // "Apt 4" give "Main St 12, Apt 4"; the separate house number is sent empty.
        string street = string.IsNullOrWhiteSpace(contact.Address2)
            ? contact.Address1.Trim()
            : $"{contact.Address1.Trim()}, {contact.Address2!.Trim()}";

        // The whole national number goes into subscriber_number with an empty area_code; Read
        // concatenates the two again. A null State is sent as an empty string, and Country is
        // upper-cased.
        return new JsonObject
        {
            ["email"] = contact.Email.Trim(),
            ["phone"] = new JsonObject
            {
                ["country_code"] = phone.CountryCode,
                ["area_code"] = string.Empty,
                ["subscriber_number"] = phone.Subscriber
            },
            ["address"] = new JsonObject
            {
                ["street"] = street,
                ["number"] = string.Empty,
                ["city"] = contact.City.Trim(),
                ["state"] = contact.State?.Trim() ?? string.Empty,
                ["zipcode"] = contact.PostalCode.Trim(),
                ["country"] = contact.Country.Trim().ToUpperInvariant()
            }
        };
    }

    /// <summary>
    /// A handle as an SDK contact, or <c>null</c> when the reply carries no
    /// usable identity.
    /// </summary>
    internal static RegistrarContact? Read(JsonElement data)
    {
        JsonElement? name = JsonReading.Member(data, "name");
        string? firstName = name is not null ? JsonReading.String(name.Value, "first_name") : null;
        string? lastName = name is not null ? JsonReading.String(name.Value, "last_name") : null;

        // Without at least one name the reply is not treated as a usable handle; every other field
        // may be missing.
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
        {
            return null;
        }

        JsonElement? phone = JsonReading.Member(data, "phone");
        JsonElement? address = JsonReading.Member(data, "address");
        string? organization = JsonReading.String(data, "company_name");

        // Phone becomes "+CC.NUMBER" through PhoneNumber.Format, or empty. Street, number and
        // suffix are joined into Address1, so Address2 is always null; Country is upper-cased like
        // the outgoing body.
        return new RegistrarContact(
            FirstName: firstName ?? string.Empty,
            LastName: lastName ?? string.Empty,
            Organization: string.IsNullOrWhiteSpace(organization) ? null : organization,
            Email: JsonReading.String(data, "email") ?? string.Empty,
            Phone: phone is null
                ? string.Empty
                : PhoneNumber.Format(JsonReading.String(phone.Value, "country_code"),
                    JsonReading.String(phone.Value, "area_code"),
                    JsonReading.String(phone.Value, "subscriber_number")),
            Address1: address is null ? string.Empty : JoinStreet(address.Value),
            Address2: null,
            City: address is not null ? JsonReading.String(address.Value, "city") ?? string.Empty : string.Empty,
            State: address is not null ? JsonReading.String(address.Value, "state") ?? string.Empty : string.Empty,
            PostalCode: address is not null ? JsonReading.String(address.Value, "zipcode") ?? string.Empty : string.Empty,
            Country: address is not null
                ? (JsonReading.String(address.Value, "country") ?? string.Empty).ToUpperInvariant()
                : string.Empty);
    }

    /// <summary>Whether two contacts name the same holder, irrespective of address.</summary>
    internal static bool SameHolder(RegistrarContact left, RegistrarContact right) =>
        Same(left.FirstName, right.FirstName)
        && Same(left.LastName, right.LastName)
        && Same(left.Organization, right.Organization);

    /// <summary>Whether a stored handle already carries everything the setup wants.</summary>
    internal static bool SameContact(RegistrarContact stored, RegistrarContact wanted)
    {
        // Rebuilds the street the same way ToUpdateRequest sends it, so a handle written from this
        // contact can match its read-back Address1.
        string street = string.IsNullOrWhiteSpace(wanted.Address2)
            ? wanted.Address1
            : $"{wanted.Address1.Trim()}, {wanted.Address2!.Trim()}";

        // A wanted contact whose phone cannot be resolved never counts as the same, which forces
        // an update.
        PhoneNumber? phone = PhoneNumber.From(wanted);

        // CountryCode already carries the plus, so "+31" and "201234567" give "+31.201234567", the
        // shape Format produces in Read.
        return SameHolder(stored, wanted)
               && Same(stored.Email, wanted.Email)
               && phone is not null
               && Same(stored.Phone, $"{phone.CountryCode}.{phone.Subscriber}")
               && Same(stored.Address1, street)
               && Same(stored.City, wanted.City)
               && Same(stored.State, wanted.State)
               && Same(stored.PostalCode, wanted.PostalCode)
               && Same(stored.Country, wanted.Country);
    }

    /// <summary>
    /// Non-blank parts are trimmed and joined by single spaces, e.g. "Main St", "12", "B" give
    /// "Main St 12 B".
    /// </summary>
    private static string JoinStreet(JsonElement address) =>
        string.Join(' ',
            new[]
                {
                    JsonReading.String(address, "street"),
                    JsonReading.String(address, "number"),
                    JsonReading.String(address, "suffix")
                }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim()));

    /// <summary>
    /// Null and empty compare equal, surrounding whitespace is ignored, and letters compare
    /// case-insensitively by ordinal rules.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The match is limited to 100 milliseconds.
    /// </summary>
    [GeneratedRegex("^[A-Za-z]{2}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex CountryPattern();
}
