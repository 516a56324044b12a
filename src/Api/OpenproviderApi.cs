using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvalix.Plugins.Openprovider.Json;
using Dorvalix.Sdk.Plugins.Http;
using Dorvalix.Sdk.Plugins.Provisioning;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// Calls into Openprovider's API. Openprovider logs a user in for twelve hours at a time,
/// so the token is kept between calls, and when the API says a token is no longer accepted the
/// call is sent again with a fresh one — once. A login the API refuses is a wrong password, and is
/// said so; a login it does not answer is not, and is not said to be one.
/// </summary>
internal sealed class OpenproviderApi
{
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes, the limit handed to the bounded read of each answer.
    /// </summary>
    private const int MaxBodyBytes = 4 * 1024 * 1024;
    private const string LoginPath = "auth/login";
    private const string AnyClientIp = "0.0.0.0";
    private const string JsonMediaType = "application/json";

    /// <summary>Openprovider's validity is twelve hours.</summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

    private readonly IPanelTransport _transport;
    private readonly PluginHttp _http;
    private readonly TimeProvider _timeProvider;
    private readonly OpenproviderTokenCache _tokens;
    private readonly OpenproviderTimeouts _timeouts;

    /// <exception cref="ArgumentNullException">A dependency is missing.</exception>
    internal OpenproviderApi(
        IPanelTransport transport,
        TimeProvider timeProvider,
        OpenproviderTokenCache tokens,
        OpenproviderTimeouts timeouts)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(timeouts);

