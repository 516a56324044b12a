namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// The username or password is refused, either at the login itself or again on a request that
/// carried a fresh token.
/// </summary>
internal sealed class OpenproviderAuthenticationException : Exception
{
    /// <summary>
    /// Takes no arguments, so nothing from the request or reply reaches the message.
    /// </summary>
    internal OpenproviderAuthenticationException()
        : base("Openprovider refused the saved credentials.")
    {
    }
}
