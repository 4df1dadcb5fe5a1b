namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Ответ прибора не соответствует запросу или не разбирается. Повторы сверяют текст сообщения,
/// поэтому он передаётся как есть.
/// </summary>
public sealed class UrmProtocolException : Exception
{
    public UrmProtocolException(string message)
        : base(message)
    {
    }
}
