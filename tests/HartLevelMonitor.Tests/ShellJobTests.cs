using System.IO;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Shell;
using Xunit;
using static HartLevelMonitor.Tests.MainWindowTests;

namespace HartLevelMonitor.Tests;

/// <summary>The main window's own jobs against the device stand-in.</summary>
[Collection(DeviceLinkCollection.Name)]
public class ShellJobTests
{
    [Fact]
    public void ConnectFillsDeviceInfoAndDisconnects()
    {
        // The serial number passed on the command line must come back through the connect; the
        // firmware 1.5 is expected without being set.
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--serial 0042");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Assert.Contains(StandIn.Port, Ui.Find<ComboBox>(form, "comboBoxComPorts").Items.Cast<object>().Select(item => item.ToString()));
            Ui.Connect(form);
            Assert.Equal("Отключить", Ui.Find<Button>(form, "buttonConnect").Text);
            // The result of PumpUntil is ignored here, so a timeout is reported by the next
            // assertion together with the box's actual text.
            Ui.PumpUntil(() => Ui.Find<TextBox>(form, "textBoxSerialNumber").Text.EndsWith("0042"));
            Assert.EndsWith("0042", Ui.Find<TextBox>(form, "textBoxSerialNumber").Text);
            Assert.Equal("1.5", Ui.Find<TextBox>(form, "textBoxFirmwareVersion").Text);
            Assert.Contains("Нет активных флагов", Ui.Find<TextBox>(form, "textBoxStatusLog").Text);

            // The same button disconnects once its text reads «Отключить».
            Ui.Find<Button>(form, "buttonConnect").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Find<Button>(form, "buttonConnect").Text == "Подключить"));
        });
    }

    [Fact]
    public void ScanFindsTheDeviceAtAnotherPollingAddress()
    {
        using var standIn = StandIn.Start("UltraFlex1300", poll: 1);
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            // The window asks at 0 with scanning on, while the device answers only at 1.
            Ui.Connect(form, pollingAddress: 0, scan: true);
            Assert.Contains("HART подключение установлено успешно", Ui.Log(form));
            // The address box then shows the address the device answers at.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Адрес HART прочитан: 1")));
            // The address list is indexed by polling address, so index 1 is address 1.
            Assert.Equal(1, Ui.Find<ComboBox>(form, "comboBoxHartAddress").SelectedIndex);
        });
    }

    [Fact]
    public void DeviceOfAnotherKindIsReportedAndSilenceShowsHelp()
    {
        // One list gathers the dialogs of both windows below; the final checks only need each text
        // to appear somewhere in it.
        var shown = new List<string>();
        using (StandIn.Start("URM"))
        {
            // A URM on the line while the UltraFlex1300 window connects is logged as a mismatch.
            WithMainWindow(DeviceKind.UltraFlex1300, form =>
            {
                using (Ui.AnswerDialogs(form, shown))
                    Ui.Connect(form);
                Assert.Contains("прибор не соответствует выбранному", Ui.Log(form));
            });
        }

        using (StandIn.Start("UltraFlex1300", poll: 0))
        {
            WithMainWindow(DeviceKind.UltraFlex1300, form =>
            {
                // Asking at 3 without a scan reaches nothing, so the connection never comes up and
                // the button keeps «Подключить».
                using (Ui.AnswerDialogs(form, shown))
                    Ui.Connect(form, pollingAddress: 3);
                Assert.Equal("Подключить", Ui.Find<Button>(form, "buttonConnect").Text);
            });
        }

        // Between them, the two connects raised a warning and the no-link help.
        Assert.Contains(shown, text => text.StartsWith("Предупреждение"));
        Assert.Contains(shown, text => text.StartsWith("Нет связи с прибором"));
    }

    [Fact]
    public void SendsACommandByNumberAndRefusesOtherText()
    {
        using var standIn = StandIn.Start("UltraFlex1300");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            var command = Ui.Find<TextBox>(form, "textBoxCommand");
            // The command box is enabled once connected.
            Assert.True(command.Enabled);
            command.Text = "1";
            Ui.Find<Button>(form, "buttonSendCommand").PerformClick();
            // The log shows the reply's data bytes in hex.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Данные ответа: 2D 3F C0 00 00")));

            // 256 does not fit a frame's single command byte, and the window refuses it with a log
            // line.
            command.Text = "256";
            Ui.Find<Button>(form, "buttonSendCommand").PerformClick();
            Assert.Contains("Некорректный номер команды", Ui.Log(form));
        });
    }
}

