using System.Globalization;
using System.Text.RegularExpressions;

namespace Dorvalix.Plugins.Openprovider.Domains;

/// <summary>
/// One name, split the way Openprovider wants it: a SLD and an extension with
/// no dot between them and no trailing dot.
/// </summary>
internal sealed partial record DomainName(string Name, string Extension)
{
    /// <summary>
    /// The longest name accepted, in its ASCII form.
    /// </summary>
    private const int MaxLength = 253;

    internal string FullName => Name + "." + Extension;

    /// <summary>
    /// <see langword="null"/> when the value is not a name at all. Accents and
    /// non-ASCII characters are converted to their ASCII-compatible form first.
    /// </summary>
    internal static DomainName? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        string ascii;
        // The trailing dot is trimmed first so the extension never ends in one. GetAscii throws
        // ArgumentException for input it cannot map, which reads as not a name.
        try { ascii = new IdnMapping().GetAscii(value.Trim().TrimEnd('.')).ToLowerInvariant(); }
        catch (ArgumentException) { return null; }

        // The length is checked on the ASCII form because that form can be longer than the Unicode
        // input.
        if (ascii.Length > MaxLength) return null;

        var labels = ascii.Split('.');
        // A single label such as "localhost" has no extension and is rejected.
        if (labels.Length < 2 || !labels.All(label => LabelPattern().IsMatch(label))) return null;

        // Only the first label is the name, so "example.co.uk" gives "example" and "co.uk".
        return new DomainName(labels[0], string.Join('.', labels.Skip(1)));
    }

    /// <summary>
    /// Whether the value is the shape of a name at all - <see cref="Parse"/> is
    /// the construction, this is the question.
    /// </summary>
    internal static bool IsHostName(string? value) => Parse(value) is not null;

    /// <summary>
    /// Letters, digits and hyphens, neither edge a hyphen, at most 63
    /// characters.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex LabelPattern();
}
