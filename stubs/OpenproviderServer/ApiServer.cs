// A stand-in for the Openprovider reseller API: HTTPS on the address --urls names, under /v1/, with a
// self-signed certificate made at start and written as PEM to the path CertFile names.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace OpenproviderServer;

public static class ApiServer
{
    private const string LoginPath = "/v1/auth/login";

    /// <summary>
    /// Settings: urls (where it listens), CertFile (where the certificate's PEM is written, by default
    /// openprovider-stub.pem in the temporary folder) and DataFile (the account's data, by default data.json beside it).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var certificate = CreateCertificate(builder.Configuration["CertFile"] ?? Path.Combine(Path.GetTempPath(), "openprovider-stub.pem"));
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var dataFile = builder.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        builder.Services.AddSingleton(new ApiState(AccountData.Load(dataFile)));

        var app = builder.Build();
        var state = app.Services.GetRequiredService<ApiState>();

        // Every request but the login carries a token the login issued.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path != LoginPath && !state.Knows(context.Request.Headers.Authorization.ToString()))
            {
                await ApiState.Unauthorized().ExecuteAsync(context);
                return;
            }

            await next(context);
        });

        var api = app.MapGroup("/v1");
        api.MapPost("auth/login", (JsonObject body) => state.Login(body));
        api.MapPost("domains/check", (JsonObject body) => state.Check(body));
        api.MapPost("domains", (JsonObject body) => state.Order(body, transfer: false));
        api.MapPost("domains/transfer", (JsonObject body) => state.Order(body, transfer: true));
        api.MapGet("domains", (
                [FromQuery(Name = "full_name")] string? fullName,
                [FromQuery(Name = "contact_handle")] string? contactHandle,
                int? limit,
                int? offset) => state.ListDomains(fullName, contactHandle, limit ?? 100, offset ?? 0));
        api.MapGet("domains/{id:long}", (long id) => state.GetDomain(id));
        api.MapPut("domains/{id:long}", (long id, JsonObject body) => state.UpdateDomain(id, body));
        api.MapPost("domains/{id:long}/renew", (long id, JsonObject body) => state.Renew(id, body));
        api.MapGet("domains/{id:long}/authcode", (long id) => state.AuthCode(id));
        api.MapPost("customers", (JsonObject body) => state.CreateCustomer(body));
        api.MapGet("customers", ([FromQuery(Name = "email_pattern")] string? emailPattern, int? limit, int? offset) =>
            state.FindCustomers(emailPattern, limit ?? 100, offset ?? 0));
        api.MapGet("customers/{handle}", (string handle) => state.GetCustomer(handle));
        api.MapPut("customers/{handle}", (string handle, JsonObject body) => state.UpdateCustomer(handle, body));
        api.MapGet("dns/zones/{zone}/records", (string zone, int? limit, int? offset) =>
            state.ListRecords(zone, limit ?? 100, offset ?? 0));
        api.MapPut("dns/zones/{zone}", (string zone, JsonObject body) => state.UpdateZone(zone, body));
        api.MapGet("tlds", (int? limit, int? offset) => state.ListTlds(limit ?? 100, offset ?? 0));
        return app;
    }

    /// <summary>A certificate for localhost and the loopback addresses, its PEM written where a client can trust it.</summary>
    private static X509Certificate2 CreateCertificate(string pemFile)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));

        var now = DateTimeOffset.UtcNow;
        var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
        File.WriteAllText(pemFile, certificate.ExportCertificatePem());
        return certificate;
    }
}
