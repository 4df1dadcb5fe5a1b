/*
 * Holds the outcome of a URM service call as a success flag and an optional message. The generic
 * subclass adds a typed value, which only Ok sets; on failure it stays at default.
 */
namespace HartLevelMonitor.UI.Modules.Urm.Services;

public class UrmOperationResult
{
    protected UrmOperationResult(bool success, string? message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }
    public string? Message { get; }

    public static UrmOperationResult Ok(string? message = null) => new(true, message);

    public static UrmOperationResult Fail(string message) => new(false, message);
}

public sealed class UrmOperationResult<T> : UrmOperationResult
{
    private UrmOperationResult(bool success, string? message, T? value)
        : base(success, message)
    {
        Value = value;
    }

    public T? Value { get; }

    public static UrmOperationResult<T> Ok(T value) => new(true, null, value);

    /// <summary>
    /// Hides the base Fail, so UrmOperationResult&lt;T&gt;.Fail returns the typed result with Value
    /// at default.
    /// </summary>
    public new static UrmOperationResult<T> Fail(string message) => new(false, message, default);
}
