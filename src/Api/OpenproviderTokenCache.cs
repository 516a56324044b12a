using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// One token per distinct address, username and password, kept between requests until it is due
/// for refresh or refused; <see cref="OpenproviderApi" />' second attempt forgets it first.
/// </summary>
internal sealed class OpenproviderTokenCache
{
    /// <summary>Concurrent: two requests may run at once.</summary>
    private readonly ConcurrentDictionary<string, OpenproviderToken> _tokens =
        new (StringComparer.Ordinal);

    /// <summary>One login gate per distinct address, username and password, so two requests that
    /// saw the same token refused do not both log in.</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _logins =
        new (StringComparer.Ordinal);

    internal OpenproviderToken? Get(OpenproviderCredentials credentials, DateTimeOffset now)
    {
        // An expired token stays in the dictionary but is returned as null. The caller then goes
        // to a login.
        return _tokens.TryGetValue(KeyOf(credentials), out var token) && token.RefreshAfter > now
            ? token
            : null;
    }

    internal void Set(OpenproviderCredentials credentials, OpenproviderToken token)
    {
        _tokens[KeyOf(credentials)] = token;
    }

    /// <summary>Forgets the token only if it is still the one held — a token already replaced
    /// with a fresh one is not discarded.</summary>
    internal void Invalidate(OpenproviderCredentials credentials, OpenproviderToken token)
    {
        // The pair overload removes the entry only when the stored value equals token, by record
        // equality.
        _tokens.TryRemove(KeyValuePair.Create(KeyOf(credentials), token));
    }

    internal SemaphoreSlim LoginGate(OpenproviderCredentials credentials)
    {
        return _logins.GetOrAdd(KeyOf(credentials), static _ => new SemaphoreSlim(1, 1));
    }

    private static string KeyOf(OpenproviderCredentials credentials)
    {
        // The key is a one-way hash, so the cache holds no password in plain text through its
        // key.
        var value = string.Join(
            '\n',
            credentials.BaseUri.AbsoluteUri,
            credentials.Username,
            credentials.Password);

        // SHA-256 gives 32 bytes, which is 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