        _transport = transport;
        _timeProvider = timeProvider;
        _http = new PluginHttp(timeProvider);
        _tokens = tokens;
        _timeouts = timeouts;
    }

    /// <summary>A read, whose second attempt costs nothing to repeat.</summary>
    internal Task<OpenproviderReply> GetAsync(
        OpenproviderCredentials credentials,
        string relativePath,
        CancellationToken ct)
    {
        return SendAsync(credentials, HttpMethod.Get, relativePath, null, ct);
    }

    /// <summary>
    /// Sends one request, signing it in. If the stored token is refused, that token is forgotten
    /// and the request is sent again with a fresh one — once, and not a second time.
    /// </summary>
    /// <exception cref="OpenproviderAuthenticationException">The fresh token is refused as well.</exception>
    internal async Task<OpenproviderReply> SendAsync(
        OpenproviderCredentials credentials,
        HttpMethod method,
        string relativePath,
        JsonObject? body,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        // A missing token, or one whose RefreshAfter has passed, comes back as null. Passing
        // refused as null means a token another request stored while this one waited at the gate
        // is used as it is.
        var token = _tokens.Get(credentials, _timeProvider.GetUtcNow())
            ?? await FreshTokenAsync(credentials, refused: null, ct).ConfigureAwait(false);

        var reply = await SendOnceAsync(credentials, method, relativePath, body, token, ct).ConfigureAwait(false);

        if (!reply.IsAuthenticationFailure)
        {
            return reply;
        }

        // The token was forgotten; the second attempt takes a fresh one.
        _tokens.Invalidate(credentials, token);

        // Only a stored token that differs from the refused one, or a new login, is taken here.
        token = await FreshTokenAsync(credentials, refused: token, ct).ConfigureAwait(false);

        // This is the last attempt. A refusal here is not sent again.
        reply = await SendOnceAsync(credentials, method, relativePath, body, token, ct).ConfigureAwait(false);

        if (reply.IsAuthenticationFailure)
        {
            // Neither token is worth keeping for a login the API refuses.
            _tokens.Invalidate(credentials, token);

            throw new OpenproviderAuthenticationException();
        }

        return reply;
    }

    /// <summary>
    /// The token to send after the stored one was refused. A token another login stored in the
    /// meantime is taken as it is, without another login.
    /// </summary>
    private async Task<OpenproviderToken> FreshTokenAsync(
        OpenproviderCredentials credentials,
        OpenproviderToken? refused,
        CancellationToken ct)
    {
        var gate = _tokens.LoginGate(credentials);
        // The wait sits outside the try. A wait cancelled through ct therefore throws before
        // Release and never frees a slot it did not take.
        await gate.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            var token = _tokens.Get(credentials, _timeProvider.GetUtcNow());
            // Tokens are records and compare by Value and RefreshAfter, so an equal token is the
            // refused one.
            if (token is not null && token != refused)
            {
                return token;
            }

            return await LoginAsync(credentials, ct).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Logs in with the saved username and password, and remembers the token it is given.
    /// </summary>
    /// <exception cref="OpenproviderAuthenticationException">The username or password is refused.</exception>
    /// <exception cref="OpenproviderUnavailableException">There is no token to keep.</exception>
    internal async Task<OpenproviderToken> LoginAsync(
        OpenproviderCredentials credentials,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        var body = new JsonObject
        {
            ["username"] = credentials.Username,
            ["password"] = credentials.Password,
            ["ip"] = credentials.ClientIp ?? AnyClientIp,
        };

        // Through here, not through GetAsync or SendAsync, so a refused login is never retried —
        // the saved password is not tried more than once.
        var reply = await SendOnceAsync(
                credentials,
                HttpMethod.Post,
                LoginPath,
                body,
                null,
                ct)
            .ConfigureAwait(false);

        // A refused login changes nothing in the cache and is not sent again.
        if (reply.IsAuthenticationFailure)
        {
            throw new OpenproviderAuthenticationException();
        }

        // The token is read only from a 2xx reply with code zero. Any other answer, or a blank
        // token, leaves nothing to keep.
        var raw = reply.IsSuccess ? JsonReading.String(reply.Data, "token") : null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new OpenproviderUnavailableException();
        }

        // A login at 08:00 UTC gives a RefreshAfter of 20:00 UTC. Get stops returning the token
        // from that moment on.
        var token = new OpenproviderToken(raw, _timeProvider.GetUtcNow().Add(TokenLifetime));
        _tokens.Set(credentials, token);

        return token;
    }

    /// <summary>
    /// One wire round-trip: no login behaviour, no retry. The only place a request is written
    /// to the panel transport.
    /// </summary>
    /// <exception cref="OpenproviderUnavailableException">No usable answer came back.</exception>
    private async Task<OpenproviderReply> SendOnceAsync(
        OpenproviderCredentials credentials,
        HttpMethod method,
        string relativePath,
        JsonObject? body,
        OpenproviderToken? token,
        CancellationToken ct)
    {
        // The path joins onto the configured address and nothing else. BaseUri ends in a slash,
        // so a leading slash here would start afresh at the host.
        var uri = new Uri(credentials.BaseUri, relativePath);

        // A path may name another host, so the configured one is stated, and anything that left
        // it is refused.
        if (!string.Equals(uri.Host, credentials.BaseUri.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != credentials.BaseUri.Port
            || uri.Scheme != credentials.BaseUri.Scheme)
        {
            throw new InvalidOperationException("A request path left the configured API address.");
        }

        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        // The login passes no token, so it carries no Authorization header.
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        }

        if (body is not null)
        {
            request.Content = new StringContent(
                body.ToJsonString(),
                Encoding.UTF8,
                JsonMediaType);
        }

        // The request runs under the configured timeout, and the answer must come from the
        // configured host.
        var client = _transport.CreateClient();
        using var response = await _http
            .SendAsync(client, request, _timeouts.Request, ct)
            .ConfigureAwait(false);

        PluginHttp.EnsureFinalHost(response, credentials.BaseUri);

        // and binds tighter than or. So 300–399 and 500 and above end here, while 1xx, 2xx and
        // 4xx, 401 among them, go on to be read.
        var status = (int)response.StatusCode;
        if (status is >= 300 and < 400 or >= 500)
        {
            // Neither a redirect nor a server failure is read further.
            throw new OpenproviderUnavailableException();
        }

        // The same timeout is given again for reading the body.
        var bytes = await _http
            .ReadBoundedAsync(response, MaxBodyBytes, _timeouts.Request, ct)
            .ConfigureAwait(false);

        return Parse(response.StatusCode, bytes);
    }

    /// <summary>
    /// A 401 without a readable code is given <see cref="OpenproviderErrorCodes.AuthenticationFailed"/>.
    /// Any answer with a readable code is read for that code and its data.
    /// </summary>
    /// <exception cref="OpenproviderUnavailableException">The answer is not one that can be read.</exception>
    private static OpenproviderReply Parse(HttpStatusCode status, byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            if (status != HttpStatusCode.Unauthorized)
            {
                // An empty answer is unusable, and a refused login is never told on the strength
                // of it.
                throw new OpenproviderUnavailableException();
            }

            // Code 196 makes the reply an authentication failure by its code as well as by its
            // status.
            return new OpenproviderReply(status, OpenproviderErrorCodes.AuthenticationFailed, default);
        }

        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;

            // Only an object whose code property is a number that reads as an int is a reply.
            // Valid JSON of any other shape, a code given as a string or null among it, is
            // unusable unless the status is 401.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("code", out var codeElement)
                || codeElement.ValueKind != JsonValueKind.Number
                || !codeElement.TryGetInt32(out var code))
            {
                if (status != HttpStatusCode.Unauthorized)
                {
                    throw new OpenproviderUnavailableException();
                }

                // A 401 needs nothing else.
                return new OpenproviderReply(status, OpenproviderErrorCodes.AuthenticationFailed, default);
            }

            // Clone lets the data outlive the document, which is disposed at the end of this
            // block. Without a data property, Data is the default element, of kind Undefined.
            var data = root.TryGetProperty("data", out var dataElement)
                ? dataElement.Clone()
                : default;

            // A 4xx with a readable code is returned as a reply, not thrown, so its code reaches
            // the caller.
            return new OpenproviderReply(status, code, data);
        }
        catch (JsonException)
        {
            // Malformed JSON surfaces only as the fixed-message exception, never with the body in
            // it.
            throw new OpenproviderUnavailableException();
        }
    }
}
