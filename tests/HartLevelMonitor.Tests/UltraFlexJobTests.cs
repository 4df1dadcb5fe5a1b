using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;
using HartLevelMonitor.UI.Shell;
using Xunit;
using static HartLevelMonitor.Tests.MainWindowTests;

namespace HartLevelMonitor.Tests;

/// <summary>The UltraFlex1300 module's tabs, as the module builds them, against the stand-in.</summary>
[Collection(DeviceLinkCollection.Name)]
public class UltraFlexJobTests
{
    [Fact]
    public void EchogramIsReadDrawnAndSaved()
    {
        var shown = new List<string>();
        // The GUID makes the path unique to this run, so the File.Exists wait below can only be
        // met by this test's save.
        var file = Path.Combine(Path.GetTempPath(), $"echogram_{Guid.NewGuid():N}.jpg");
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--sv 2.0");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            // Descendants walks the whole control tree. Single fails the test if the module built
            // no graph tab or more than one.
            var graph = Descendants(form).OfType<GraphTabControl>().Single();
            var chart = Descendants(graph).OfType<Chart>().Single();
            Show(graph);
            var loaded = false;
            // The handler is attached before the click, so a load that finishes during the first
            // pump still sets the flag.
            graph.ChartDataLoaded += (_, _) => loaded = true;

            var read = Descendants(graph).OfType<Button>().Single(b => b.Text == "Читать");
            Assert.True(graph.IsInteractionAvailable());
            Assert.True(read.Enabled);
            read.PerformClick();
            // On a timeout the message is the last 1500 characters of the log. Math.Max keeps the
            // Substring start at zero when the log is shorter than that.
            Assert.True(Ui.PumpUntil(() => loaded, 30000), Ui.Log(form).Substring(Math.Max(0, Ui.Log(form).Length - 1500)));
            Assert.Equal(200, chart.Series["echo"].Points.Count);
            // The surface peak P2 stands at the distance the device reports (SV = 2 m).
            Assert.Equal(2.0, chart.Series["peaks"].Points[1].XValue, 2);

            // AnswerDialogs types the path into the save dialog and presses Save. Disposing the
            // returned timer at the end of the block stops the answering.
            using (Ui.AnswerDialogs(form, shown, file))
            {
                Descendants(graph).OfType<Button>().Single(b => b.Text == "Сохранить").PerformClick();
                // This uses PumpUntil's default 20-second limit.
                Assert.True(Ui.PumpUntil(() => File.Exists(file)));
            }
            Assert.True(new FileInfo(file).Length > 0);
        });
        File.Delete(file);
    }

    [Fact]
    public void MeasuredValuesPanelShowsTheDevicesValues()
    {
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--pv 1.5 --current 12.5");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            Ui.Find<Button>(form, "btnStartMeasurements").PerformClick();
            // PV (1.5 in unit 45, metres) is shown in the chosen length unit; the loop current as it is.
            Assert.True(Ui.PumpUntil(() => Ui.Find<TextBox>(form, "textBoxQV").Text != "---" && Ui.Find<Button>(form, "btnStartMeasurements").Enabled));
            // Replacing ',' with '.' makes the check independent of the culture's decimal
            // separator.
            Assert.Equal("1.500", Ui.Find<TextBox>(form, "textBoxPV").Text.Replace(',', '.'));
            Assert.Equal("12.500", Ui.Find<TextBox>(form, "textBoxCurrentOutput").Text.Replace(',', '.'));
            Assert.Equal("м", Ui.Find<Label>(form, "labelPVUnit").Text);
            Assert.DoesNotContain("---", Ui.Find<TextBox>(form, "textBoxSV").Text);
        });
    }

    [Fact]
    public void BasicSettingIsWrittenAndReadBack()
    {
        WithUltraFlex(form =>
        {
            var basic = Descendants(form).OfType<BasicSettingsTabControl>().Single();
            // The value is typed as 7.25 and shown after the read with three decimals, 7.250.
            RoundTrip(form, basic, "Высота емкости (H):", "7.25", "7.250");
        });
    }

    [Fact]
    public void AdditionalSettingIsWrittenAndReadBack()
    {
        WithUltraFlex(form =>
        {
            var additional = Descendants(form).OfType<AdditionalSettingsTabControl>().Single();
            // The same write and read cycle is run on the additional tab: 2.5 is shown back as
            // 2.500.
            RoundTrip(form, additional, "Отн. диэл. верх. жидкости:", "2.5", "2.500");
        });
    }

    [Fact]
    public void CalibrationWritesDistanceTrimsTheCurrentAndTunesTheNearZone()
    {
        // This window opens with the Service role; the service tabs are picked below by their
        // parent page names.
        WithUltraFlex(form =>
        {
            // The tabs are in tree order. The first one holds the distance-calibration row, which
            // reads back with six decimals.
            var tabs = Descendants(form).OfType<CalibrationTabControl>().ToArray();
            RoundTrip(form, tabs[0], "Калибровка дистанции - смещение начальной точки", "0.125", "0.125000");

            // Several CalibrationTabControl instances exist, so each is told apart by the name of
            // the page that holds it.
            var current = tabs.Single(tab => tab.Parent!.Name == "tabPageServiceCurrentCalibration");
            // Each command waits until the log shows the value echoed with three decimals, for
            // example 4 as 4.000 mA.
            Command(form, current, "Задать выходной ток:", "4", "Выходной ток задан: 4.000 мА");
            Command(form, current, "Измеренный ток 4 мА:", "4.02", "Trim DAC Zero выполнена: 4.020 мА");
            Command(form, current, "Измеренный ток 20 мА:", "19.9", "Trim DAC Gain выполнена: 19.900 мА");

            var nearZone = tabs.Single(tab => tab.Parent!.Name == "tabPageServiceNearZoneSettings");
            // Row returns the caption first, so tune[1] is the first cell to its right, a ComboBox
            // here.
            var tune = Row(nearZone, "Автонастройка таблицы подавления");
            Show(nearZone);
            ((ComboBox)tune[1]).SelectedIndex = 0;
            Click(form, tune, "Записать", () => Ui.Log(form).Contains("Trim Near Zone (Настройка) выполнена успешно"));
            // A negative point is read back as typed, -5, with no decimals.
            RoundTrip(form, nearZone, "Точка №3", "-5", "-5");
        }, UserRole.Service);
    }

    [Fact]
    public void CurrentOutputTestSetsReadsAndStopsTheCurrent()
    {
        WithUltraFlex(form =>
        {
            var test = Descendants(form).OfType<CurrentOutputTestTabControl>().Single();
            Show(test);
            var buttons = Descendants(test).OfType<Button>().ToArray();
            var boxes = Descendants(test).OfType<TextBox>().ToArray();
            buttons.Single(b => b.Text == "Начать тест").PerformClick();
            // The end-test button becomes enabled once test mode is on, so this wait shows the
            // start has finished.
            Assert.True(Ui.PumpUntil(() => buttons.Single(b => b.Text == "Завершить тест").Enabled));

            // The boxes are in tree order: boxes[0] takes the current to set and boxes[1] shows
            // the current read back.
            boxes[0].Text = "8";
            buttons.Single(b => b.Text == "Записать").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Задан токовый выход: 8.000 мА")));
            buttons.Single(b => b.Text == "Читать").PerformClick();
            Assert.True(Ui.PumpUntil(() => boxes[1].Text == "8.000"));

            buttons.Single(b => b.Text == "Завершить тест").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Режим тестирования токового выхода ВЫКЛЮЧЕН")));
            buttons.Single(b => b.Text == "Читать").PerformClick();
            // After the test ends, the read is expected to show 12.000 rather than the 8 mA set
            // during the test.
            Assert.True(Ui.PumpUntil(() => boxes[1].Text == "12.000"));
        });
    }

    [Fact]
    public void DiagnosticsRunsTheSelfTestAndReadsTheStatus()
    {
        WithUltraFlex(form =>
        {
            var diagnostics = Descendants(form).OfType<DiagnosticsTabControl>().Single();
            Show(diagnostics);
            Ui.Find<Button>(diagnostics, "buttonRunDiagnostics").PerformClick();
            var text = Ui.Find<TextBox>(diagnostics, "textBoxDiagnostics");
            // If the wait fails, the message is the diagnostics text so far.
            Assert.True(Ui.PumpUntil(() => text.Text.Contains("Диагностика завершена")), text.Text);
            Assert.Contains("Самодиагностика пройдена успешно", text.Text);
            Assert.Contains("Операционный статус: OK", text.Text);
        }, UserRole.Service);
    }

    [Fact]
    public void DisplayMaskIsReadChangedAndWritten()
    {
        WithUltraFlex(form =>
        {
            var display = Descendants(form).OfType<DisplayTabControl>().Single();
            Show(display);
            var list = Descendants(display).OfType<CheckedListBox>().Single();
            var read = Descendants(display).OfType<Button>().Single(b => b.Text == "Читать");
            read.PerformClick();
            // The stand-in starts with bit 0 of byte 0 set: item 8 of the list.
            Assert.True(Ui.PumpUntil(() => list.CheckedIndices.Count == 1));
            Assert.True(list.GetItemChecked(8));

            // Item 0 is checked in addition to item 8, which came from the device, so the mask
            // written has two bits set.
            list.SetItemChecked(0, true);
            Descendants(display).OfType<Button>().Single(b => b.Text == "Записать").PerformClick();
            // The write reads the mask back itself; then the list is cleared and read again.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Проверка выполнена успешно")));
            list.SetItemChecked(0, false);
            // Both items are cleared, so the later count of two can only come from the read.
            list.SetItemChecked(8, false);
            // The result is not asserted; the wait only lets the read button come back before it
            // is clicked.
            Ui.PumpUntil(() => read.Enabled);
            read.PerformClick();
            Assert.True(Ui.PumpUntil(() => list.CheckedIndices.Count == 2));
            Assert.True(list.GetItemChecked(0) && list.GetItemChecked(8));
        });
    }

    [Fact]
    public void TrendCollectsPointsUntilStopped()
    {
        // File dialogs in this test are answered with this path; the CSV is checked after the
        // window has closed.
        var file = Path.Combine(Path.GetTempPath(), $"trend_{Guid.NewGuid():N}.csv");
        WithUltraFlex(form =>
        {
            var trend = Descendants(form).OfType<TrendTabControl>().Single();
            var chart = Descendants(trend).OfType<Chart>().Single();
            Show(trend);
            Descendants(trend).OfType<Button>().Single(b => b.Text == "Старт").PerformClick();
            Assert.True(Ui.PumpUntil(() => chart.Series[0].Points.Count >= 2));
            Descendants(trend).OfType<Button>().Single(b => b.Text == "Стоп").PerformClick();
            // The count is taken only after 300 ms of pumping, so a point that lands just after
            // the stop click does not fail the comparison below.
            Ui.Pump(300);
            int points = chart.Series[0].Points.Count;
            // 2.5 seconds with no new point shows that collection has stopped.
            Ui.Pump(2500);
            Assert.Equal(points, chart.Series[0].Points.Count);
        }, file: file);
        // At least three lines are expected, which leaves room for a header and the two points or
        // more collected before the stop.
        Assert.True(File.ReadAllLines(file).Length >= 3);
        File.Delete(file);
    }

    [Fact]
    public void MonitorFillsTheTableEachIntervalUntilStopped()
    {
        WithUltraFlex(form =>
        {
            var monitor = Descendants(form).OfType<MonitorTabControl>().Single();
            Show(monitor);
            var table = Descendants(monitor).OfType<DataGridView>().Single();
            var buttons = Descendants(monitor).OfType<Button>().ToArray();
            var averaging = Descendants(monitor).OfType<CheckBox>().Single();
            // Averaging is switched off before the start; the assertion below checks that the
            // tab's property follows the box.
            averaging.Checked = false;
            buttons.Single(b => b.Text == "Старт").PerformClick();
            Assert.True(Ui.PumpUntil(() => table.Rows.Count >= 2));
            // The time, then one column a checked parameter.
            Assert.Equal(1 + Descendants(monitor).OfType<CheckedListBox>().Single().CheckedItems.Count, table.Columns.Count);
            Assert.False(monitor.IsAveragingEnabled);
            buttons.Single(b => b.Text == "Стоп").PerformClick();
            int rows = table.Rows.Count;
            Ui.Pump(2500);
            // No new row after 2.5 seconds shows that the stop held.
            Assert.Equal(rows, table.Rows.Count);
            buttons.Single(b => b.Text == "Сброс").PerformClick();
            // The reset is checked without pumping, so clearing the table happens within the click
            // itself.
            Assert.Equal(0, table.Rows.Count);
            averaging.Checked = true;
            Assert.True(monitor.IsAveragingEnabled);
        });
    }

    [Fact]
    public void ConfigurationFilesAreListedLoadedImportedAndReloaded()
    {
        var imported = Path.Combine(Path.GetTempPath(), $"copy_{Guid.NewGuid():N}.DCF");
        // A copy of the shipped DCF under a unique name gives the import a file the list does not
        // yet hold.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "ru_original.DCF"), imported);
        WithUltraFlex(form =>
        {
            var configuration = Descendants(form).OfType<ConfigurationTabControl>().Single();
            Show(configuration);
            var list = Descendants(configuration).OfType<ListBox>().Single();
            Click(configuration, "Обновить список");
            Assert.Contains("ru_original.DCF", list.Items.Cast<string>());

            // Import opens a file dialog, which is answered with the copy's path given to
            // WithUltraFlex below.
            Click(configuration, "Импорт…");
            Assert.True(Ui.PumpUntil(() => list.Items.Contains(Path.GetFileName(imported))));
            list.SelectedItem = Path.GetFileName(imported);
            Click(configuration, "Загрузить");
            // Loading is asserted without pumping, so its log line is written within the click.
            Assert.Contains($"Загружена конфигурация {Path.GetFileName(imported)}", Ui.Log(form));
            Click(configuration, "Перезагрузить");
            Assert.Contains("Конфигурация перезагружена", Ui.Log(form));

            // Loading the shipped file again leaves it as the loaded configuration when the window
            // closes.
            list.SelectedItem = "ru_original.DCF";
            Click(configuration, "Загрузить");
        }, UserRole.Service, imported);
        File.Delete(imported);
        // Import put a second copy into the Config folder next to the test binaries, so both
        // copies are removed.
        File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", Path.GetFileName(imported)));
    }

    [Fact]
    public void EchogramThresholdsAreWrittenReadAndReset()
    {
        WithUltraFlex(form =>
        {
            var graph = Descendants(form).OfType<GraphTabControl>().Single();
            Show(graph);
            var boxes = Descendants(graph).OfType<NumericUpDown>().ToArray();
            // boxes[1] holds T2; the value 42 differs from the default of 40, so the two reads
            // below can be told apart.
            boxes[1].Value = 42;
            Click(graph, "Записать");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Пороги T1–T4 записаны")));
            // Zero is set before each read, so the value found afterwards must come from the
            // device.
            boxes[1].Value = 0;
            Click(graph, "Читать пороги");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Пороги T1–T4 прочитаны")));
            Assert.Equal(42, boxes[1].Value);

            // «Сброс» writes the DCF defaults (T2 = 40).
            Click(graph, "Сброс");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Пороги T1–T4 сброшены")));
            boxes[1].Value = 0;
            Click(graph, "Читать пороги");
            // The first read's log line is still there, so Contains would already hold; two
            // matches mark the second read.
            Assert.True(Ui.PumpUntil(() => Regex.Matches(Ui.Log(form), "Пороги T1–T4 прочитаны").Count == 2));
            Assert.Equal(40, boxes[1].Value);
        });
    }

    [Fact]
    public void VolumeTableIsWrittenAndReadBackWithinItsRowLimit()
    {
        WithUltraFlex(form =>
        {
            var volume = Descendants(form).OfType<VolumeTabControl>().Single();
            Show(volume);
            var read = Descendants(volume).OfType<Button>().Single(b => b.Text == "Читать");
            var write = Descendants(volume).OfType<Button>().Single(b => b.Text == "Записать");
            var size = (TextBox)Row(volume, "Размер таблицы:")[1];
            var table = Descendants(volume).OfType<DataGridView>().Single();
            read.PerformClick();
            // The stand-in holds a strapping table (type 0) of two rows.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Строка 1:") && read.Enabled && write.Enabled));
            Assert.Equal("2", size.Text);

            size.Text = "3";
            table.Rows[2].Cells["Level"].Value = "5";
            table.Rows[2].Cells["Volume"].Value = "20";
            write.PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Все 3 точек таблицы записаны")));
            // The level is set to 0 so that the read must bring back 5.
            table.Rows[2].Cells["Level"].Value = "0";
            Ui.PumpUntil(() => read.Enabled);
            read.PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Строка 2: Level=5")));
            Assert.Equal("3", size.Text);
            Assert.Equal("5", table.Rows[2].Cells["Level"].Value);
            // The volume comes back with three decimals, while the level is shown as 5.
            Assert.Equal("20.000", table.Rows[2].Cells["Volume"].Value);

            // A size above ten writes ten rows, the most the table holds.
            size.Text = "12";
            Ui.PumpUntil(() => write.Enabled);
            write.PerformClick();
            // The log counts ten points written, although the size box says 12.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Все 10 точек таблицы записаны")));

            // Geometry is typed in the display unit (mm) and reaches the device in its own (m); a
            // read shows the device's unit again.
            Descendants(Descendants(form).OfType<BasicSettingsTabControl>().Single()).OfType<ComboBox>()
                .Single(c => c.Items.Contains("мм")).SelectedItem = "мм";
            ((ComboBox)Row(volume, "Тип резервуара:")[1]).SelectedIndex = 1;
            var height = (TextBox)Row(volume, "Высота резервуара:")[1];
            height.Text = "2000";
            ((TextBox)Row(volume, "Диаметр резервуара:")[1]).Text = "1000";
            Ui.PumpUntil(() => write.Enabled);
            write.PerformClick();
            // 2000 mm and 1000 mm reach the device as 2.000 m and 1.000 m.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Height=2.000, Diameter=1.000 записаны")));
            height.Text = "";
            Ui.PumpUntil(() => read.Enabled);
            read.PerformClick();
            // The read fills the height in the device's unit, metres, not in the display's mm.
            Assert.True(Ui.PumpUntil(() => height.Text == "2.000"));
        });
    }

    [Fact]
    public void DeviceMemoryIsReadWrittenExportedAndImported()
    {
        var file = Path.Combine(Path.GetTempPath(), $"memory_{Guid.NewGuid():N}.txt");
        WithUltraFlex(form =>
        {
            var memory = Descendants(form).OfType<DeviceMemoryTabControl>().Single();
            Show(memory);
            var grid = Ui.Find<DataGridView>(memory, "dataGridViewMemory");
            var readAll = Ui.Find<Button>(memory, "buttonReadMemory");
            readAll.PerformClick();
            // Reading the whole memory gets 60 seconds, and the grid must hold more than 100 rows
            // with the button enabled again.
            Assert.True(Ui.PumpUntil(() => grid.Rows.Count > 100 && readAll.Enabled, 60000));

            // Filling the grid checks no row, so the write below sends only the row checked here.
            Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => r.Cells["Selected"].Value is true);
            // The row is found by its Name cell. Single fails the test if the name is missing or
            // appears twice.
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == "Время демпфирования");
            row.Cells["Selected"].Value = true;
            row.Cells["Value"].Value = "2.5";
            Ui.Find<Button>(memory, "buttonWriteSelected").PerformClick();
            // The log must report exactly one success and no errors, which shows only the checked
            // row was written.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Запись выбранных параметров завершена: 1 успешно, 0 ошибок")));
            row.Cells["Value"].Value = "";
            Ui.Find<Button>(memory, "buttonReadSelected").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Чтение выбранных параметров завершено: 1 успешно, 0 ошибок")));
            // StartsWith accepts extra decimal digits in the value read back. The comma is
            // replaced to avoid culture differences.
            Assert.StartsWith("2.5", grid.Rows.Cast<DataGridViewRow>()
                .Single(r => (string)r.Cells["Name"].Value == "Время демпфирования").Cells["Value"].Value?.ToString()?.Replace(',', '.'));

            // Export's save dialog is answered with the temporary path, so the file appears there.
            Ui.Find<Button>(memory, "buttonExportMemory").PerformClick();
            Assert.True(Ui.PumpUntil(() => File.Exists(file) && new FileInfo(file).Length > 0));
            Assert.Contains("Время демпфирования", File.ReadAllText(file));
            // Import's open dialog is answered with the same path, and the log line names it.
            Ui.Find<Button>(memory, "buttonImportMemory").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains($"Импорт данных из файла: {file}")));
        }, UserRole.Service, file);
        File.Delete(file);
    }

    /// <summary>The UltraFlex1300 window, connected to the stand-in playing it.</summary>
    /// <remarks>Its message boxes are answered throughout, file dialogs with <paramref name="file"/>.</remarks>
    private static void WithUltraFlex(Action<MainForm> use, UserRole role = UserRole.User, string? file = null)
    {
        using var standIn = StandIn.Start("UltraFlex1300");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            // Dialogs are answered only after the connection is made; the list of their texts is
            // not used afterwards.
            using (Ui.AnswerDialogs(form, new List<string>(), file))
                use(form);
        }, role);
    }

    /// <summary>
    /// A parameter row as a user works it: read, type a value, write, clear the field, read again
    /// and compare.
    /// </summary>
    private static void RoundTrip(MainForm form, Control tab, string label, string value, string expected)
    {
        var row = Row(tab, label);
        // The field is the first TextBox or ComboBox to the right of the caption; a second
        // parameter in the same grid row comes after it.
        var field = row.First(c => c is TextBox or ComboBox);
        Show(tab);
        // The first read waits until the field is filled, so the device has answered and the
        // button is enabled again before the write.
        Click(form, row, "Читать", () => field.Text != "");
        field.Text = value;
        // The write waits only for its button to come back; its result is judged by the second
        // read.
        Click(form, row, "Записать", () => true);
        // The field is cleared, so the second read's wait can only be met by the device's value.
        field.Text = "";
        Click(form, row, "Читать", () => field.Text != "");
        Assert.Equal(expected, field.Text.Replace(',', '.'));
    }

    /// <summary>A command row: a value and its button; <paramref name="logged"/> is what the log then shows.</summary>
    private static void Command(MainForm form, Control tab, string label, string value, string logged)
    {
        var row = Row(tab, label);
        Show(tab);
        // A command row holds a single TextBox; Single fails the test if it has none or more than
        // one.
        row.OfType<TextBox>().Single().Text = value;
        Click(form, row, "Записать", () => Ui.Log(form).Contains(logged));
    }

    /// <summary>Clicks the row's button and waits until it is enabled again and <paramref name="done"/> holds.</summary>
    private static void Click(MainForm form, Control[] row, string text, Func<bool> done)
    {
        var button = row.OfType<Button>().Single(b => b.Text == text);
        // An operation started earlier may still hold the button disabled, so the click waits for
        // it first.
        Assert.True(Ui.PumpUntil(() => button.Enabled), text + " is disabled");
        button.PerformClick();
        // On failure the message is the last 800 characters of the log, and Math.Max keeps the
        // Substring start at zero.
        Assert.True(Ui.PumpUntil(() => button.Enabled && done()), Ui.Log(form).Substring(Math.Max(0, Ui.Log(form).Length - 800)));
    }

    /// <summary>
    /// This overload does not wait. Callers either pump afterwards or assert results the click
    /// produces by itself.
    /// </summary>
    private static void Click(Control parent, string text) =>
        Descendants(parent).OfType<Button>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// The caption <paramref name="label"/> and the cells to its right up to the next caption (a grid
    /// row may hold two parameters), left to right.
    /// </summary>
    internal static Control[] Row(Control tab, string label)
    {
        // Only captions inside a TableLayoutPanel count, and the first match in tree order is
        // taken when a text repeats.
        var caption = Descendants(tab).First(c => c.Text == label && c.Parent is TableLayoutPanel);
        var grid = (TableLayoutPanel)caption.Parent!;
        int row = grid.GetRow(caption), column = grid.GetColumn(caption);
        var right = grid.Controls.Cast<Control>()
            .Where(c => grid.GetRow(c) == row && grid.GetColumn(c) > column).OrderBy(grid.GetColumn)
            .TakeWhile(c => c.GetType() != caption.GetType() || Equals(c.Tag, "UnitLabel"));
        return new[] { caption }.Concat(right).ToArray();
    }

    /// <summary>Selects every tab page on the way to the control, as a user opening it would.</summary>
    internal static void Show(Control control)
    {
        // The walk goes from the control up to the form, selecting each page in its TabControl, so
        // nested tabs are all opened.
        for (var parent = control.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is TabPage page && page.Parent is TabControl tabs)
                tabs.SelectedTab = page;
        }
        // Pumping once lets the controls handle their tab changes before the caller acts.
        Application.DoEvents();
    }

    /// <summary>
    /// Depth first, with each control listed before its own children, so First and ToArray follow
    /// the tree's order.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
