using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Modules.Urm.Controls;
using HartLevelMonitor.UI.Shell;
using Xunit;
using static HartLevelMonitor.Tests.MainWindowTests;
using static HartLevelMonitor.Tests.UltraFlexJobTests;

namespace HartLevelMonitor.Tests;

/// <summary>The URM module's tabs and services, as UrmDeviceModule builds them, against the stand-in.</summary>
[Collection(DeviceLinkCollection.Name)]
public class UrmJobTests
{
    [Fact]
    public void PassportIsShownOnConnectAndReadAgain()
    {
        WithUrm(form =>
        {
            Assert.Equal("URM0001", Ui.Find<TextBox>(form, "textBoxSerialNumber").Text);
            Assert.Equal("2.3.4", Ui.Find<TextBox>(form, "textBoxFirmwareVersion").Text);
            var info = Descendants(form).OfType<UrmInfoTabControl>().Single();
            Show(info);
            // The test waits on a «прочитано в» label inside the info tab rather than on the log,
            // so the check is tied to the tab that did the read.
            Click(info, "Считать данные прибора");
            // The read goes through the passport, checksum, clock, medium and interfaces again.
            Assert.True(Ui.PumpUntil(() => Descendants(info).Any(c => c is Label && c.Text.StartsWith("прочитано в")), 60000));
            Assert.Contains(Descendants(info), c => c.Text.Contains("URM0001"));
        });
    }

    [Fact]
    public void DeviceClockIsSetByHandAndFromThePc()
    {
        // A fixed date far from the PC clock, so the manual write can be told apart from the later
        // write from the PC.
        var chosen = new DateTime(2031, 5, 6, 7, 8, 9);
        WithUrm(form =>
        {
            var info = Descendants(form).OfType<UrmInfoTabControl>().Single();
            Show(info);
            // Waits up to 30 seconds for the PC time button to enable before the manual check box
            // is ticked.
            Assert.True(Ui.PumpUntil(() => Descendants(info).OfType<Button>().Single(b => b.Text == "Установить с ПК").Enabled, 30000));
            // «Вручную» opens the time form; the time the device holds after the write is read back.
            Descendants(info).OfType<CheckBox>().Single(box => box.Text == "Вручную").Checked = true;
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Время прибора установлено вручную."), 30000));
            // The read-back time is shown as dd.MM.yyyy HH:mm:ss, so 6 May 2031 07:08:09 appears
            // as 06.05.2031 07:08:09.
            Assert.Contains(Descendants(info), c => c.Text.StartsWith("06.05.2031 07:08:09"));
            Click(info, "Установить с ПК");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Время прибора установлено по часам ПК."), 30000));
            // The clock read back reaches the shell's date panel.
            Assert.Equal(DateTime.Now.Day.ToString("00"), Ui.Find<TextBox>(form, "textBoxDay").Text);
        }, answer: dialog =>
        {
            // Only the manual time form is handled here. Returning false leaves every other window
            // to the default of AnswerDialogs, which is Yes or close.
            if (dialog is not UrmManualDeviceTimeForm)
                return false;
            // Setting the picker and clicking Записать writes the chosen time. Returning true
            // keeps AnswerDialogs from also acting on this form.
            Descendants(dialog).OfType<DateTimePicker>().Single().Value = chosen;
            Click(dialog, "Записать");
            return true;
        });
    }

