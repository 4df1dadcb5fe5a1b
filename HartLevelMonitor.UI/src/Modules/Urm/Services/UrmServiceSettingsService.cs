namespace HartLevelMonitor.UI.Modules.Urm.Services;

using HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// The service-settings exchange between the form and the meter (page 2):
/// the section's settings read and write, and the reboot command that keeps
/// it company on the second form module. Like the other section services it
/// only adopts an exchange the module has opened; on the tree while a
/// measurement is running.
/// </summary>
public sealed class UrmServiceSettingsService
{
    /// <summary>
    /// The wording used in the section's result messages.
    /// </summary>
    private const string Title = "Сервис";

    private readonly UrmSettingsExchange _exchange;

    /// <summary>
    /// Creates the service over an open tree, with the host's pause-polling
    /// action.
    /// </summary>
    public UrmServiceSettingsService(UrmTreeExchange tree, Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        // Each service wraps the shared tree in its own exchange, which supplies the pause and the
        // failure messages.
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    /// <summary>
    /// Reads page 2 off the initialized meter: the floating signal cells, the
    /// filter's selector and cell, the two ultrasound parameters, and the
    /// diameter and Gk. The zero-level cells (19 to 21) are multiplied by 1000.
    /// </summary>
    public Task<UrmOperationResult<UrmServiceSettings>> ReadAsync(
        CancellationToken cancellationToken = default) => this.ReadAsync(null, cancellationToken);

    /// <summary>
    /// Reads page 2 off the initialized meter, reporting how far along it is.
    /// </summary>
    public Task<UrmOperationResult<UrmServiceSettings>> ReadAsync(
        IProgress<UrmServiceProgress>? progress,
        CancellationToken cancellationToken = default) =>
        _exchange.ReadAsync(
            Title,
            ct => this.ReadCoreAsync(ct, progress),
            cancellationToken);

    /// <summary>
    /// Reboots the meter: enter mode 1, initiate the reboot, back out, all
    /// under the measurement pause. Nothing waits for the answer — the meter
    /// leaves the measurement context with the command.
    /// </summary>
    public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default) =>
        _exchange.RebootAsync(cancellationToken);

    /// <summary>
    /// Writes the section's settings into the meter's page 1 and saves them.
    /// </summary>
    public Task<UrmOperationResult> WriteAsync(UrmServiceSettings settings, CancellationToken cancellationToken = default) =>
        this.WriteAsync(settings, null, cancellationToken);

    /// <summary>
    /// Writes the section's settings into the meter's page 1 and saves them,
    /// reporting how far along the exchange is.
    /// </summary>
    public Task<UrmOperationResult> WriteAsync(
        UrmServiceSettings settings,
        IProgress<UrmServiceProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        /* A range the meter would truncate or answer with an error is left in
      the meter's page untouched, under the reason. */
        var rejected = settings.RejectReason();
        // Checked before RunAsync, so a rejected set neither pauses the poll nor sends a single
        // command.
        var rejection = rejected is null
            ? null
            : UrmOperationResult.Fail(Title + ": " + rejected + ".");
        return rejection is not null
            ? Task.FromResult(rejection)
            : _exchange.RunAsync(
            Title,
            ct => this.WriteAllAsync(settings, progress, ct),
            cancellationToken);
    }

