// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
namespace Dorvalix.Sdk.Plugins.Results;

/// <summary>How an operation ended.</summary>
public enum ResultOutcome
{
    Done,
    AlreadyDone,
    Refused,
    NotFound,
    NotSupported,
}

/// <summary>An operation's outcome with the value it produced, or the reason it was refused.</summary>
public sealed class ValueResult<T, TReason>
    where T : class
    where TReason : struct, Enum
{
    private ValueResult(ResultOutcome outcome, T? value, TReason? reason)
    {
        Outcome = outcome;
        Value = value;
        Reason = reason;
    }

    public ResultOutcome Outcome { get; }

    public T? Value { get; }

    public TReason? Reason { get; }

    public static ValueResult<T, TReason> Done(T value) => new(ResultOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(ResultOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(ResultOutcome.Refused, null, reason);

    public static ValueResult<T, TReason> NotFound() => new(ResultOutcome.NotFound, null, null);
}

/// <summary>An operation's outcome, or the reason it was refused.</summary>
public sealed class OperationResult<TReason>
    where TReason : struct, Enum
{
    private OperationResult(ResultOutcome outcome, TReason? reason)
    {
        Outcome = outcome;
        Reason = reason;
    }

    public ResultOutcome Outcome { get; }

    public TReason? Reason { get; }

    public static OperationResult<TReason> Done() => new(ResultOutcome.Done, null);

    public static OperationResult<TReason> AlreadyDone() => new(ResultOutcome.AlreadyDone, null);

    public static OperationResult<TReason> Refused(TReason reason) => new(ResultOutcome.Refused, reason);

    public static OperationResult<TReason> NotFound() => new(ResultOutcome.NotFound, null);

    public static OperationResult<TReason> NotSupported() => new(ResultOutcome.NotSupported, null);
}