[Collection(DeviceLinkCollection.Name)]
public class ShellSettingsJobTests
{
    [Theory]
    [InlineData(DeviceKind.UltraFlex1300, "UltraFlex1300")]
    [InlineData(DeviceKind.Urm, "URM")]
    public void WritesThePollingAddressAndReadsItBack(DeviceKind kind, string standInDevice)
    {
        var shown = new List<string>();
        using var standIn = StandIn.Start(standInDevice);
        WithMainWindow(kind, form =>
        {
            Ui.Connect(form);
            var address = Ui.Find<ComboBox>(form, "comboBoxHartAddress");
            using (Ui.AnswerDialogs(form, shown))
            {
                // Index 5 writes polling address 5; index 0 is set before the read so that only
                // the read can bring the list back to 5.
                address.SelectedIndex = 5;
                Ui.Find<Button>(form, "buttonWriteHartAddress").PerformClick();
                Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Адрес HART записан: 5")));
                address.SelectedIndex = 0;
                Ui.Find<Button>(form, "buttonReadHartAddress").PerformClick();
                Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Адрес HART прочитан: 5")));
            }
            Assert.Equal(5, address.SelectedIndex);
        });
    }

    [Theory]
    [InlineData(DeviceKind.UltraFlex1300, "UltraFlex1300")]
    [InlineData(DeviceKind.Urm, "URM")]
    public void WritesTheDeviceDateAndReadsItBack(DeviceKind kind, string standInDevice)
    {
        using var standIn = StandIn.Start(standInDevice);
        WithMainWindow(kind, form =>
        {
            Ui.Connect(form);
            // The URM module fills the panel from its clock once connected.
            Assert.True(Ui.PumpUntil(() => kind != DeviceKind.Urm || Ui.Find<TextBox>(form, "textBoxYear").Text != "XX", 30000));
            Ui.Find<TextBox>(form, "textBoxDay").Text = "24";
            Ui.Find<TextBox>(form, "textBoxMonth").Text = "12";
            // The year is two digits, and the log shows the date as day, month and year.
            Ui.Find<TextBox>(form, "textBoxYear").Text = "26";
            Ui.Find<Button>(form, "btnDateWrite").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Дата прибора записана: 24.12.26")));
            // The day is spoiled first, so the read alone must put 24 back.
            Ui.Find<TextBox>(form, "textBoxDay").Text = "XX";
            Ui.Find<Button>(form, "btnDateRead").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Дата прибора: 24.12.26")));
            Assert.Equal("24", Ui.Find<TextBox>(form, "textBoxDay").Text);
        });
    }

    [Fact]
    public void ServiceRoleNeedsItsPasswordAndOpensTheServiceTabs()
    {
        var shown = new List<string>();
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            var role = Ui.Find<ComboBox>(form, "comboBoxUser");
            var password = Ui.Find<TextBox>(form, "textBoxPassword");
            using (Ui.AnswerDialogs(form, shown))
            {
                // Index 1 is the service role; a wrong password raises an error dialog and leaves
                // the service tab hidden.
                role.SelectedIndex = 1;
                password.Text = "wrong";
                Ui.Find<Button>(form, "btnUserOk").PerformClick();
                Ui.Pump(300);
            }
            Assert.Contains(shown, text => text.StartsWith("Ошибка"));
            Assert.DoesNotContain(Tabs(form), page => page.Name == "tabPageService");

            // With the accepted password the service tab appears.
            role.SelectedIndex = 1;
            password.Text = "SERVICE_PASSWORD_PLACEHOLDER";
            Ui.Find<Button>(form, "btnUserOk").PerformClick();
            Assert.Contains(Tabs(form), page => page.Name == "tabPageService");

            // Index 0 returns to the user role without a password and removes the tab again.
            role.SelectedIndex = 0;
            Ui.Find<Button>(form, "btnUserOk").PerformClick();
            Assert.DoesNotContain(Tabs(form), page => page.Name == "tabPageService");
        });
    }
}

