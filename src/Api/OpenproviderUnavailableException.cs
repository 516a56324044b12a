namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>The message is fixed: it never carries the token, the password, or a body that could
/// contain one.</summary>
public sealed class OpenproviderUnavailableException : Exception
{
    private const string FixedMessage =
        "Openprovider did not give a usable answer; the outcome of the call is unknown.";

    /// <summary>
    /// Takes no arguments and no inner exception, so no reply detail can reach it.
    /// </summary>
    public OpenproviderUnavailableException() : base(FixedMessage)
    {
    }
}
