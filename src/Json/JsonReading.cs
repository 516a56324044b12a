using System.Globalization;
using System.Text.Json;

namespace Dorvalix.Plugins.Openprovider.Json;

/// <summary>
/// Reads individual members out of a JSON value.
/// </summary>
/// <remarks>
/// A member that is absent, JSON <c>null</c> and a type that cannot be read at
/// all are all the same answer: nothing.
/// </remarks>
internal static class JsonReading
{
    /// <summary>
    /// One member of an object, or <see langword="null"/> when the element is
    /// not an object or does not carry it as a value.
    /// </summary>
    internal static JsonElement? Member(this JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var member)
        && member.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
            ? member
            : null;

    /// <summary>A string member, or <see langword="null"/> when it is missing or not a string.</summary>
    internal static string? String(this JsonElement element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.String } member
            ? member.GetString()
            : null;

    /// <summary>
    /// An integer member, whether Openprovider sent it as a JSON number or as a
    /// string.
    /// </summary>
    internal static long? Long(this JsonElement element, string name)
    {
        var member = Member(element, name);

        // TryGetInt64 fails for fractional or out-of-range numbers, such as 1.5. Such a number
        // reads as nothing and does not fall through to the string branch.
        if (member is { ValueKind: JsonValueKind.Number } number && number.TryGetInt64(out var numeric))
            return numeric;

        // NumberStyles.Integer allows surrounding whitespace and a leading sign. " 2" reads as 2,
        // but "2.0" reads as nothing.
        if (member is { ValueKind: JsonValueKind.String } text &&
            long.TryParse(text.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// A decimal member, as a JSON number. Prices are money, so <c>double</c>
    /// is out: 0.1 has no exact representation in it.
    /// </summary>
    internal static decimal? Decimal(this JsonElement element, string name)
    {
        // Only JSON numbers are read. A price sent as the string "9.99" reads as nothing, unlike
        // Long.
        if (Member(element, name) is { ValueKind: JsonValueKind.Number } number && number.TryGetDecimal(out var value))
            return value;

        return null;
    }

    /// <summary>
    /// A boolean member, as a JSON boolean. Anything else is not an answer.
    /// </summary>
    internal static bool? Bool(this JsonElement element, string name)
    {
        var member = Member(element, name);
        if (member is null) return null;

        // A string "true" or the number 1 is not a boolean here and reads as nothing.
        switch (member.Value.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
        }

        return null;
    }

    /// <summary>A member holding instants Dorvalix can compare, in UTC, or <see langword="null"/>.</summary>
    internal static DateTimeOffset? Date(this JsonElement element, string name)
    {
        var text = String(element, name);
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Text without an offset is taken as UTC, and text with one is converted to UTC.
        // Unparseable text reads as nothing.
        return DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The items of an array member. Empty when the member is absent or not an
    /// array - a degenerate payload reads as "nothing found", the same as a
    /// search that genuinely found nothing.
    /// </summary>
    internal static IEnumerable<JsonElement> Array(this JsonElement element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.Array } member
            ? member.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}