    private async Task<UrmServiceSettings> ReadCoreAsync(CancellationToken cancellationToken, IProgress<UrmServiceProgress>? progress)
    {
        // Counts the report calls below: one after the tract refresh and one per value, twenty-two
        // in all. Adding or removing a read means changing the total in report too, or the
        // progress stops short or overshoots.
        var done = 0;
        void report(
            UrmServiceSlot? slot = null,
            float? number = null,
            uint? whole = null,
            UrmFilterKind? filter = null)
        {
            /* Twenty-two steps: the tract refresh and the twenty-one values
         read. */
            progress?.Report(new UrmServiceProgress(++done, 22, slot, number, whole, filter));
        }

        /* Both channel programs before any cell is read: page 2's signal window
      is filled from the tract constants the last fast-data command forwarded,
      which the speed measurement leaves behind as all-zero. */
        await _exchange.RefreshUltrasoundTractAsync(cancellationToken).ConfigureAwait(false);
        report();
        // The selector is read before cell 26 because unpacking the coefficient depends on the
        // filter kind it names.
        var selector = await _exchange.ReadCellAsync(25, cancellationToken).ConfigureAwait(false);
        var filterKind = UrmServiceSettingsRules.FilterKind(selector);
        report(UrmServiceSlot.Filter, filter: filterKind);
        var cell = (int)await _exchange.ReadCellAsync(26, cancellationToken).ConfigureAwait(false);
        var coefficient = UrmServiceSettingsRules.UnpackFilter(filterKind, cell);
        report(UrmServiceSlot.Coefficient, coefficient, filter: filterKind);
        var weight1 = await ReadFloatAsync(13, UrmServiceSlot.Weight1).ConfigureAwait(false);
        var weight2 = await ReadFloatAsync(14, UrmServiceSlot.Weight2).ConfigureAwait(false);
        var weight3 = await ReadFloatAsync(15, UrmServiceSlot.Weight3).ConfigureAwait(false);
        var path1 = await ReadFloatAsync(22, UrmServiceSlot.Path1).ConfigureAwait(false);
        var path2 = await ReadFloatAsync(23, UrmServiceSlot.Path2).ConfigureAwait(false);
        var path3 = await ReadFloatAsync(24, UrmServiceSlot.Path3).ConfigureAwait(false);
        // The zero levels are multiplied by 1000 here and divided by 1000 in Cells. A cell holding
        // 0.0025 shows as 2.5 and is written back as 0.0025.
        var zero1 = await ReadFloatAsync(19, UrmServiceSlot.Zero1, 1000f).ConfigureAwait(false);
        var zero2 = await ReadFloatAsync(20, UrmServiceSlot.Zero2, 1000f).ConfigureAwait(false);
        var zero3 = await ReadFloatAsync(21, UrmServiceSlot.Zero3, 1000f).ConfigureAwait(false);
        // Gain and period are not page cells. They come through the ultrasound parameter command
        // (6 and 8), and the rules convert the gain to decibels.
        var gainRaw = await this.ReadUltrasoundAsync(6, cancellationToken).ConfigureAwait(false);
        var gain = UrmServiceSettingsRules.GainDb(gainRaw);
        report(UrmServiceSlot.Gain, gain);
        var period = await this.ReadUltrasoundAsync(8, cancellationToken).ConfigureAwait(false);
        report(UrmServiceSlot.Period, whole: period);
        var delay = await ReadFloatAsync(9, UrmServiceSlot.Delay).ConfigureAwait(false);
        var amplitude = await ReadFloatAsync(10, UrmServiceSlot.Amplitude).ConfigureAwait(false);
        var flowMin = await ReadFloatAsync(16, UrmServiceSlot.FlowMinimum).ConfigureAwait(false);
        var flowMax = await ReadFloatAsync(17, UrmServiceSlot.FlowMaximum).ConfigureAwait(false);
        var flowCut = await ReadFloatAsync(18, UrmServiceSlot.FlowCutoff).ConfigureAwait(false);
        // Read through the exchange directly because the conversion is not a plain factor. Cells
        // turns the form value back with SoundVelocityMmPerUs.
        var soundRaw = await _exchange.ReadFloatAsync(11, cancellationToken).ConfigureAwait(false);
        var sound = UrmDeviceDataCodec.SoundVelocityMs(soundRaw);
        report(UrmServiceSlot.Sound, sound);

        // The diameter cell holds a hundredth of the shown value: 0.5 reads as 50, and Cells
        // divides by 100 on the way back.
        var diameterRaw = await _exchange.ReadFloatAsync(8, cancellationToken).ConfigureAwait(false);
        var diameter = diameterRaw * 100f;
        report(UrmServiceSlot.Diameter, diameter);
        var gk = await ReadFloatAsync(12, UrmServiceSlot.Gk).ConfigureAwait(false);

        return new UrmServiceSettings(
            DelayMicroseconds: delay,
            AmplitudeMillivolts: amplitude,
            GainDecibels: gain,
            Filter: filterKind,
            FilterCoefficient: coefficient,
            FlowMinimum: flowMin,
            FlowMaximum: flowMax,
            FlowCutoff: flowCut,
            MeasurementPeriodMilliseconds: period,
            SoundSpeedMetersPerSecond: sound,
            Weight1: weight1,
            Weight2: weight2,
            Weight3: weight3,
            Path1Millimeters: path1,
            Path2Millimeters: path2,
            Path3Millimeters: path3,
            Zero1Picoseconds: zero1,
            Zero2Picoseconds: zero2,
            Zero3Picoseconds: zero3,
            DiameterMillimeters: diameter,
            Gk: gk);

        // A local helper, not the instance method. It reads one float, applies the scale and
        // reports one step, so each call counts toward the twenty-two.
        async Task<float> ReadFloatAsync(byte index, UrmServiceSlot slot, float scale = 1f)
        {
            var value = await _exchange.ReadFloatAsync(index, cancellationToken).ConfigureAwait(false) * scale;
            report(slot, value);
            return value;
        }
    }