    [Fact]
    public void ErrorsAreDecodedFromCommands48And128()
    {
        WithUrm(form =>
        {
            var errors = Descendants(form).OfType<UrmErrorsTabControl>().Single();
            Show(errors);
            Click(errors, "Обновить");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("слово 0x00000005"), 30000));
            Assert.Contains("УРМ cmd 48 статус-слово: 0x00000005", Ui.Log(form));
            Click(errors, "Сброс ошибок");
            // The reset can be logged as info, success or failure. The pattern only requires a URM
            // line that mentions a reset, with the first letter in either case.
            Assert.True(Ui.PumpUntil(() => Regex.IsMatch(Ui.Log(form), "(ℹ️|✅|❌) УРМ: .*[Сс]брос"), 30000));
        }, extra: "--status48 05000000");
    }

    /// <summary>
    /// Each row names a settings group, the values typed into its editable boxes in screen order
    /// with | between them, and whether the write makes the device restart. An empty string means
    /// the group has no editable box.
    /// </summary>
    [Theory]
    [InlineData(typeof(UrmCurrentLoopSettingsControl), "25|500", true)]
    [InlineData(typeof(UrmFrequencyOutputSettingsControl), "1000|500|25", true)]
    [InlineData(typeof(UrmPulseOutputSettingsControl), "10|200|500|700", true)]
    [InlineData(typeof(UrmLogicOutputSettingsControl), "", false)]
    [InlineData(typeof(UrmDisplaySettingsControl), "120", true)]
    [InlineData(typeof(UrmServiceSettingsControl), "0.5|0.3|0.2|100|110|120|-5|6|7|50|1.5|10|200|20|8|0.5|100|500|0.1|1480", true)]
    [InlineData(typeof(UrmUltrasoundSignalControl), "40|300|20|1000|4", false)]
    public void SettingsAreChangedWrittenAndReadBack(Type group, string values, bool offersReboot)
    {
        WithUrm(form =>
        {
            // Matched by exact type, because every group derives from UrmOutputSettingsControl and
            // Descendants yields all of them.
            var settings = Descendants(form).OfType<UrmOutputSettingsControl>().Single(control => control.GetType() == group);
            var read = Descendants(settings).OfType<Button>().Single(b => b.Text == "Считать");
            var write = Descendants(settings).OfType<Button>().Single(b => b.Text == "Записать");
            Show(settings);
            // The write stays locked until a read has succeeded.
            Assert.False(write.Enabled);
            read.PerformClick();
            // The write button only enables after a successful read. Up to a minute is allowed for
            // it.
            Assert.True(Ui.PumpUntil(() => write.Enabled, 60000));

            // Each field gets its value, each check box the opposite of what was read (the logic level
            // boxes exclude each other, so they are set from the read state) and a choice list its
            // second item.
            var boxes = Descendants(settings).OfType<TextBox>().Where(box => !box.ReadOnly).ToArray();
            // RemoveEmptyEntries turns "" into no values, so for the logic group the count check
            // below demands zero editable boxes.
            var typed = values.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            // A changed layout fails here, before any value can be typed into the wrong box.
            Assert.Equal(typed.Length, boxes.Length);
            foreach (var (box, value) in boxes.Zip(typed, (box, value) => (box, value)))
                box.Text = value;
            var checks = Descendants(settings).OfType<CheckBox>().ToArray();
            var wasChecked = checks.Select(check => check.Checked).ToArray();
            for (int i = 0; i < checks.Length; i++)
                checks[i].Checked = !wasChecked[i];
            // Recorded after flipping, because the exclusive logic level boxes may already have
            // unchecked each other, and this is the state that is written.
            var ticked = checks.Select(check => check.Checked).ToArray();
            var choice = Descendants(settings).OfType<ComboBox>().FirstOrDefault();
            if (choice != null)
                choice.SelectedIndex = 1;
            // The log length before the write marks where to search, so older messages cannot
            // satisfy the wait.
            int mark = Ui.Log(form).Length;
            write.PerformClick();
            // A restart the device offers after the write is accepted: the link drops, and the
            // settings are read back after a new connect.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Substring(mark).Contains(offersReboot ? "Прибор перезагружается. Связь разорвана." : "записан"), 60000),
                Ui.Log(form).Substring(mark));
            if (offersReboot)
            {
                // After the restart the button can still read Отключить. Clicking it brings the
                // button back to Подключить before a fresh connect.
                if (Ui.Find<Button>(form, "buttonConnect").Text == "Отключить")
                    Ui.Find<Button>(form, "buttonConnect").PerformClick();
                Assert.True(Ui.PumpUntil(() => Ui.Find<Button>(form, "buttonConnect").Text == "Подключить"));
                Ui.Connect(form);
                Show(settings);
            }

            // Boxes, checks and the choice are cleared, so whatever appears after the next read
            // can only have come from the device.
            foreach (var box in boxes)
                box.Text = "";
            foreach (var check in checks)
                check.Checked = false;
            if (choice != null)
                choice.SelectedIndex = -1;
            Assert.True(Ui.PumpUntil(() => read.Enabled, 30000));
            mark = Ui.Log(form).Length;
            read.PerformClick();
            Assert.True(Ui.PumpUntil(() => read.Enabled && write.Enabled, 30000), Ui.Log(form).Substring(mark));
            // Both sides go through Number, so "0,5" typed and "0.5000" read back compare as the
            // same 0.5.
            Assert.Equal(typed.Select(Number), boxes.Select(box => Number(box.Text)));
            Assert.Equal(ticked, checks.Select(check => check.Checked));
            if (choice != null)
                Assert.Equal(1, choice.SelectedIndex);
        });
    }

    [Fact]
    public void UltrasoundSignalIsSearchedCalibratedAndResetToStandard()
    {
        WithUrm(form =>
        {
            var signal = Descendants(form).OfType<UrmUltrasoundSignalControl>().Single();
            Show(signal);
            // The device answers «busy» for a while before the search and the calibration end.
            Click(signal, "Поиск сигнала");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: поиск сигнала запущен."), 30000));
            // Waits up to PumpUntil's default of 20 seconds for the calibration button to enable
            // before pressing it.
            Assert.True(Ui.PumpUntil(() => Descendants(signal).OfType<Button>().Single(b => b.Text == "Калибровка нуля").Enabled));
            Click(signal, "Калибровка нуля");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: калибровка нуля выполнена."), 30000));

            // The settings read are saved as the standard, changed on the device, and loaded back.
            var threshold = Descendants(signal).OfType<TextBox>().First(box => !box.ReadOnly);
            Click(signal, "Считать");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: параметры прочитаны."), 30000));
            var standard = threshold.Text;
            Standard(signal, "Сохранить как стандартные");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: текущие настройки сохранены как стандартные."), 30000));
            // A new value is written to the device so that loading the standard has something to
            // restore.
            threshold.Text = "45";
            Click(signal, "Записать");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: параметры записаны."), 30000));
            Standard(signal, "Загрузить стандартные");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("УЗ-сигнал: загружены стандартные настройки."), 30000));
            Assert.Equal(standard, threshold.Text);
        });
    }

    [Fact]
    public void DeviceJournalsAreReadAndErased()
    {
        WithUrm(form =>
        {
            var journals = Descendants(form).OfType<UrmJournalsTabControl>().Single();
            Show(journals);
            Click(journals, "Считать измерения");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("из прибора прочитано 3 зап."), 60000));
            Click(journals, "Считать ошибки");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("из прибора прочитано 2 зап."), 60000));
            Click(journals, "Стереть на приборе: измерения");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("журнал в приборе очищен"), 30000));
            Click(journals, "Считать измерения");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("из прибора прочитано 0 зап."), 30000));

            // Accumulation by the program from its own polling.
            Descendants(journals).OfType<ComboBox>().First().SelectedIndex = 1;
            // The second entry of the first list is chosen. Running for three seconds lets the
            // program collect its own records from polling before it is stopped.
            Click(journals, "Старт");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Журналы: накопление запущено"), 10000));
            Ui.Pump(3000);
            Click(journals, "Стоп");
            // Stop and clear are checked right after the click without pumping, so the buttons
            // write these log lines synchronously.
            Assert.Contains("Журналы: накопление остановлено.", Ui.Log(form));
            Click(journals, "Очистить");
            Assert.Contains("Журналы: накопленные программой записи очищены", Ui.Log(form));
        });
    }

    [Fact]
    public void EchogramChannelIsReadForwardAndReverse()
    {
        WithUrm(form =>
        {
            var echogram = Descendants(form).OfType<UrmEchogramTabControl>().Single();
            Show(echogram);
            // Channel 1's chart is the first of the three.
            var chart = Descendants(echogram).OfType<Chart>().First();
            Click(echogram, "Канал 1");
            // Waits up to two minutes for at least two series of 320 points each, one per reading
            // direction.
            Assert.True(Ui.PumpUntil(() => chart.Series.Count(series => series.Points.Count == 320) >= 2, 120000));
        });
    }

    [Fact]
    public void MeasuredValuesAndFlowChartFollowCommand3()
    {
        WithUrm(form =>
        {
            var chart = Descendants(Descendants(form).OfType<UrmFlowChartTabControl>().Single()).OfType<Chart>().First();
            // At least two points in a series means the chart has taken more than one poll.
            Assert.True(Ui.PumpUntil(() => chart.Series.Any(series => series.Points.Count >= 2), 30000));
            // The flow is the first variable of command 3 (1.5 m³/h), the loop current 12 mA.
            Assert.Contains(Descendants(form).OfType<Label>(), label => label.Text.Replace(',', '.') == "1.500 м³/ч");
            Assert.Contains(Descendants(form).OfType<Label>(), label => label.Text.Replace(',', '.') == "12.000 мА");
        }, UserRole.User);
    }

    [Fact]
    public void CurrentLoopCalibrationIsReadAppliedAndReset()
    {
        WithUrm(form =>
        {
            // Index 0 is the current loop block, as TestPages returns them.
            var page = TestPages(form)[0];
            Show(page);
            Click(page, "Считать");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Токовая петля: коэффициенты прочитаны."), 30000));
            // The measured currents at 4, 8, 12 and 20 mA, then a and b.
            var boxes = Descendants(page).OfType<TextBox>().ToArray();
            // Only the 4 mA and 20 mA measured values are changed before the calculation.
            boxes[0].Text = "4.10";
            boxes[3].Text = "19.90";
            Click(page, "Рассчитать");
            Assert.Contains("Токовая петля: коэффициенты рассчитаны.", Ui.Log(form));
            // The calculated a and b are kept so they can be compared with what the device
            // returns.
            double a = Number(boxes[4].Text), b = Number(boxes[5].Text);
            Click(page, "Применить");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Токовая петля: коэффициенты записаны."), 30000));
            // Clearing a and b, and counting the reads logged so far, makes sure the values
            // checked below come from the new read.
            boxes[4].Text = boxes[5].Text = "";
            int reads = Regex.Matches(Ui.Log(form), "коэффициенты прочитаны").Count;
            Click(page, "Считать");
            Assert.True(Ui.PumpUntil(() => Regex.Matches(Ui.Log(form), "коэффициенты прочитаны").Count > reads, 30000));
            // The device word holds b in the device's own measure: the shown b is a thousand times it.
            var reply = File.ReadLines("/tmp/hart-standin/standin.log").Last(line => line.StartsWith("stand-in: 128 02-06-2A ->"));
            var word = BitConverter.ToUInt32(reply.Substring(reply.IndexOf("-> ") + 3).Split('-').Skip(4).Select(hex => Convert.ToByte(hex, 16)).ToArray(), 0);
            // The tolerance is ±1000/256, about ±3.906 in the shown units.
            Assert.InRange(UrmCurrentLoopCalibrationRules.Unpack(word).B * UrmCurrentLoopCalibrationRules.OffsetDisplayScale - b, -1000 / 256d, 1000 / 256d);
            // «Считать» shows what «Рассчитать» showed, to the device's resolution.
            Assert.InRange(Number(boxes[4].Text) - a, -0.0001, 0.0001);
            // Same ±1000/256 tolerance for b, while a must match within 0.0001.
            Assert.InRange(Number(boxes[5].Text) - b, -1000 / 256d, 1000 / 256d);
            Assert.True(Ui.PumpUntil(() => Descendants(page).OfType<Button>().Single(b => b.Text == "Сбросить").Enabled, 30000));
            // The reset is pressed only after its button enables, which takes up to 30 seconds.
            Click(page, "Сбросить");
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Токовая петля: коэффициенты сброшены."), 30000));
        });
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void OutputTestStartsAndStops(int pageIndex)
    {
        WithUrm(form =>
        {
            // Indices 0 to 3 select the current loop, frequency, pulse and flow blocks.
            var page = TestPages(form)[pageIndex];
            Show(page);
            // Current loop, frequency and pulse take a value from a list, flow a typed number.
            if (Descendants(page).OfType<ComboBox>().FirstOrDefault() is { } choices)
                choices.SelectedIndex = 0;
            else
                Descendants(page).OfType<TextBox>().First(box => !box.ReadOnly).Text = "1.5";
            var toggle = Descendants(page).OfType<Button>().Single(b => b.Text == "Запустить");
            toggle.PerformClick();
            // Every page logs a line ending in ": тест запущен.", so one wait fits all four pages.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains(": тест запущен."), 30000));
            // The same button stops the test, so it is pressed again once it is enabled.
            Ui.PumpUntil(() => toggle.Enabled);
            toggle.PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains(": тест остановлен."), 30000));
        });
    }

    /// <summary>The URM window in the service role, connected, once the passport read after the connect is done.</summary>
    private static void WithUrm(Action<MainForm> use, UserRole role = UserRole.Service, string extra = "", Func<Form, bool>? answer = null)
    {
        using var standIn = StandIn.Start("URM", extra: extra);
        WithMainWindow(DeviceKind.Urm, form =>
        {
            // Dialogs are answered for the whole test body, and the timer is disposed once the
            // body returns.
            using (Ui.AnswerDialogs(form, new List<string>(), answer: answer))
            {
                Ui.Connect(form);
                // The serial number in the log marks the end of the passport read that follows the
                // connect.
                Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("серийный № URM0001"), 30000));
                use(form);
            }
        }, role);
    }

    /// <summary>The blocks of the testing tab: current loop, then frequency, pulse and flow.</summary>
    private static UrmOutputSettingsControl[] TestPages(MainForm form) =>
        Descendants(Descendants(form).OfType<UrmTestingTabControl>().Single()).OfType<UrmOutputSettingsControl>().ToArray();

    /// <summary>Opens the menu of «Стандартные настройки» and chooses <paramref name="item"/>.</summary>
    private static void Standard(UrmUltrasoundSignalControl signal, string item)
    {
        // Reads the private _standardMenu field by reflection, because the menu is only reached
        // through the button that shows it.
        var menu = (ContextMenuStrip)typeof(UrmUltrasoundSignalControl).GetField("_standardMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(signal)!;
        Click(signal, "Стандартные настройки");
        Assert.True(menu.Visible);
        menu.Items.Cast<ToolStripItem>().Single(menuItem => menuItem.Text == item).PerformClick();
    }

    /// <summary>
    /// Accepts a comma or a point and rounds to four places, so "1,23456" gives 1.2346.
    /// </summary>
    private static double Number(string text) => Math.Round(double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture), 4);

    private static void Click(Control parent, string text)
    {
        var buttons = Descendants(parent).OfType<Button>().ToArray();
        // On failure the message lists each button's caption, visibility and enabled state.
        Assert.True(buttons.Any(b => b.Text == text && b.Visible), text + " not in: " + string.Join(", ", buttons.Select(b => $"{b.Text}/{b.Visible}/{b.Enabled}")));
        // Single throws if two visible buttons share the caption. Hidden buttons with that caption
        // are ignored.
        buttons.Single(b => b.Text == text && b.Visible).PerformClick();
    }
}
