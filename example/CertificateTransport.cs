using System.Security.Cryptography.X509Certificates;
using Dorvalix.Sdk.Plugins.Http;

namespace Dorvalix.Example;

/// <summary>
/// The panel's transport for the example: one HttpClient that trusts exactly the certificate in the given PEM file,
/// the one the API stand-in wrote, and no other root.
/// </summary>
public sealed class CertificateTransport : IPanelTransport
{
    private readonly HttpClient _client;

    public CertificateTransport(string certificateFile)
    {
        var policy = new X509ChainPolicy
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.NoCheck,
        };
        policy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(certificateFile)));
        _client = new HttpClient(new SocketsHttpHandler { SslOptions = { CertificateChainPolicy = policy } });
    }

    public HttpClient CreateClient() => _client;
}
