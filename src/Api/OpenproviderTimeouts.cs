namespace Dorvalix.Plugins.Openprovider.Api;

/// <summary>
/// How long one request is given for its answer.
/// </summary>
internal sealed record OpenproviderTimeouts(TimeSpan Request)
{
    /// <summary>
    /// Thirty seconds, passed both to sending a request and to reading its body.
    /// </summary>
    internal static OpenproviderTimeouts Default { get; } = new (TimeSpan.FromSeconds(30));
}
