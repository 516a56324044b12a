using System.Text.Json;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Pricing;

internal static class TldPricingReader
{
    // Dorvalix registers and renews for one year; an extension the reseller
    // registers only for longer is not a one-year offer at all, so the whole
    // TLD is left out rather than half trusted.
    private const int OneYear = 1;

    internal static RegistrarTldPricing? Read(JsonElement tld)
    {
        var name = JsonReading.String(tld, "name");
        var prices = JsonReading.Member(tld, "prices");

        if (string.IsNullOrWhiteSpace(name) || prices is null) return null;

        // The period is looked up on the price object first, then on the TLD, and a missing one
        // counts as one year. A string such as "2" is read too and drops the TLD.
        var minPeriod = JsonReading.Long(prices.Value, "min_period")
            ?? JsonReading.Long(tld, "min_period")
            ?? OneYear;
        if (minPeriod > OneYear) return null;

        var create = ResellerPrice(prices.Value, "create_price");
        if (create is null) return null;

        var currency = create.Value.Currency;

        return new RegistrarTldPricing(
            Tld: name.Trim().TrimStart('.').ToLowerInvariant(),
            Currency: currency,
            Register: OneYearOf(create.Value.Amount),
            // Transfer and renewal have no create fallback and only earn their
            // price in the same currency as the create one; otherwise they are
            // left empty.
            Transfer: OneYearOf(SameCurrency(ResellerPrice(prices.Value, "transfer_price"), currency)),
            Renew: OneYearOf(SameCurrency(ResellerPrice(prices.Value, "renew_price"), currency)));
    }

    /// <summary>The reseller-facing price for one of the price objects, or nothing when it does not exist.</summary>
    private static (string Currency, decimal Amount)? ResellerPrice(JsonElement prices, string member)
    {
        var price = JsonReading.Member(prices, member);
        var reseller = price is null ? null : JsonReading.Member(price.Value, "reseller");
        if (reseller is null) return null;

        var currency = JsonReading.String(reseller.Value, "currency");
        var amount = JsonReading.Decimal(reseller.Value, "price");

        // A zero or negative amount counts as no price, so a free create leaves the whole TLD out.
        // The code is upper-cased here so the SameCurrency comparison ignores case.
        return string.IsNullOrWhiteSpace(currency) || currency.Trim().Length != 3 || amount is null or <= 0
            ? null
            : (currency.Trim().ToUpperInvariant(), amount.Value);
    }

    private static decimal? SameCurrency(
        (string Currency, decimal Amount)? price, string currency) =>
        price is not null && price.Value.Currency == currency ? price.Value.Amount : null;

    /// <summary>
    /// An empty map means this operation has no price. It never stands for a price of zero.
    /// </summary>
    private static IReadOnlyDictionary<int, decimal> OneYearOf(decimal? amount) =>
        amount is null ? new Dictionary<int, decimal>() : new Dictionary<int, decimal> { [OneYear] = amount.Value };
}
