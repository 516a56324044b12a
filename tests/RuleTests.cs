/*
 * Tests the rules the plug-in applies locally, without a server: parsing domain names into ASCII
 * name and extension, resolving the API endpoint from a connection, checking contacts and DNS
 * records, and reading one TLD's pricing from a JSON element. In the theories a null expectation
 * means the input is rejected, so parsing or resolving returns null.
 */
using System.Text.Json;
using Dorvalix.Plugins.Openprovider.Api;
using Dorvalix.Plugins.Openprovider.Contacts;
using Dorvalix.Plugins.Openprovider.Dns;
using Dorvalix.Plugins.Openprovider.Domains;
using Dorvalix.Plugins.Openprovider.Pricing;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Registrar;

namespace Dorvalix.Plugins.Openprovider.Tests;

public class RuleTests
{
    /// <summary>
    /// The rows show that an IDN label becomes its xn-- form and a trailing dot is dropped. A
    /// multi-label extension such as co.uk stays whole. A single label or a label starting with a
    /// hyphen gives null.
    /// </summary>
    [Theory]
    [InlineData("Bücher.de", "xn--bcher-kva", "de")]
    [InlineData("example.co.uk.", "example", "co.uk")]
    [InlineData("localhost", null, null)]
    [InlineData("-bad.com", null, null)]
    public void DomainNameParsesToAsciiLabels(string value, string? name, string? extension)
    {
        var parsed = DomainName.Parse(value);

        // The null-conditional access turns a rejected parse into null for both name and
        // extension, which matches the null rows.
        Assert.Equal(name, parsed?.Name);
        Assert.Equal(extension, parsed?.Extension);
    }

    /// <summary>
    /// The rows show that an https URL gains a trailing slash and plain http is refused. Without a
    /// URL, live mode falls back to the production v1 address and test mode gives null. A client IP
    /// that is not an address refuses an otherwise usable URL.
    /// </summary>
    [Theory]
    [InlineData("https://localhost:5443/v1", false, null, "https://localhost:5443/v1/")]
    [InlineData("http://localhost:5443/v1/", false, null, null)]
    [InlineData("https://api.openprovider.eu/v1beta/", true, null, null)]
    [InlineData(null, true, null, null)]
    [InlineData(null, false, null, "https://api.openprovider.eu/v1/")]
    [InlineData("https://localhost:5443/v1/", false, "not-an-address", null)]
    public void EndpointResolvesOnlyAUsableSecureAddress(string? apiUrl, bool testMode, string? clientIp, string? expected)
    {
        // The username is padded with spaces so the assertion below can show that it comes back
        // trimmed.
        var credentials = OpenproviderEndpoint.Resolve(new RegistrarConnection(" reseller ", "secret", apiUrl, testMode, clientIp));

        Assert.Equal(expected, credentials?.BaseUri.AbsoluteUri);
        Assert.Equal(expected is null ? null : "reseller", credentials?.Username);
    }

    /// <summary>
    /// The free-text phone must be in dotted +CC.number form unless a structured phone is given. In
    /// that case the text is not checked, which is why "not a phone" with calling code 31 passes.
    /// The country must have exactly two letters.
    /// </summary>
    [Theory]
    [InlineData("+31.612345678", null, "NL", true)]
    [InlineData("+31 (6) 1234-5678", null, "NL", false)]
    [InlineData("not a phone", 31, "NL", true)]
    [InlineData("+31.612345678", null, "NLD", false)]
    public void ContactNeedsAPhoneAndATwoLetterCountry(string phone, int? callingCode, string country, bool valid)
    {
        // The with expression copies the shared contact, so changing it here leaves
        // StandIn.Contact the same for the other tests.
        var contact = StandIn.Contact with
        {
            Phone = phone,
            Country = country,
            PhoneNumber = callingCode is { } code ? new RegistrarPhone(code, "612345678") : null,
        };

        Assert.Equal(valid, ContactMapper.IsValid(contact));
    }

    /// <summary>
    /// The rows show that MX needs a priority, and that a host with a space or a value with a
    /// newline is refused. A TTL of 3600 passes while 604 801 does not.
    /// </summary>
    [Theory]
    [InlineData(RegistrarDnsRecordType.Mx, "@", "mail.example.com", 3600, 10, true)]
    [InlineData(RegistrarDnsRecordType.Mx, "@", "mail.example.com", 3600, null, false)]
    [InlineData(RegistrarDnsRecordType.A, "w ww", "192.0.2.1", 3600, null, false)]
    [InlineData(RegistrarDnsRecordType.Txt, "@", "v=spf1\n-all", 3600, null, false)]
    [InlineData(RegistrarDnsRecordType.A, "www", "192.0.2.1", 604_801, null, false)]
    public void DnsRecordMustBeWellFormed(RegistrarDnsRecordType type, string host, string value, int ttl, int? priority, bool valid)
    {
        Assert.Equal(valid, DnsRecordMapper.IsValid(new RegistrarDnsRecord(null, type, host, value, ttl, priority)));
    }

    [Fact]
    public void TldPricingDropsALongerMinimumPeriod()
    {
        // With a minimum period of two years the whole TLD is dropped, not just some of its
        // prices.
        Assert.Null(TldPricingReader.Read(Tld(2, "EUR")));
    }

    [Fact]
    public void TldPricingLeavesOutARenewPriceInAnotherCurrency()
    {
        // The create price is in "eur" and renew in USD. The result takes EUR as its currency,
        // strips and lowercases ".COM" to "com", keys prices by one year and leaves renew empty.
        var pricing = TldPricingReader.Read(Tld(1, "USD"));

        Assert.NotNull(pricing);
        Assert.Equal("com", pricing.Tld);
        Assert.Equal("EUR", pricing.Currency);
        Assert.Equal(8.5m, pricing.Register[1]);
        Assert.Equal(7.25m, pricing.Transfer[1]);
        Assert.Empty(pricing.Renew);
    }

    /// <summary>
    /// With $$ single braces stay literal JSON and {{ }} interpolates. The create currency is
    /// lower-case and the transfer currency upper-case, so both landing in EUR shows that the
    /// currency match ignores case.
    /// </summary>
    private static JsonElement Tld(int minPeriod, string renewCurrency) => JsonDocument.Parse($$"""
        {
          "name": ".COM",
          "min_period": {{minPeriod}},
          "prices": {
            "create_price": { "reseller": { "currency": "eur", "price": 8.5 } },
            "transfer_price": { "reseller": { "currency": "EUR", "price": 7.25 } },
            "renew_price": { "reseller": { "currency": "{{renewCurrency}}", "price": 9 } }
          }
        }
        """).RootElement;
}