/// <summary>
/// Information jobs: the status log, the menus and the extended device info.
/// </summary>
[Collection(DeviceLinkCollection.Name)]
public class ShellInfoJobTests
{
    [Fact]
    public void StatusLogShowsTheStatusBitsAndTheModuleErrors()
    {
        // 0x41 sets the HART field device status bits for configuration changed (0x40) and primary
        // variable out of limits (0x01); the error option 8001 sets the bits the log names as the
        // two module errors.
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--device-status 41 --errors 8001");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            var log = Ui.Find<TextBox>(form, "textBoxStatusLog");
            // Clearing first makes the checks see only what this read writes, not text left by the
            // connect.
            log.Clear();
            Ui.Find<Button>(form, "btnReadStatusLog").PerformClick();
            Assert.True(Ui.PumpUntil(() => log.Text.Contains("Статус: Ошибка конфигурации")));
            Assert.Contains("Статус прибора: 0x41", log.Text);
            Assert.Contains("Первичная переменная вне диапазона", log.Text);
            Assert.Contains("Конфигурация изменена", log.Text);
            Assert.Contains("Статус: Ошибка ОЗУ", log.Text);
        });
    }

    [Fact]
    public void MenusOpenHelpAboutAndLanguage()
    {
        var shown = new List<string>();
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            // All walks the menu tree depth first, so an item on any submenu level can be found by
            // name.
            IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection items) =>
                items.OfType<ToolStripMenuItem>().SelectMany(item => new[] { item }.Concat(All(item.DropDownItems)));
            ToolStripMenuItem Item(string name) =>
                All(Ui.Find<MenuStrip>(form, "menuStripMain").Items).Single(item => item.Name == name);

            Item("referenceToolStripMenuItem").PerformClick();
            Ui.Pump(300);
            // Help opens as a separate form that the test finds among the open forms after
            // pumping, so it has to be closed here.
            var help = Application.OpenForms.OfType<HartLevelMonitor.UI.Forms.HelpForm>().Single();
            Assert.Equal("Справка", help.Text);
            help.Close();

            using (Ui.AnswerDialogs(form, shown))
            {
                Item("aboutToolStripMenuItem").PerformClick();
                // With no connection made in this test, the read-parameters item answers with
                // «Чтение недоступно».
                Item("requestTabParametersToolStripMenuItem").PerformClick();
            }
            Assert.Contains(shown, text => text.StartsWith("О программе"));
            Assert.Contains(shown, text => text.StartsWith("Чтение недоступно"));

            Item("languageRussianToolStripMenuItem").PerformClick();
            Assert.True(Item("languageRussianToolStripMenuItem").Checked);
        });
    }

    [Fact]
    public void ExtendedDeviceInfoOpensAndWhatIsWrittenIsReadBack()
    {
        var shown = new List<string>();
        using var standIn = StandIn.Start("URM");
        WithMainWindow(DeviceKind.Urm, form =>
        {
            Ui.Connect(form);
            using (Ui.AnswerDialogs(form, shown))
            {
                Ui.Find<Button>(form, "btnExtendedDeviceInfo").PerformClick();
                // Pumping keeps the window processing messages so the dialog can appear and be
                // answered before the window closes.
                Ui.Pump(500);
            }
        });
        Assert.Contains(shown, text => text.StartsWith("Расширенная информация об устройстве"));

        // Off the window's thread: its synchronization context would wait for this very thread.
        Task.Run(async () =>
        {
            // This connection is opened after the window has closed and goes to the device through
            // the driver alone.
            var (driver, address) = await StandIn.ConnectAsync();
            using (driver)
            {
                // The service gets the address through a delegate, here the one found on connect.
                var service = new HartLevelMonitor.UI.Services.HartExtendedDeviceInfoService(driver, () => address);
                Assert.True((await service.WriteMessageAsync("LEVEL TEST")).Success);
                // The year is passed and compared as the raw 126.
                Assert.True((await service.WriteTagDescriptorDateAsync("TANK1", "DESCRIPTOR", 24, 12, 126)).Success);
                Assert.True((await service.WriteLongTagAsync("Long tag of the test")).Success);
                Assert.True((await service.WriteFinalAssemblyNumberAsync(123456)).Success);

                var info = (await service.ReadAllAsync())!;
                // Text fields are compared trimmed, so any padding in the fields read back doesn't
                // matter.
                Assert.Equal("LEVEL TEST", info.Message.Trim());
                Assert.Equal("TANK1", info.Tag.Trim());
                Assert.Equal("DESCRIPTOR", info.Descriptor.Trim());
                Assert.Equal((24, 12, 126), (info.Day, info.Month, info.Year));
                Assert.Equal("Long tag of the test", info.LongTag.Trim());
                Assert.Equal(123456u, info.FinalAssemblyRaw);
            }
        }).GetAwaiter().GetResult();
    }
}