    /// <summary>
    /// Writes the section's cells in their storage formats and raw units,
    /// syncs the fast-data settings, and saves the page to flash — the meter
    /// resets and stops measuring on the save, so it is the last command.
    /// </summary>
    private async Task WriteAllAsync(
        UrmServiceSettings settings,
        IProgress<UrmServiceProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Built before any command, so a missing filter kind fails the write as a message with
        // nothing sent to the meter.
        var cells = Cells(settings);
        // Nineteen cells plus four gives a total of 23, and report runs exactly that many times
        // when every command succeeds.
        var total = cells.Count + 4; // the two ultrasound parameters, the tract refresh and the save
        var done = 0;
        void report()
        {
            ++done;
            progress?.Report(new UrmServiceProgress(done, total, null, null, null, null));
        }

        /* Both ultrasound parameters first: the constants the ultrasound
      command carries with its own functions. */
        await SendUltrasoundAsync(6, UrmServiceSettingsRules.GainRaw(settings.GainDecibels), cancellationToken).ConfigureAwait(false);
        report();
        await SendUltrasoundAsync(8, settings.MeasurementPeriodMilliseconds, cancellationToken).ConfigureAwait(false);
        report();
        /* Registered before the page-1 settings: a channel-defining settings
      write afterwards re-registers both channels itself. */
        await _exchange.RefreshUltrasoundTractAsync(cancellationToken).ConfigureAwait(false);
        report();
        // Written in the order Cells lists them, with the selector (25) before its packed
        // coefficient (26). A failure here leaves the earlier cells in page 1 without the save.
        foreach (var (index, raw) in cells)
        {
            await _exchange.RequestAsync(UrmProtocolNodes.WriteSettingsUInt32(index, raw), cancellationToken).ConfigureAwait(false);
            report();
        }

        await _exchange.RequestAsync(UrmProtocolNodes.SaveSettings(), cancellationToken).ConfigureAwait(false);
        report();
    }

    /* The wire form of a section's values. Floats cross as their IEEE-754
      single bits; the filter selector and its packed coefficient pass as
      plain bit patterns. A missing filter kind stops the write. */
    private static IReadOnlyList<(byte Index, uint Raw)> Cells(UrmServiceSettings settings)
    {
        // Thrown as UrmProtocolException so RunAsync reports it as the section's message instead
        // of letting it escape.
        var kind = settings.Filter ?? throw new UrmProtocolException("тип фильтра не задан");
        // Packed by the same kind that the read uses to unpack cell 26, so the coefficient
        // round-trips only when the kind matches.
        var packed = UrmServiceSettingsRules.PackFilter(kind, settings.FilterCoefficient);

        return UrmSettingsCells.Of(
            Float(9, settings.DelayMicroseconds),
            Float(10, settings.AmplitudeMillivolts),
            Float(16, settings.FlowMinimum),
            Float(17, settings.FlowMaximum),
            Float(18, settings.FlowCutoff),
            Float(11, UrmDeviceDataCodec.SoundVelocityMmPerUs(settings.SoundSpeedMetersPerSecond)),
            ((byte)25, (uint)kind),
            ((byte)26, (uint)packed),
            Float(13, settings.Weight1),
            Float(14, settings.Weight2),
            Float(15, settings.Weight3),
            Float(22, settings.Path1Millimeters),
            Float(23, settings.Path2Millimeters),
            Float(24, settings.Path3Millimeters),
            Float(19, settings.Zero1Picoseconds / 1000f),
            Float(20, settings.Zero2Picoseconds / 1000f),
            Float(21, settings.Zero3Picoseconds / 1000f),
            Float(8, settings.DiameterMillimeters / 100f),
            Float(12, settings.Gk));
    }

    private async Task<uint> ReadUltrasoundAsync(byte parameter, CancellationToken cancellationToken)
    {
        var response = await _exchange.RequestAsync(UrmProtocolNodes.ReadUltrasoundParameter(parameter), cancellationToken).ConfigureAwait(false);
        return UrmDeviceDataCodec.ParseUltrasoundParameter(response, parameter);
    }

    /// <summary>
    /// Writes one ultrasound parameter and checks that the meter accepted it.
    /// </summary>
    private async Task SendUltrasoundAsync(byte parameter, uint raw, CancellationToken cancellationToken)
    {
        var command = UrmProtocolNodes.WriteUltrasoundParameter(parameter, raw);
        var done = await _exchange.RequestAsync(command, cancellationToken).ConfigureAwait(false);
        UrmDeviceDataCodec.RequireUltrasoundWrite(done, parameter);
    }

    /// <summary>
    /// Reinterprets the bits, not the number: 1.0f goes out as 0x3F800000, and the read side parses
    /// the cell back as IEEE-754.
    /// </summary>
    private static (byte Index, uint Raw) Float(byte index, float value) =>
        (index, BitConverter.SingleToUInt32Bits(value));
}
