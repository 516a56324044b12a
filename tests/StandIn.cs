/*
 * Base for the integration tests. Before each test xUnit calls InitializeAsync, which builds the
 * server with ApiServer.Build on an HTTPS loopback port and builds the plug-in over a
 * CertificateTransport that shares the server's certificate file. After each test DisposeAsync
 * stops the server and deletes the file. Helpers build register, transfer and domain contexts from
 * the same connection and read the server's ApiState, so tests can check what the server stored.
 * The null! properties are set only in InitializeAsync.
 */
using System.Text.Json.Nodes;
using Dorvalix.Example;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Registrar;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OpenproviderServer;

namespace Dorvalix.Plugins.Openprovider.Tests;

/// <summary>
/// Each test gets the API stand-in started in-process on a free loopback port, and the plug-in created as the
/// example creates it, through the example's transport.
/// </summary>
public abstract class StandIn : IAsyncLifetime
{
    /// <summary>
    /// A contact in the form that ContactMapper accepts: a dotted phone and a two-letter country.
    /// </summary>
    internal static readonly RegistrarContact Contact = new(
        "Jane", "Doe", null, "jane@example.com", "+31.612345678",
        "Main St 1", null, "Amsterdam", null, "1011AA", "NL");

    internal static readonly RegistrarDnsRecord Www = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.10", 3600, null);

    /// <summary>
    /// The same temporary path goes to the server as CertFile and to CertificateTransport, so
    /// client and server work from one certificate file.
    /// </summary>
    private readonly string _certificateFile = Path.GetTempFileName();
    private WebApplication _app = null!;

    protected ApiState State { get; private set; } = null!;

    protected RegistrarConnection Connection { get; private set; } = null!;

    protected CertificateTransport Transport { get; private set; } = null!;

    protected OpenproviderRegistrarPlugin Plugin { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port, and the Warning level keeps test output
        // quiet.
        _app = ApiServer.Build(
            ["--urls", "https://127.0.0.1:0", "--CertFile", _certificateFile, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        State = _app.Services.GetRequiredService<ApiState>();
        // The bound URL is known only after StartAsync and has no trailing slash, so "/v1/" is
        // appended.
        Connection = new RegistrarConnection("reseller", "stand-in-password", _app.Urls.Single() + "/v1/", true, null);
        Transport = new CertificateTransport(_certificateFile);
        Plugin = new OpenproviderRegistrarPlugin(Transport, NullLogger<OpenproviderRegistrarPlugin>.Instance);
    }

    public async Task DisposeAsync()
    {
        // The server is disposed before its certificate file is deleted.
        await _app.DisposeAsync();
        File.Delete(_certificateFile);
    }

    /// <summary>
    /// Defaults to one year and one nameserver, with empty role contacts and no extra fields.
    /// </summary>
    protected RegistrarRegisterContext Registration(string name, int years = 1, string nameserver = "ns1.example.net") =>
        new(Connection, name, years, [nameserver], Contact, new RegistrarRoleContacts(), false, false,
            new Dictionary<string, string>());

    protected RegistrarTransferContext Transfer(string name, string eppCode) =>
        new(Connection, name, eppCode, 1, Contact, new RegistrarRoleContacts(), true, new Dictionary<string, string>());

    /// <summary>
    /// Registers through the plug-in and pairs the requested name with the registrar reference from
    /// the returned order.
    /// </summary>
    protected async Task<RegistrarDomain> RegisterAsync(string name = "my-shop.com")
    {
        var order = await Plugin.RegisterAsync(Registration(name), default);
        return new RegistrarDomain(name, order.Value!.RegistrarRef);
    }

    protected RegistrarDomainContext On(RegistrarDomain domain) => new(Connection, domain);

    /// <summary>The stand-in's own record of a domain.</summary>
    protected JsonObject Stored(RegistrarDomain domain) =>
        State.Domains.Single(stored => (long)stored["id"]! == long.Parse(domain.RegistrarRef));

    /// <summary>One of the stand-in's dates of a domain, which it keeps in UTC.</summary>
    protected DateTimeOffset StoredDate(RegistrarDomain domain, string field) =>
        DateTimeOffset.Parse((string)Stored(domain)[field]! + "Z");
}
