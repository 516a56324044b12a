using System.Net;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Http;
using Dorvalix.Sdk.Plugins.Registrar;
using Dorvalix.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorvalix.Plugins.Openprovider.Tests;

/// <summary>One test a job of the plug-in, each checked against the stand-in's state.</summary>
public class JobTests : StandIn
{
    [Fact]
    public async Task TestConnectionSignsInOnlyWithTheRightPassword()
    {
        var connected = await Plugin.TestConnectionAsync(new(Connection), default);
        var refused = await Plugin.TestConnectionAsync(new(Connection with { ApiKey = "another" }), default);
        // This plugin is built from a transport and logger alone; every answer is a 401 whose code
        // is the string "196", so a refused sign-in must be recognised even when the code is not a
        // number.
        var stringCode = await new OpenproviderRegistrarPlugin(new StringCodeRefusal(), NullLogger<OpenproviderRegistrarPlugin>.Instance)
            .TestConnectionAsync(new(Connection), default);

        Assert.True(connected.IsConnected);
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, refused.Outcome);
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed, stringCode.Outcome);
    }

    [Fact]
    public async Task CheckAvailabilityTellsFreePremiumAndTaken()
    {
        await RegisterAsync("my-shop.com");

        var free = await Plugin.CheckAvailabilityAsync(new(Connection, "other-shop.com"), default);
        var premium = await Plugin.CheckAvailabilityAsync(new(Connection, "gold.com"), default);
        var taken = await Plugin.CheckAvailabilityAsync(new(Connection, "my-shop.com"), default);

        Assert.Equal(new RegistrarAvailability(true), free.Value);
        Assert.Equal(new RegistrarPremiumPrice("EUR", 2450m), premium.Value!.PremiumPrice);
        Assert.Equal(new RegistrarAvailability(false) { Reason = RegistrarAvailabilityReason.Taken }, taken.Value);
    }

    [Fact]
    public async Task RegisterOrdersTheDomainWithItsHandlesAndNameservers()
    {
        var order = await Plugin.RegisterAsync(Registration("my-shop.com", years: 2, nameserver: "NS1.Example.net."), default);

        Assert.Equal(ResultOutcome.Done, order.Outcome);
        var stored = Stored(new("my-shop.com", order.Value!.RegistrarRef));
        Assert.Equal("ACT", (string?)stored["status"]);
        Assert.Equal("ns1.example.net", (string?)stored["name_servers"]![0]!["name"]);
        Assert.Equal(DateTimeOffset.UtcNow.AddYears(2).Date, order.Value.ExpiresAt!.Value.Date);
        var handle = Assert.Single(State.Customers.Keys);
        Assert.All(new[] { "owner_handle", "admin_handle", "tech_handle", "billing_handle" },
            role => Assert.Equal(handle, (string?)stored[role]));
    }

    [Fact]
    public async Task TransferOrdersAPendingTransferWithTheAuthCode()
    {
        var order = await Plugin.TransferAsync(Transfer("elsewhere.com", "Xk9#transfer-Q2"), default);

        Assert.Equal(ResultOutcome.Done, order.Outcome);
        Assert.True(order.Value!.Pending);
        var stored = Stored(new("elsewhere.com", order.Value.RegistrarRef));
        Assert.Equal("REQ", (string?)stored["status"]);
        Assert.True((bool?)stored["is_private_whois_enabled"]);
    }

    [Fact]
    public async Task RenewMovesTheExpiryByTheYears()
    {
        var domain = await RegisterAsync();
        var before = StoredDate(domain, "expiration_date");

        var renewed = await Plugin.RenewAsync(new(Connection, domain, 3, before), default);

        Assert.Equal(ResultOutcome.Done, renewed.Outcome);
        Assert.Equal(before.AddYears(3), StoredDate(domain, "expiration_date"));
    }

    [Fact]
    public async Task CheckDomainActiveReadsTheOrder()
    {
        var domain = await RegisterAsync();

        var order = await Plugin.CheckDomainActiveAsync(On(domain), default);

        Assert.Equal(new RegistrarOrder(domain.RegistrarRef, StoredDate(domain, "expiration_date"), false), order.Value);
    }

    [Fact]
    public async Task CancelAndOutgoingTransfersAreNotSupported()
    {
        var domain = new RegistrarDomain("my-shop.com", "1");

        Assert.Equal(ResultOutcome.NotSupported, (await Plugin.CancelTransferAsync(On(domain), default)).Outcome);
        Assert.Equal(ResultOutcome.NotSupported, (await Plugin.InitiateOutgoingTransferAsync(On(domain), default)).Outcome);
    }

    [Fact]
    public async Task GetEppCodeReadsTheDomainsAuthCode()
    {
        var domain = await RegisterAsync();

        var code = await Plugin.GetEppCodeAsync(On(domain), default);

        Assert.Equal((string?)Stored(domain)["auth_code"], code.Value!.Code);
    }

    [Fact]
    public async Task SetNameserversReplacesTheList()
    {
        var domain = await RegisterAsync();

        var set = await Plugin.SetNameserversAsync(new(Connection, domain, ["ns1.dns.example.org", "NS2.dns.example.org."]), default);

        Assert.Equal(ResultOutcome.Done, set.Outcome);
        Assert.Equal(["ns1.dns.example.org", "ns2.dns.example.org"],
            Stored(domain)["name_servers"]!.AsArray().Select(server => (string?)server!["name"]));
    }

    [Fact]
    public async Task SetAutoRenewTurnsItOn()
    {
        var domain = await RegisterAsync();

        var set = await Plugin.SetAutoRenewAsync(new(Connection, domain, true), default);

        Assert.Equal(ResultOutcome.Done, set.Outcome);
        // Orders store autorenew as default unless told otherwise and an update stores the value
        // sent, so on is what the plugin sent.
        Assert.Equal("on", (string?)Stored(domain)["autorenew"]);
    }

    [Fact]
    public async Task SetWhoisPrivacyTurnsItOn()
    {
        var domain = await RegisterAsync();

        var set = await Plugin.SetWhoisPrivacyAsync(new(Connection, domain, true), default);

        Assert.Equal(ResultOutcome.Done, set.Outcome);
        Assert.True((bool?)Stored(domain)["is_private_whois_enabled"]);
    }

    [Fact]
    public async Task SetRegistrarLockLocksTheDomain()
    {
        var domain = await RegisterAsync();

        var set = await Plugin.SetRegistrarLockAsync(new(Connection, domain, true), default);

        Assert.Equal(ResultOutcome.Done, set.Outcome);
        Assert.True((bool?)Stored(domain)["is_locked"]);
    }

    [Fact]
    public async Task GetContactReadsTheOwnerHandle()
    {
        var domain = await RegisterAsync();

        var contact = await Plugin.GetContactAsync(On(domain), default);

        Assert.Equal(Contact with { State = "" }, contact.Value);
    }

    [Fact]
    public async Task SetContactUpdatesTheOwnerHandle()
    {
        var domain = await RegisterAsync();
        var moved = Contact with { Email = "jane@shop.example", Address1 = "Canal 5", Address2 = "Floor 2", City = "Utrecht" };

        var set = await Plugin.SetContactAsync(new(Connection, domain, moved), default);

        Assert.Equal(ResultOutcome.Done, set.Outcome);
        var owner = Assert.Single(State.Customers.Values);
        Assert.Equal((string?)owner["handle"], (string?)Stored(domain)["owner_handle"]);
        Assert.Equal("jane@shop.example", (string?)owner["email"]);
        // The two address lines end up in one street field, joined by a comma and a space.
        Assert.Equal("Canal 5, Floor 2", (string?)owner["address"]!["street"]);
    }

    [Fact]
    public async Task GetDnsRecordsReadsTheZone()
    {
        var domain = await RegisterAsync();
        State.Zones["my-shop.com"].Add(new() { ["name"] = "", ["type"] = "MX", ["value"] = "mail.my-shop.com", ["ttl"] = 600, ["prio"] = 10 });

        var records = await Plugin.GetDnsRecordsAsync(On(domain), default);

        // The empty apex name comes back as @, with the MX priority and TTL carried over.
        Assert.Equal(new RegistrarDnsRecord(null, RegistrarDnsRecordType.Mx, "@", "mail.my-shop.com", 600, 10), Assert.Single(records.Value!));
    }

    [Fact]
    public async Task AddDnsRecordAddsItToTheZone()
    {
        var domain = await RegisterAsync();

        var added = await Plugin.AddDnsRecordAsync(new(Connection, domain, Www), default);

        Assert.Equal(ResultOutcome.Done, added.Outcome);
        var record = Assert.Single(State.Zones["my-shop.com"]);
        Assert.Equal(("www", "A", "192.0.2.10"), ((string?)record["name"], (string?)record["type"], (string?)record["value"]));
    }

    [Fact]
    public async Task UpdateDnsRecordReplacesIt()
    {
        var domain = await RegisterAsync();
        await Plugin.AddDnsRecordAsync(new(Connection, domain, Www), default);

        var updated = await Plugin.UpdateDnsRecordAsync(new(Connection, domain, Www, Www with { Value = "192.0.2.20", Ttl = 600 }), default);

        Assert.Equal(ResultOutcome.Done, updated.Outcome);
        var record = Assert.Single(State.Zones["my-shop.com"]);
        Assert.Equal(("192.0.2.20", 600), ((string?)record["value"], (int)record["ttl"]!));
    }

    [Fact]
    public async Task DeleteDnsRecordRemovesIt()
    {
        var domain = await RegisterAsync();
        await Plugin.AddDnsRecordAsync(new(Connection, domain, Www), default);

        var deleted = await Plugin.DeleteDnsRecordAsync(new(Connection, domain, Www with { Host = "WWW.my-shop.com." }), default);

        Assert.Equal(ResultOutcome.Done, deleted.Outcome);
        Assert.Empty(State.Zones["my-shop.com"]);
    }

    [Fact]
    public async Task GetTldPricingReadsEveryOneYearTld()
    {
        var prices = await Plugin.GetTldPricingAsync(new(Connection), default);

        Assert.Equal(["com", "nl", "io"], prices.Value!.Select(price => price.Tld));
        var com = prices.Value![0];
        Assert.Equal(("EUR", 8.50m, 8.50m, 9.75m), (com.Currency, com.Register[1], com.Transfer[1], com.Renew[1]));
    }

    [Fact]
    public async Task GetWhoisNamesTheRegistrantAndDates()
    {
        var domain = await RegisterAsync();

        var whois = await Plugin.GetWhoisAsync(new(Connection, "my-shop.com"), default);

        Assert.Equal(
            new RegistrarWhois("Openprovider", "Jane Doe",
                StoredDate(domain, "creation_date"),
                StoredDate(domain, "expiration_date")),
            whois.Value);
    }

    /// <summary>A transport whose every answer is a 401 whose code is a string, not a number.</summary>
    private sealed class StringCodeRefusal : HttpMessageHandler, IPanelTransport
    {
        /// <summary>
        /// disposeHandler false keeps this handler usable after a client made from it is disposed,
        /// so every client the plugin creates shares it.
        /// </summary>
        public HttpClient CreateClient() => new(this, disposeHandler: false);

        /// <summary>
        /// Each response carries the request it answers; the body holds only a code, given as a
        /// JSON string rather than a number.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                RequestMessage = request,
                Content = new StringContent("""{"code":"196"}"""),
            });
    }
}
