using Dorvalix.Plugins.Openprovider.Api;
using Dorvalix.Plugins.Openprovider.Domains;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Registrar;
using Dorvalix.Sdk.Plugins.Results;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorvalix.Plugins.Openprovider.Tests;

/// <summary>The branches the jobs rest on: repeats, tokens, refusals and input refused before any request.</summary>
public class BranchTests : StandIn
{
    [Fact]
    public async Task RepeatedOrdersAnswerAlreadyDoneWithoutAnotherOrderOrHandle()
    {
        var registered = await Plugin.RegisterAsync(Registration("my-shop.com"), default);
        var transferred = await Plugin.TransferAsync(Transfer("elsewhere.com", "Xk9#transfer-Q2"), default);

        var registeredAgain = await Plugin.RegisterAsync(Registration("my-shop.com"), default);
        var transferredAgain = await Plugin.TransferAsync(Transfer("elsewhere.com", "Xk9#transfer-Q2"), default);

        Assert.Equal((ResultOutcome.AlreadyDone, registered.Value), (registeredAgain.Outcome, registeredAgain.Value));
        Assert.Equal((ResultOutcome.AlreadyDone, transferred.Value), (transferredAgain.Outcome, transferredAgain.Value));
        Assert.Equal(2, State.Domains.Count);
        Assert.Single(State.Customers);
    }

    [Fact]
    public async Task RepeatedRenewalWithinTheKnownExpiryIsAlreadyDone()
    {
        var domain = await RegisterAsync();
        var known = StoredDate(domain, "expiration_date");
        await Plugin.RenewAsync(new(Connection, domain, 1, known), default);

        var again = await Plugin.RenewAsync(new(Connection, domain, 1, known), default);

        Assert.Equal(ResultOutcome.AlreadyDone, again.Outcome);
        Assert.Equal(known.AddYears(1), again.Value!.ExpiresAt);
    }

    [Fact]
    public async Task RepeatedDnsChangesAreAlreadyDone()
    {
        var domain = await RegisterAsync();
        var add = new RegistrarDnsRecordContext(Connection, domain, Www);
        var update = new RegistrarDnsRecordUpdateContext(Connection, domain, Www, Www with { Value = "192.0.2.20" });
        var delete = new RegistrarDnsRecordRemovalContext(Connection, domain, update.Updated);

        await Plugin.AddDnsRecordAsync(add, default);
        Assert.Equal(ResultOutcome.AlreadyDone, (await Plugin.AddDnsRecordAsync(add, default)).Outcome);
        await Plugin.UpdateDnsRecordAsync(update, default);
        Assert.Equal(ResultOutcome.AlreadyDone, (await Plugin.UpdateDnsRecordAsync(update, default)).Outcome);
        await Plugin.DeleteDnsRecordAsync(delete, default);
        Assert.Equal(ResultOutcome.AlreadyDone, (await Plugin.DeleteDnsRecordAsync(delete, default)).Outcome);
        Assert.Empty(State.Zones["my-shop.com"]);
    }

    [Fact]
    public async Task ARefusedStoredTokenIsReplacedByOneFreshLogin()
    {
        await Plugin.GetTldPricingAsync(new(Connection), default);
        State.Tokens.Clear();

        var prices = await Plugin.GetTldPricingAsync(new(Connection), default);

        // Done after that refusal means the plugin logged in again and retried; one token in the
        // set means exactly one new login, the cleared token being gone.
        Assert.Equal(ResultOutcome.Done, prices.Outcome);
        Assert.Single(State.Tokens);
    }

    [Fact]
    public async Task ATokenPastTwelveHoursIsNotSent()
    {
        // This plugin reads the shifted clock, so moving Shift ages its stored token without
        // waiting.
        var time = new ShiftedTime();
        var plugin = new OpenproviderRegistrarPlugin(
            Transport, NullLogger<OpenproviderRegistrarPlugin>.Instance, time, OpenproviderTimeouts.Default);
        await plugin.GetTldPricingAsync(new(Connection), default);

        time.Shift = TimeSpan.FromHours(11);
        await plugin.GetTldPricingAsync(new(Connection), default);
        Assert.Single(State.Tokens);

        time.Shift = TimeSpan.FromHours(12);
        await plugin.GetTldPricingAsync(new(Connection), default);
        Assert.Equal(2, State.Tokens.Count);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAsInvalidCredentials()
    {
        var prices = await Plugin.GetTldPricingAsync(new(Connection with { ApiKey = "another" }), default);

        Assert.Equal(RegistrarRefusalReason.InvalidCredentials, prices.Reason);
    }

    [Fact]
    public async Task ARefusedRequestGoesThroughTheRefusalMapping()
    {
        var unknown = await Plugin.TransferAsync(Transfer("nobody-holds.com", "code"), default);
        var wrongCode = await Plugin.TransferAsync(Transfer("elsewhere.com", "not-the-code"), default);
        var missing = await Plugin.GetEppCodeAsync(On(new("my-shop.com", "999")), default);

        Assert.Equal(ResultOutcome.NotFound, unknown.Outcome);
        Assert.Equal(RefusalMapper.ToReason(OpenproviderErrorCodes.AuthCodeIncorrect), wrongCode.Reason);
        Assert.Equal(ResultOutcome.NotFound, missing.Outcome);
        Assert.Empty(State.Domains);
    }

    [Fact]
    public async Task InvalidInputIsRefusedBeforeAnyRequest()
    {
        var domain = new RegistrarDomain("my-shop.com", "1000001");

        Assert.Equal(RegistrarRefusalReason.Invalid, (await Plugin.RegisterAsync(Registration("my-shop.com", years: 0), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.Invalid, (await Plugin.RenewAsync(new(Connection, domain, 11, null), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidNameservers,
            (await Plugin.RegisterAsync(Registration("my-shop.com", nameserver: "ns1..example.net"), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidContact,
            (await Plugin.SetContactAsync(new(Connection, domain, Contact with { Email = "not-an-address" }), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidDnsRecord,
            (await Plugin.AddDnsRecordAsync(new(Connection, domain, Www with { Ttl = -1 }), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.RejectedEppCode, (await Plugin.TransferAsync(Transfer("elsewhere.com", " "), default)).Reason);
        // Any login with these credentials would succeed and add a token, so an empty set proves
        // the plugin never signed in.
        Assert.Empty(State.Tokens);
    }

    private sealed class ShiftedTime : TimeProvider
    {
        public TimeSpan Shift { get; set; }

        /// <summary>
        /// Adds Shift to the real UTC time; only GetUtcNow is overridden, so that reading of now is
        /// what moves.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Shift;
    }
}
