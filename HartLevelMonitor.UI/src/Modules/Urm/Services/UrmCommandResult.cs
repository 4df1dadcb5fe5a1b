using HartLevelMonitor.Core;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Результат команды УРМ: успех, «не поддерживается» (команда ещё не определена
/// по спецификации - поведение заглушки) или ошибка устройства/транспорта.
/// </summary>
public sealed class UrmCommandResult
{
    /// <summary>
    /// Instances come only from Ok, Fail and Stub, so Success and NotSupported are never both true.
    /// Fail copies the frame's Data into RawData, so RawData can be set on failure; check Success
    /// first. Stub carries no data and no frame.
    /// </summary>
    private UrmCommandResult(
        bool success,
        bool notSupported,
        string? message,
        byte[]? rawData,
        HartResponse? response)
    {
        Success = success;
        NotSupported = notSupported;
        Message = message;
        RawData = rawData;
        Response = response;
    }

    /// <summary>Команда выполнена, ответ валидный.</summary>
    public bool Success { get; }

    /// <summary>Команда ещё не определена по спецификации (ожидается заглушка).</summary>
    public bool NotSupported { get; }

    /// <summary>Сообщение (ошибка, причина «не поддерживается» и т.п.).</summary>
    public string? Message { get; }

    /// <summary>Сырые данные команды при успехе.</summary>
    public byte[]? RawData { get; }

    /// <summary>Последний полученный кадр (диагностика).</summary>
    public HartResponse? Response { get; }

    /// <summary>Успешное выполнение.</summary>
    public static UrmCommandResult Ok(string? message = null, byte[]? rawData = null, HartResponse? response = null) =>
        new(true, false, message, rawData, response);

    /// <summary>Ошибка устройства или транспорта.</summary>
    public static UrmCommandResult Fail(string message, HartResponse? response = null) =>
        new(false, false, message, response?.Data, response);

    /// <summary>
    /// Команда не определена по спецификации. Заглушка до получения
    /// протокола команд УРМ (подставляется вместе с байтами кодирования/декодирования).
    /// </summary>
    public static UrmCommandResult Stub(string message) =>
        new(false, true, message, null, null);
}
