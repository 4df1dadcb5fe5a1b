using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>Ход обмена с прибором: сделано шагов из общего числа.</summary>
public interface IUrmExchangeStep
{
    int Completed { get; }

    int Total { get; }
}

/// <summary>Чтение и стирание журналов в памяти прибора.</summary>
public interface IUrmDeviceJournalReader
{
    Task<UrmOperationResult<IReadOnlyList<UrmJournalRecord>>> ReadLastAsync(
        UrmJournalKind kind,
        int maxCount,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    Task<UrmOperationResult> ResetAsync(UrmJournalKind kind, CancellationToken cancellationToken = default);
}

/// <summary>Чтение эхограммы канала.</summary>
public interface IUrmEchogramReader
{
    Task<UrmOperationResult<UrmEchogramFrame>> ReadChannelAsync(
        int channelNumber,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Журналы, которые программа накапливает сама во время опроса.</summary>
public interface IUrmJournalRecorder : IDisposable
{
    bool IsRunning { get; }

    event EventHandler<UrmJournalKind>? JournalChanged;

    event EventHandler<string>? LogMessage;

    void Start();

    void Stop();

    void Clear();

    IReadOnlyList<UrmJournalRecord> GetRecords(UrmJournalKind kind, int maxCount);
}

/// <summary>Вид имитационного теста выхода.</summary>
public enum UrmStimulusKind
{
    Frequency,
    Pulse,
    Flow,
}

/// <summary>Журналы прибора: подписи и варианты числа показываемых записей.</summary>
public static class UrmJournal
{
    public static readonly IReadOnlyList<int> RecordCountOptions = new[] { 10, 25, 50, 100 };

    public static string GetTitle(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => "Журнал измерений",
        UrmJournalKind.Errors => "Журнал ошибок",
        _ => kind.ToString(),
    };
}

/// <summary>Номера команд HART, которые посылает модуль УРМ.</summary>
public static class UrmHartCommands
{
    public const byte Cmd0ReadUniqueIdentifier = 0;
    public const byte Cmd6WritePollingAddress = 6;
    public const byte Cmd7ReadPollingAddress = 7;
    public const byte Cmd12ReadMessage = 12;
    public const byte Cmd13ReadTagDescriptorDate = 13;
    public const byte Cmd16ReadFinalAssemblyNumber = 16;
    public const byte Cmd17WriteMessage = 17;
    public const byte Cmd18WriteTagDescriptorDate = 18;
    public const byte Cmd19WriteFinalAssemblyNumber = 19;
    public const byte Cmd20ReadLongTag = 20;
    public const byte Cmd22WriteLongTag = 22;
    public const byte Cmd34WritePrimaryVariableDampingValue = 34;
    public const byte Cmd38ResetConfigurationChangedFlag = 38;
    public const byte Cmd48ReadAdditionalTransmitterStatus = 48;

    public static HartCommand ToHartCommand(byte command) => (HartCommand)command;
}

/// <summary>Поля настроек токовой петли, о которых сообщает обмен.</summary>
public enum UrmCurrentLoopSlot
{
    Maximum,
    Quantity,
    Averaging,
    NegativeFlow,
}

/// <summary>Поля настроек частотного выхода.</summary>
public enum UrmFrequencySlot
{
    MaximumHertz,
    AveragingTime,
    Maximum,
    Quantity,
    OutputSwitch,
    NegativeFlow,
}

/// <summary>Поля настроек импульсного выхода.</summary>
public enum UrmPulseSlot
{
    Weight,
    Update,
    Pulse,
    Pause,
    Unit,
    Output,
}

/// <summary>Поля настроек логического выхода.</summary>
public enum UrmLogicSlot
{
    OutputSwitch,
    Level,
}

/// <summary>Поля настроек дисплея.</summary>
public enum UrmDisplaySlot
{
    DisplayAndLoop,
    OnTime,
}

/// <summary>Поля настроек УЗ-сигнала.</summary>
public enum UrmUltrasoundSlot
{
    Threshold,
    Window,
    Start,
    Frequency,
    Pulses,
    Impedance,
    Zero1,
    Zero2,
    Zero3,
}
