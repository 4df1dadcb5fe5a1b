/*
 * Drives the measured-values panel: Bind finds the panel's text boxes and unit labels by name and
 * hooks the start button, and each click runs one read cycle. A cycle sets every field to dashes,
 * then reads PV with its own HART command, then the output current. It then reads SV, TV and QV:
 * for each it reads which device variable is assigned to that slot and requests that variable by
 * code. Length readings are kept in meters per slot, so RefreshUnits can redraw them in a newly
 * chosen UI unit without talking to the device.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;
using System.Globalization;
using WinFormsControl = System.Windows.Forms.Control;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Services;

/// <summary>Управляет блоком измеренных значений HART: PV, SV, TV, QV и ток выхода.</summary>
public sealed class UltraFlexMeasuredValuesController
{
    /// <summary>
    /// The driver, address and unit are fetched through delegates at each use, so every read picks
    /// up the current connection and unit choice.
    /// </summary>
    private readonly Func<HartSerialDriver?> _getDriver;
    private readonly Func<byte[]?> _getDeviceAddress;
    private readonly UltraFlexParameterService _parameters;
    private readonly Func<LengthUnitConverter.LengthUnit> _getLengthUnit;
    private readonly Func<HartCommand, byte[], Task<HartResponse?>> _sendHartCommand;
    /// <summary>
    /// Keys are "PV", "SV", "TV" or "QV". It holds only the slots whose last reading was handled as
    /// a length, stored in meters.
    /// </summary>
    private readonly Dictionary<string, float> _lengthParameterValuesInMeters = new();

    private System.Windows.Forms.TextBox? _textBoxPV;
    private System.Windows.Forms.TextBox? _textBoxSV;
    private System.Windows.Forms.TextBox? _textBoxTV;
    private System.Windows.Forms.TextBox? _textBoxQV;
    private System.Windows.Forms.TextBox? _textBoxCurrentOutput;
    private System.Windows.Forms.Label? _labelPVUnit;
    private System.Windows.Forms.Label? _labelSVUnit;
    private System.Windows.Forms.Label? _labelTVUnit;
    private System.Windows.Forms.Label? _labelQVUnit;
    private System.Windows.Forms.Button? _btnStart;

    public UltraFlexMeasuredValuesController(
        Func<HartSerialDriver?> getDriver,
        Func<byte[]?> getDeviceAddress,
        UltraFlexParameterService parameters,
        Func<LengthUnitConverter.LengthUnit> getLengthUnit,
        Func<HartCommand, byte[], Task<HartResponse?>> sendHartCommand)
    {
        _getDriver = getDriver ?? throw new ArgumentNullException(nameof(getDriver));
        _getDeviceAddress = getDeviceAddress ?? throw new ArgumentNullException(nameof(getDeviceAddress));
        _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        _getLengthUnit = getLengthUnit ?? throw new ArgumentNullException(nameof(getLengthUnit));
        _sendHartCommand = sendHartCommand ?? throw new ArgumentNullException(nameof(sendHartCommand));
    }

    /// <summary>Находит контролы старого измерительного блока и подключает обработчик кнопки.</summary>
    public void Bind(WinFormsControl measuredValuesHost)
    {
        ArgumentNullException.ThrowIfNull(measuredValuesHost);
        _textBoxPV = FindRequired<System.Windows.Forms.TextBox>(measuredValuesHost, "textBoxPV");
        _textBoxSV = FindRequired<System.Windows.Forms.TextBox>(measuredValuesHost, "textBoxSV");
        _textBoxTV = FindRequired<System.Windows.Forms.TextBox>(measuredValuesHost, "textBoxTV");
        _textBoxQV = FindRequired<System.Windows.Forms.TextBox>(measuredValuesHost, "textBoxQV");
        _textBoxCurrentOutput = FindRequired<System.Windows.Forms.TextBox>(measuredValuesHost, "textBoxCurrentOutput");
        _labelPVUnit = FindRequired<System.Windows.Forms.Label>(measuredValuesHost, "labelPVUnit");
        _labelSVUnit = FindRequired<System.Windows.Forms.Label>(measuredValuesHost, "labelSVUnit");
        _labelTVUnit = FindRequired<System.Windows.Forms.Label>(measuredValuesHost, "labelTVUnit");
        _labelQVUnit = FindRequired<System.Windows.Forms.Label>(measuredValuesHost, "labelQVUnit");
        _btnStart = FindRequired<System.Windows.Forms.Button>(measuredValuesHost, "btnStartMeasurements");

        // Detaching first keeps the handler attached only once, even if Bind runs again on the
        // same button.
        _btnStart.Click -= OnStartClick;
        _btnStart.Click += OnStartClick;
        ResetPlaceholders();
    }

    /// <summary>Сбрасывает поля в плейсхолдеры и очищает сохранённые значения длины.</summary>
    public void ResetPlaceholders()
    {
        // Before Bind has run the fields are null, and the method does nothing.
        if (_textBoxPV is null) { return; }
        _textBoxPV.Text = "---   ---";
        _textBoxSV.Text = "---   ---";
        _textBoxTV.Text = "---   ---";
        _textBoxQV.Text = "---   ---";
        _textBoxCurrentOutput.Text = "---   ---";
        // Clearing the stored meter values keeps RefreshUnits from redrawing values that are no
        // longer shown.
        _lengthParameterValuesInMeters.Clear();
    }

    /// <summary>Пересчитывает уже показанные значения длины после смены базовой единицы.</summary>
    public void RefreshUnits()
    {
        if (_textBoxPV is null) { return; }
        var unit = LengthUnitConverter.GetUnitString(_getLengthUnit());
        foreach (var item in (new[] { ("PV", _textBoxPV, _labelPVUnit), ("SV", _textBoxSV, _labelSVUnit), ("TV", _textBoxTV, _labelTVUnit), ("QV", _textBoxQV, _labelQVUnit) }))
        {
            var (parameterName, textBox, label) = item;
            label.Text = unit;
            // All four labels take the new unit text. A box is rewritten only when a meter value
            // is stored for its slot and its current text parses as a number, so dashes stay as
            // they are.
            if (_lengthParameterValuesInMeters.TryGetValue(parameterName, out var valueInMeters) && float.TryParse(textBox.Text, out _))
            {
                // The Tag marker is set around the programmatic Text change. BeginInvoke then
                // queues its reset on the UI thread, so the reset runs after the current handling
                // finishes.
                textBox.Tag = "ProgrammaticChange";
                textBox.Text = LengthUnitConverter.ConvertFromMeters(valueInMeters, _getLengthUnit()).ToString("F3", CultureInfo.CurrentCulture);
                textBox.BeginInvoke(() => textBox.Tag = null);
            }
        }
    }

    /// <summary>
    /// Errors raised while reading are caught inside StartAsync, which reports them in a message
    /// box.
    /// </summary>
    private async void OnStartClick(object? sender, EventArgs e)
    {
        await StartAsync();
    }

    private async Task StartAsync()
    {
        var driver = _getDriver();
        var address = _getDeviceAddress();
        // Without a connected driver and an address, nothing is read and the fields keep their
        // previous text.
        if (driver is null || !driver.IsConnected || address is null)
        {
            System.Windows.Forms.MessageBox.Show("Устройство не подключено", "Ошибка",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        // The button stays disabled for the whole cycle, and the finally block re-enables it even
        // after an error, so cycles cannot overlap.
        if (_btnStart is not null) { _btnStart.Enabled = false; }
        try
        {
            // All fields start as dashes and the slots' stored meter values are removed. A read
            // that fails therefore leaves dashes, which RefreshUnits will not overwrite.
            _textBoxPV.Text = _textBoxSV.Text = _textBoxTV.Text = _textBoxQV.Text = _textBoxCurrentOutput.Text = "---";
            _labelPVUnit.Text = _labelSVUnit.Text = _labelTVUnit.Text = _labelQVUnit.Text = "---";
            foreach (var key in new[] { "PV", "SV", "TV", "QV" })
            {
                _lengthParameterValuesInMeters.Remove(key);
            }

            var pvResponse = await _sendHartCommand(HartCommand.ReadPrimaryVariable, address);
            // PV is used only when the response succeeded with at least 5 data bytes. A non-finite
            // value shows the double-dash placeholder.
            if (pvResponse is { IsSuccess: true, Data.Length: >= 5 })
            {
                var pvValue = pvResponse.ParsePrimaryVariable();
                if (pvValue.HasValue)
                {
                    if (float.IsNaN(pvValue.Value) || float.IsInfinity(pvValue.Value))
                    {
                        _textBoxPV.Text = "--- ---";
                        _labelPVUnit.Text = "--- ---";
                    }
                    else
                    {
                        // The PV reading is divided by 1000 and stored as meters: 2500 becomes 2.5
                        // m, which is then shown in the length unit selected in the UI.
                        ApplyMeasuredLengthValue("PV", pvValue.Value / 1000.0f, _textBoxPV, _labelPVUnit);
                    }
                }
            }

            var outputResponse = await _sendHartCommand(HartCommand.ReadCurrentAndPercent, address);
            if (outputResponse is { IsSuccess: true, Data: not null })
            {
                var output = outputResponse.ParseCurrentAndPercent();
                if (output.HasValue)
                {
                    // Only the current is shown, with three decimals; the percent part of the
                    // response is not used.
                    _textBoxCurrentOutput.Text = $"{output.Value.Current:F3}";
                }
            }

            await ReadAndDisplayVariableAsync("SV", "HART - Вторичная переменная", _textBoxSV, _labelSVUnit);
            await ReadAndDisplayVariableAsync("TV", "HART - Третичная переменная", _textBoxTV, _labelTVUnit);
            await ReadAndDisplayVariableAsync("QV", "HART - Четверичная переменная", _textBoxQV, _labelQVUnit);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show($"Ошибка при считывании измеренных значений: {ex.Message}", "Ошибка",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally
        {
            if (_btnStart is not null) { _btnStart.Enabled = true; }
        }
    }

    /// <summary>
    /// Returns (null, null, null) when there is no connection or an exception is thrown. Returns
    /// dashes with a null unit code when the response is unusable or the requested code is absent.
    /// The value text uses three decimals in the current culture, the same culture
    /// ReadAndDisplayVariableAsync uses to parse it back.
    /// </summary>
    private async Task<(string? Value, string? Unit, byte? UnitCode)> ReadDeviceVariableByCodeAsync(byte variableCode)
    {
        var driver = _getDriver();
        var address = _getDeviceAddress();
        if (driver is null || !driver.IsConnected || address is null)
        {
            return (null, null, null);
        }

        try
        {
            var commandData = new byte[] { variableCode, 0, 0, 0 };
            var response = await driver.SendCommandAsync(HartCommand.ReadDeviceVariables, address, commandData, 2000);
            if (response is null || !response.IsSuccess || response.Data is null || response.Data.Length < 6)
            {
                return ("---", "---", null);
            }

            // Response data is read as 6-byte slots: the variable code, the unit code, then a
            // 4-byte float. Slot 0 is tried first.
            var unitCode = response.Data[1];
            // With a loaded configuration the unit code is turned into its text. Otherwise the
            // text is "Код" followed by the number.
            var unit = FormatUnitString(ConfigurationManager.IsConfigurationLoaded
                ? ConfigurationManager.CurrentConfiguration.GetUnits(unitCode)
                : $"Код {unitCode}");
            // When slot 0 holds a different variable, the slots are scanned for the requested
            // code. For example, at i = 6 the code is byte 6, the unit is byte 7 and the float is
            // bytes 8 to 11.
            if (response.Data[0] != variableCode)
            {
                for (int i = 0; i < response.Data.Length; i += 6)
                {
                    if (i + 6 > response.Data.Length) { break; }
                    if (response.Data[i] == variableCode)
                    {
                        unitCode = response.Data[i + 1];
                        unit = FormatUnitString(ConfigurationManager.IsConfigurationLoaded
                            ? ConfigurationManager.CurrentConfiguration.GetUnits(unitCode)
                            : $"Код {unitCode}");
                        // A float whose first two bytes are 0x7F and 0xA0 is shown as dashes
                        // instead of being converted.
                        if (response.Data[i + 2] == 0x7F && response.Data[i + 3] == 0xA0)
                        {
                            return ("--- ---", "--- ---", unitCode);
                        }

                        var foundValue = BitConverter.ToSingle(HartEndian.ReverseIfNeeded(response.Data, i + 2, 4), 0);
                        if (float.IsNaN(foundValue) || float.IsInfinity(foundValue))
                        {
                            return ("--- ---", "--- ---", unitCode);
                        }

                        return ($"{foundValue:F3}", unit, unitCode);
                    }
                }
                return ("---", "---", null);
            }

            if (response.Data[2] == 0x7F && response.Data[3] == 0xA0)
            {
                return ("---", "---", unitCode);
            }

            // Bytes 2 to 5 go through HartEndian.ReverseIfNeeded before BitConverter reads them as
            // a single-precision float.
            var value = BitConverter.ToSingle(HartEndian.ReverseIfNeeded(response.Data, 2, 4), 0);
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return ("---", "---", unitCode);
            }

            return ($"{value:F3}", unit, unitCode);
        }
        catch
        {
            return (null, null, null);
        }
    }

    private void ApplyMeasuredLengthValue(string parameterName, float valueInMeters, WinFormsControl textBox, WinFormsControl unitLabel)
    {
        // Stores the value for RefreshUnits, then shows it in the current UI length unit with
        // three decimals and that unit's label.
        _lengthParameterValuesInMeters[parameterName] = valueInMeters;
        var displayValue = LengthUnitConverter.ConvertFromMeters(valueInMeters, _getLengthUnit());
        textBox.Text = $"{displayValue:F3}";
        unitLabel.Text = LengthUnitConverter.GetUnitString(_getLengthUnit());
    }

    private async Task ReadAndDisplayVariableAsync(
        string paramKey,
        string configParamName,
        WinFormsControl textBox,
        WinFormsControl unitLabel)
    {
        // The slot assignment must come back as a byte. Null, any other type, or the code 0xFB
        // shows double dashes without querying the variable.
        var assignmentValue = await _parameters.ReadAsync(configParamName, true);
        if (assignmentValue is not byte assignmentCode || assignmentCode == 0xFB)
        {
            textBox.Text = "--- ---";
            unitLabel.Text = "--- ---";
            return;
        }
        // The assignment code is translated into the device-variable code that
        // ReadDeviceVariableByCodeAsync sends.
        var deviceVariableCode = HartLevelMonitor.UI.Helpers.HartParameterDefinitions.ToDeviceVarCodeFromAssignment(assignmentCode);
        (string? value, string? unit, byte? unitCode) = await ReadDeviceVariableByCodeAsync(deviceVariableCode);

        // Null here means no connection or an exception. Dash strings from the read pass on and
        // are displayed as returned.
        if (value is null || unit is null)
        {
            textBox.Text = "--- ---";
            unitLabel.Text = "--- ---";
            return;
        }

        // For unit code 251, the label text comes from the parameter's FixedUnit when one is
        // defined.
        if (unitCode.HasValue && unitCode.Value == 251)
        {
            var param = HartLevelMonitor.UI.Helpers.HartParameterDefinitions.GetByDeviceVarCode(deviceVariableCode);
            if (param != null && !string.IsNullOrEmpty(param.FixedUnit))
            {
                unit = param.FixedUnit;
            }
        }

        // Length readings are parsed, converted from the device unit to meters and stored, so they
        // follow the UI unit. Text that does not parse is shown as returned, with the device unit.
        if (unitCode.HasValue && LengthUnitConverter.IsLengthUnit(unitCode.Value))
        {
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var deviceValue))
            {
                var sourceUnit = LengthUnitConverter.GetUnitByCode(unitCode.Value);
                var valueInMeters = LengthUnitConverter.ConvertToMeters(deviceValue, sourceUnit);
                ApplyMeasuredLengthValue(paramKey, valueInMeters, textBox, unitLabel);
            }
            else
            {
                textBox.Text = value;
                unitLabel.Text = unit;
            }
        }
        else
        {
            textBox.Text = value;
            unitLabel.Text = unit;
        }
    }

    private static string FormatUnitString(string? rawUnit)
    {
        if (string.IsNullOrEmpty(rawUnit)) { return rawUnit!; }
        // Known unit words are replaced with Russian abbreviations. "cubic meter" is replaced
        // before "meter", so it becomes "м³".
        return rawUnit
            .Replace("�C", "°C")
            .Replace("�F", "°F")
            .Replace("cubic meter", "м³")
            .Replace("meter", "м")
            .Replace("millimeter", "мм")
            .Replace("centimeter", "см");
    }

    /// <summary>
    /// Searches all descendants and takes the first control with the given name. A missing or
    /// differently typed control throws InvalidOperationException.
    /// </summary>
    private static T FindRequired<T>(WinFormsControl host, string name) where T : WinFormsControl
    {
        var found = host.Controls.Find(name, searchAllChildren: true);
        if (found.Length == 0 || found[0] is not T typed)
        {
            throw new InvalidOperationException($"В панели «Измеренные значения» не найден контрол '{name}' типа {typeof(T).Name}.");
        }
        return typed;
    }
}
