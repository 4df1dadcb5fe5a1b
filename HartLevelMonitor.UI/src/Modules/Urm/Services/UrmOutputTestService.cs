using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Тесты каналов вывода: токовый, частотный, импульсный и имитация потока.
/// </summary>
public sealed class UrmOutputTestService
{
    private const string Title = "Тестирование";
    /// <summary>
    /// RunTestAsync checks the reply against the output number passed with each command: 3 for
    /// current, 1 for frequency, 2 for pulse and 5 for flow simulation. A mismatched pair makes the
    /// reply check fail.
    /// </summary>
    private readonly UrmSettingsExchange _exchange;

    /// <summary>
    /// Создаёт службу тестов.
    /// Обязательные аргументы: дерево обмена и приостановка опроса.
    /// </summary>
    public UrmOutputTestService(
        UrmTreeExchange tree,
        Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        // Both arguments go only to the shared exchange, which handles the polling pause.
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    /// <summary>
    /// Чтение калибровочных коэффициентов тока.
    /// </summary>
    public Task<UrmOperationResult<UrmCurrentLoopCalibration>> ReadCalibrationAsync(
        CancellationToken cancellationToken = default) =>
        _exchange.ReadAsync(Title, ReadCalibrationCoreAsync, cancellationToken);

    /// <summary>
    /// Запись калибровочных коэффициентов; недопустимые значения отклоняются до обмена.
    /// </summary>
    public Task<UrmOperationResult> WriteCalibrationAsync(
        UrmCurrentLoopCalibration calibration,
        CancellationToken cancellationToken = default)
    {
        // A null argument throws synchronously instead of returning a failed task.
        ArgumentNullException.ThrowIfNull(calibration);

        // Invalid coefficients return an already completed failed result with the Title prefix,
        // and nothing is sent to the device.
        var reason = calibration.RejectReason();
        if (reason is not null)
        {
            return Task.FromResult(UrmOperationResult.Fail($"{Title}: {reason}."));
        }

        // Both coefficients are packed into the single value of cell 42.
        return WriteRawAsync(UrmCurrentLoopCalibrationRules.Pack(calibration.A, calibration.B), cancellationToken);
    }

    /// <summary>
    /// Сброс калибровки в заводские коэффициенты.
    /// </summary>
    public Task<UrmOperationResult> ResetCalibrationAsync(CancellationToken cancellationToken = default) =>
        WriteRawAsync(32768u, cancellationToken);

    /// <summary>
    /// Запуск теста токового выхода, мА.
    /// </summary>
    public Task<UrmOperationResult> StartCurrentAsync(
        float milliamps,
        CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StartCurrentTest(milliamps), 3, cancellationToken);

    /// <summary>
    /// Остановка теста токового выхода.
    /// </summary>
    public Task<UrmOperationResult> StopCurrentAsync(CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StopCurrentTest(), 3, cancellationToken);

    /// <summary>
    /// Запуск теста частотного выхода, Гц.
    /// </summary>
    public Task<UrmOperationResult> StartFrequencyAsync(float hertz, CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StartFrequencyTest(hertz), 1, cancellationToken);

    /// <summary>
    /// Остановка теста частотного выхода.
    /// </summary>
    public Task<UrmOperationResult> StopFrequencyAsync(CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StopFrequencyTest(), 1, cancellationToken);

    /// <summary>
    /// Запуск теста импульсного выхода, количество импульсов.
    /// </summary>
    public Task<UrmOperationResult> StartPulseAsync(uint count, CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StartPulseTest(count), 2, cancellationToken);

    /// <summary>
    /// Остановка теста импульсного выхода.
    /// </summary>
    public Task<UrmOperationResult> StopPulseAsync(CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StopPulseTest(), 2, cancellationToken);

    /// <summary>
    /// Запуск имитации потока, м/с.
    /// </summary>
    public Task<UrmOperationResult> StartFlowAsync(float metersPerSecond, CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StartFlowSimulation(metersPerSecond), 5, cancellationToken);

    /// <summary>
    /// Остановка имитации потока.
    /// </summary>
    public Task<UrmOperationResult> StopFlowAsync(CancellationToken cancellationToken = default) =>
        RunTestAsync(UrmProtocolNodes.StopFlowSimulation(), 5, cancellationToken);

    /// <summary>
    /// Calibration writes and the reset both go to cell 42. The reset writes the fixed raw value
    /// 32768 instead of packed A and B.
    /// </summary>
    private Task<UrmOperationResult> WriteRawAsync(uint raw, CancellationToken cancellationToken) =>
        _exchange.WriteAsync(Title, UrmSettingsCells.Of(((byte)42, raw)), cancellationToken);

    /// <summary>
    /// This reverses Pack, reading the one raw value of cell 42 and unpacking both coefficients
    /// from it.
    /// </summary>
    private async Task<UrmCurrentLoopCalibration> ReadCalibrationCoreAsync(CancellationToken cancellationToken) =>
        UrmCurrentLoopCalibrationRules.Unpack(
            await _exchange.ReadCellAsync(42, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Команды тестов однотипны: запрос и проверка ответа для указанного выхода.
    /// </summary>
    private Task<UrmOperationResult> RunTestAsync(byte[] command, byte output, CancellationToken cancellationToken) =>
        _exchange.RunAsync(Title, async ct =>
            UrmDeviceDataCodec.RequireOutputTest(await _exchange.RequestAsync(command, ct).ConfigureAwait(false), output),
            cancellationToken);
}
