/*
 * Builds the connection tab, runs the device date panel, converts configuration snapshot values
 * and routes the main menu clicks. Reading and writing the date takes one of two routes: a URM
 * module goes through its passport and device clock, and any other module reads and writes
 * separate day, month and year parameters from the loaded DCF. Snapshot values are stored as
 * invariant text and parsed back into the DCF type. One ProcessSnapshotAsync pass then either
 * writes them to the device or hands each one to the tab that claims the parameter.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Config;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Forms;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm;
using HartLevelMonitor.UI.Modules.Urm.Services;
using HartLevelMonitor.UI.Services;
using System.Globalization;

namespace HartLevelMonitor;

/// <summary>The «Подключение» tab, the date panel, the snapshot helpers and the menu handlers.</summary>
public partial class MainForm
{
    private Button buttonReadHartAddress = null!;
    private Button buttonWriteHartAddress = null!;

    /// <summary>
    /// The same test the tabs use: the driver reports a connection and a device address is known.
    /// </summary>
    private bool IsInteractionAvailable() => _hartDriver?.IsConnected == true && _deviceAddress != null;

    /// <summary>Every page of the control and of the tab controls nested in its pages, depth first.</summary>
    private static IEnumerable<TabPage> EnumerateAllTabPages(TabControl tabControl)
    {
        // Depth first: each page is yielded before the pages of any tab controls inside it.
        foreach (TabPage page in tabControl.TabPages)
        {
            yield return page;
            foreach (var nested in NestedTabControls(page).SelectMany(EnumerateAllTabPages))
                yield return nested;
        }
    }

    /// <summary>
    /// Stops descending at the first TabControl on each branch, because EnumerateAllTabPages
    /// reaches that control's own pages and anything nested in them.
    /// </summary>
    private static IEnumerable<TabControl> NestedTabControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is TabControl tabs)
                yield return tabs;
            else
                foreach (var nested in NestedTabControls(child))
                    yield return nested;
        }
    }

    /// <summary>
    /// The index equals the polling address because the combo lists 0 to 15 in order, and no
    /// selection (index -1) falls back to address 0.
    /// </summary>
    private byte GetSelectedPollingAddress() => (byte)Math.Max(0, _comboBoxHartAddress.SelectedIndex);

    private bool IsScanHartAddressesEnabled() => _checkBoxScanHartAddresses.Checked;

    /// <summary>
    /// The text names the port and the polling address that were tried, so the user can see which
    /// setting to change.
    /// </summary>
    private void ShowHartConnectionFailedHelp(string portName, byte pollingAddress)
    {
        MessageBox.Show(
            $"Прибор не ответил на {portName} (адрес опроса {pollingAddress}).\n\n" +
            "• Проверьте питание прибора и петлю 4-20 мА с нагрузкой 250 Ом;\n" +
            "• проверьте HART-модем и выбранный COM-порт;\n" +
            "• выберите адрес опроса прибора или включите «Перебор адресов».",
            "Нет связи с прибором",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>Builds the connection tab from the form's controls and wires its buttons.</summary>
    private void CreateSettingsPanelInTab(TabPage tabPage)
    {
        // The address combo and the scan check box are created here, so any code that reads the
        // selected address or the scan flag must run after this method.
        _comboBoxHartAddress = new ComboBox { Name = "comboBoxHartAddress", DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi(60) };
        // Items are "0" to "15" in index order, which GetSelectedPollingAddress relies on.
        _comboBoxHartAddress.Items.AddRange(Enumerable.Range(0, 16).Select(i => (object)i.ToString(CultureInfo.InvariantCulture)).ToArray());
        _comboBoxHartAddress.SelectedIndex = 0;
        _checkBoxScanHartAddresses = new CheckBox { Name = "checkBoxScanHartAddresses", Text = "Перебор адресов", AutoSize = true, Margin = new Padding(Dpi(8), Dpi(6), 0, 0) };
        buttonReadHartAddress = new Button { Name = "buttonReadHartAddress", Text = "Читать", AutoSize = true };
        buttonWriteHartAddress = new Button { Name = "buttonWriteHartAddress", Text = "Записать", AutoSize = true };

        // The tab has five rows: port controls, HART address, manual command, the log caption and
        // the log itself.
        settingsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi(8)) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The last row takes all the remaining height, so the log box stretches to fill the tab.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(Row(labelComPort, comboBoxComPorts, buttonRefreshPorts, buttonConnect), 0, 0);
        layout.Controls.Add(Row(new Label { Text = "Адрес HART:", AutoSize = true }, _comboBoxHartAddress,
            buttonReadHartAddress, buttonWriteHartAddress, _checkBoxScanHartAddresses), 0, 1);
        layout.Controls.Add(Row(labelCommand, textBoxCommand, buttonSendCommand), 0, 2);
        layout.Controls.Add(labelLog, 0, 3);
        textBoxLog.Dock = DockStyle.Fill;
        layout.Controls.Add(textBoxLog, 0, 4);
        settingsPanel.Controls.Add(layout);
        tabPage.Controls.Add(settingsPanel);

        buttonConnect.Click += ButtonConnect_Click;
        buttonRefreshPorts.Click += ButtonRefreshPorts_Click;
        buttonSendCommand.Click += OnSendCommandClick;
        buttonReadHartAddress.Click += OnReadHartAddressClick;
        buttonWriteHartAddress.Click += OnWriteHartAddressClick;
        // The port list is filled only after the buttons are wired.
        LoadAvailableComPorts();
    }

    /// <summary>
    /// Each control's Anchor and Margin are overwritten, so a margin set before the call is
    /// replaced by 3,3,6,3, including the scan check box's DPI margin.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        foreach (var control in controls)
        {
            control.Anchor = AnchorStyles.Left;
            control.Margin = new Padding(3, 3, 6, 3);
            row.Controls.Add(control);
        }
        return row;
    }

    private async Task OnReadDateClickAsync()
    {
        if (!CanUseDeviceDate("Чтение недоступно"))
            return;

        // A URM module takes its date from the passport's device clock and never reaches the DCF
        // parameters below. If the read fails, the boxes keep their old text.
        if (IsHartPassport())
        {
            // URM: the date of the device clock, read with the passport.
            var passport = await ((UrmDeviceModule)_deviceModule).DeviceData.ReadPassportAsync();
            if (passport.Success)
                SetDeviceDate(passport.Value!.DeviceTime);
            // The log reads the boxes after SetDeviceDate, so it shows the date in the form that
            // method wrote it.
            AppendLog(passport.Success ? $"✅ Дата прибора: {textBoxDay.Text}.{textBoxMonth.Text}.{textBoxYear.Text}" : $"⚠️ Дата прибора не прочитана: {passport.Message}");
            return;
        }

        // The parts are read one after another. If any part is missing from the DCF, fails to read
        // or is not a byte, all three boxes stay unchanged.
        var day = await ReadDatePartAsync(_dayParameterNames);
        var month = await ReadDatePartAsync(_monthParameterNames);
        var year = await ReadDatePartAsync(_yearParameterNames);
        if (day is null || month is null || year is null)
        {
            AppendLog("⚠️ Дата прибора не прочитана");
            return;
        }

        // Each part is zero-padded to two digits: day 5 becomes "05", and a stored year of 24 is
        // shown as "24".
        textBoxDay.Text = day.Value.ToString("00", CultureInfo.InvariantCulture);
        textBoxMonth.Text = month.Value.ToString("00", CultureInfo.InvariantCulture);
        textBoxYear.Text = year.Value.ToString("00", CultureInfo.InvariantCulture);
        AppendLog($"✅ Дата прибора: {textBoxDay.Text}.{textBoxMonth.Text}.{textBoxYear.Text}");
    }

    private async Task OnWriteDateClickAsync()
    {
        if (!CanUseDeviceDate("Запись недоступна"))
            return;

        // The year box holds two digits, as SetDeviceDate shows it.
        if (!byte.TryParse(textBoxDay.Text, out var day) || !byte.TryParse(textBoxMonth.Text, out var month)
            || !byte.TryParse(textBoxYear.Text, out var year) || year > 99
            || !DateTime.TryParseExact($"{day:00}.{month:00}.{2000 + year}", "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            // Reached when the text is not numeric, the year is above 99, or the day does not
            // exist in that month: 29.02.23 is rejected because 2023 is not a leap year, while
            // 29.02.24 passes.
            MessageBox.Show("Введите дату: день, месяц и две цифры года.", "Некорректная дата", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (IsHartPassport())
        {
            // URM: the clock gets the panel's date and keeps its time of day.
            var deviceData = ((UrmDeviceModule)_deviceModule).DeviceData;
            var passport = await deviceData.ReadPassportAsync();
            // The passport is read first so the clock keeps its time of day: with a device time of
            // 14:30 and a panel date of 05.03.24, the clock is set to 5 March 2024 14:30. If the
            // passport read fails, its result is used as the write result, so its message is the
            // one logged.
            UrmOperationResult written = passport.Success
                ? await deviceData.SetDeviceTimeAsync(new DateTime(2000 + year, month, day) + passport.Value!.DeviceTime.TimeOfDay)
                : passport;
            // Success is reported only when the result carries a DateTime, and the boxes are then
            // filled from the time the write returned.
            if (written is UrmOperationResult<DateTime> { Success: true } clock)
            {
                SetDeviceDate(clock.Value);
                AppendLog($"✅ Дата прибора записана: {textBoxDay.Text}.{textBoxMonth.Text}.{textBoxYear.Text}");
            }
            else
                AppendLog($"❌ Дата прибора не записана: {written.Message}");
            return;
        }

        // The && operators write the day, then the month, then the year, and the first failure
        // stops the rest. A failed month therefore leaves a new day with the old month and year,
        // and this method logs only when all three succeed.
        if (await WriteDatePartAsync(_dayParameterNames, day) && await WriteDatePartAsync(_monthParameterNames, month)
            && await WriteDatePartAsync(_yearParameterNames, year))
        {
            AppendLog($"✅ Дата прибора записана: {day:00}.{month:00}.{year:00}");
        }
    }

    /// <summary>
    /// A placeholder module shows its own notice and returns before the connection is checked.
    /// </summary>
    private bool CanUseDeviceDate(string unavailableTitle)
    {
        if (IsPlaceholderModule())
        {
            ShowParameterMapNotReady();
            return false;
        }

        if (!IsInteractionAvailable())
            MessageBox.Show("Нет подключения к устройству.", unavailableTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Availability is tested again instead of reusing the first result, so the return value
        // reflects the state after the message box closes.
        return IsInteractionAvailable();
    }

    /// <summary>The first of the names that the loaded DCF holds.</summary>
    private static string? FindDateParameter(string[] names) =>
        names.FirstOrDefault(name => ConfigurationManager.CurrentConfiguration.GetMemoryParameter(name) != null);

    /// <summary>
    /// Returns null when no name in the list exists in the current DCF, when the read returns null,
    /// or when TryGetByte rejects the value.
    /// </summary>
    private async Task<byte?> ReadDatePartAsync(string[] names)
    {
        if (FindDateParameter(names) is not { } name)
            return null;
        var value = await ReadBasicParameterAsync(name);
        return value != null && TryGetByte(value, out var part) ? part : null;
    }

    /// <summary>
    /// A missing parameter is logged under the first name in the list, even when the list holds
    /// other names as well.
    /// </summary>
    private async Task<bool> WriteDatePartAsync(string[] names, byte value)
    {
        if (FindDateParameter(names) is not { } name)
        {
            AppendLog($"⚠️ В DCF нет параметра «{names[0]}»");
            return false;
        }
        return await WriteBasicParameterAsync(name, value);
    }

    /// <summary>Snapshot values are kept as invariant text: 1.5 stays "1.5" in every culture.</summary>
    private static string ConvertValueToStringInvariant(object value) =>
        value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString() ?? string.Empty;

    /// <summary>Parses a snapshot value into the type that the DCF gives the parameter.</summary>
    private static bool TryParseSnapshotValue(DeviceMemoryParameter parameter, string text, out object value)
    {
        var invariant = CultureInfo.InvariantCulture;
        bool ok;
        // Type names are matched case-insensitively. An unknown type keeps the text as a string
        // and always succeeds.
        switch (parameter.Type.ToLowerInvariant())
        {
            case "byte":
                // Parsing uses invariant rules: "-1" fails for byte, and "1,5" fails for float
                // because a comma is not the invariant decimal separator.
                ok = byte.TryParse(text, NumberStyles.Integer, invariant, out var b);
                value = b;
                break;
            case "sbyte":
                ok = sbyte.TryParse(text, NumberStyles.Integer, invariant, out var sb);
                value = sb;
                break;
            case "word":
                ok = ushort.TryParse(text, NumberStyles.Integer, invariant, out var w);
                value = w;
                break;
            case "serial":
                ok = uint.TryParse(text, NumberStyles.Integer, invariant, out var serial);
                value = serial;
                break;
            case "float":
                ok = float.TryParse(text, NumberStyles.Float, invariant, out var f);
                value = f;
                break;
            default:
                ok = true;
                value = text;
                break;
        }
        // On failure the value still holds the type's default, 0, so callers must check the return
        // value before using it.
        return ok;
    }

    /// <summary>Writes every snapshot entry to the device.</summary>
    private Task<(int success, int failed)> ApplySnapshotToDeviceAsync(DeviceConfigSnapshot snapshot) =>
        ProcessSnapshotAsync(snapshot, (parameter, value) => WriteBasicParameterAsync(parameter.Name, value));

    /// <summary>Shows every snapshot entry on the tab that holds the parameter; nothing is sent.</summary>
    private Task<(int success, int failed)> ApplySnapshotToUiAsync(DeviceConfigSnapshot snapshot) =>
        ProcessSnapshotAsync(snapshot, (parameter, value) => Task.FromResult(
            EnumerateAllTabPages(tabControlMain)
                .SelectMany(page => page.Controls.OfType<BaseTabControl>())
                .Any(control => control.GetParameterNames()?.Contains(parameter.Name) == true
                    && control.ApplyParameterValue(parameter.Name, value))));

    /// <summary>
    /// Switching tabs refreshes which interaction buttons are enabled.
    /// </summary>
    private void tabControlMain_SelectedIndexChanged(object? sender, EventArgs e) => UpdateInteractionButtonsState();

    /// <summary>
    /// The flag is set before Close, so it is already in place while the form closes; the exit item
    /// leaves it unchanged.
    /// </summary>
    private void changeDeviceToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        SwitchToDeviceSelection = true;
        Close();
    }

    private void exitToolStripMenuItem_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Nothing happens when GetActiveTabForBulkRead finds no tab.
    /// </summary>
    private async void requestTabParametersToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        if (GetActiveTabForBulkRead() is { } tabPage)
            await RequestAllParametersForTabAsync(tabPage);
    }

    private void languageRussianToolStripMenuItem_Click(object? sender, EventArgs e) => SelectLanguage(AppLanguage.Russian);

    private void referenceToolStripMenuItem_Click(object? sender, EventArgs e) => HelpForm.ShowHelp(this);

    private void aboutToolStripMenuItem_Click(object? sender, EventArgs e)
    {
        // The dialog is modal and is disposed once it closes.
        using var about = new AboutForm();
        about.ShowDialog(this);
    }
}