/// <summary>
/// Configuration jobs: read, save to a JSON file, edit it, load it and write it back, plus the
/// UltraBuoy's refusal.
/// </summary>
[Collection(DeviceLinkCollection.Name)]
public class ShellConfigurationJobTests
{
    [Fact]
    public void ReadsSavesLoadsAndWritesTheConfiguration()
    {
        var shown = new List<string>();
        // A unique name keeps runs apart; the same path is handed to the answered file dialogs.
        var file = Path.Combine(Path.GetTempPath(), $"config_{Guid.NewGuid():N}.json");
        using var standIn = StandIn.Start("UltraFlex1300");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            using var dialogs = Ui.AnswerDialogs(form, shown, file);
            Ui.Find<Button>(form, "btnReadConfig").PerformClick();
            // The save button becomes enabled only when the read has finished, with up to 60
            // seconds allowed.
            Assert.True(Ui.PumpUntil(() => Ui.Find<Button>(form, "btnSaveConfig").Enabled, 60000));
            // The read ends with a second pass for the snapshot: wait until the line is quiet.
            Ui.PumpUntilQuiet(form);
            // The file then says the polling address is 7; loading it and writing it sends that.
            SaveEditLoadAndWrite(form, shown, file, "Адрес HART", "7");
            Ui.Find<Button>(form, "buttonReadHartAddress").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Адрес HART прочитан: 7")));
        });
        // The file is deleted only after the window has closed.
        File.Delete(file);
    }

    [Fact]
    public void UrmPassportConfigurationIsSavedLoadedAndWritten()
    {
        var shown = new List<string>();
        var file = Path.Combine(Path.GetTempPath(), $"config_{Guid.NewGuid():N}.json");
        using var standIn = StandIn.Start("URM");
        WithMainWindow(DeviceKind.Urm, form =>
        {
            // Dialogs are answered from before the connect here, so any raised by the URM module
            // while connecting are recorded too.
            using var dialogs = Ui.AnswerDialogs(form, shown, file);
            Ui.Connect(form);
            // The log line with the serial number marks the module's connect reads as done before
            // the configuration read starts.
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("серийный №"), 30000));
            Ui.Find<Button>(form, "btnReadConfig").PerformClick();
            // On timeout the failure message lists the dialogs seen so far.
            Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Чтение завершено")), 60000), string.Join("\n", shown));
            SaveEditLoadAndWrite(form, shown, file, "Message", "HELLO URM");

            // Read from the device again and save: the file holds what was written.
            shown.Clear();
            // With the list cleared and the file gone, the next «Чтение завершено» and «Готово»
            // can only come from this second pass, and the file only from this save.
            File.Delete(file);
            Ui.Find<Button>(form, "btnReadConfig").PerformClick();
            Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Чтение завершено")), 60000));
            Ui.Find<Button>(form, "btnSaveConfig").PerformClick();
            Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Готово"))));
        }, UserRole.Service);
        // The file is read off the window's thread, after the window has closed.
        var saved = Task.Run(() => HartLevelMonitor.Core.Config.DeviceConfigSerializer.LoadAsync(file)).GetAwaiter().GetResult()!;
        // HELLO URM here shows that the message reached the device and came back on the fresh
        // read.
        Assert.Equal("HELLO URM", saved.Parameters.Single(p => p.Name == "Message").Value.Trim());
        File.Delete(file);
    }

    /// <summary>
    /// «Сохранить на диск», one parameter of the file changed as a user editing it would, then
    /// «Загрузить с диска» and «Записать в устройство».
    /// </summary>
    private static void SaveEditLoadAndWrite(MainForm form, List<string> shown, string file, string name, string value)
    {
        // The checks match by prefix against everything in shown, so a «Готово» left in the list
        // from an earlier save would already satisfy them.
        Ui.Find<Button>(form, "btnSaveConfig").PerformClick();
        Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Готово"))), string.Join("\n", shown));
        // Off the window's thread: its synchronization context would wait for this very thread.
        Task.Run(async () =>
        {
            var snapshot = (await HartLevelMonitor.Core.Config.DeviceConfigSerializer.LoadAsync(file))!;
            // If no parameter has the name, FindIndex gives -1 and the indexer below throws,
            // failing the test.
            var index = snapshot.Parameters.FindIndex(p => p.Name == name);
            // The with expression copies the parameter with only its value changed, keeping its
            // name and type.
            snapshot.Parameters[index] = snapshot.Parameters[index] with { Value = value };
            await HartLevelMonitor.Core.Config.DeviceConfigSerializer.SaveAsync(snapshot, file);
        }).GetAwaiter().GetResult();
        // Loading first puts the edited file's values into the window, and the write then sends
        // them to the device.
        Ui.Find<Button>(form, "btnLoadConfig").PerformClick();
        Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Загрузка завершена"))), string.Join("\n", shown));
        Ui.Find<Button>(form, "btnWriteConfig").PerformClick();
        Assert.True(Ui.PumpUntil(() => shown.Any(text => text.StartsWith("Запись завершена")), 60000), string.Join("\n", shown));
    }

    [Fact]
    public void UltraBuoySaysItsParameterMapIsNotSet()
    {
        var shown = new List<string>();
        WithMainWindow(DeviceKind.UltraBuoy, form =>
        {
            using (Ui.AnswerDialogs(form, shown))
            {
                Ui.Find<Button>(form, "btnSaveConfig").PerformClick();
                Ui.Find<Button>(form, "btnLoadConfig").PerformClick();
                Ui.Pump(300);
            }
        });
        // Each button raises its own «Недоступно» dialog, two in all.
        Assert.Equal(2, shown.Count(text => text.StartsWith("Недоступно")));
    }
}
