using HartLevelMonitor.Core.Devices;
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
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--serial 0042");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Assert.Contains(StandIn.Port, Ui.Find<ComboBox>(form, "comboBoxComPorts").Items.Cast<object>().Select(item => item.ToString()));
            Ui.Connect(form);
            Assert.Equal("Отключить", Ui.Find<Button>(form, "buttonConnect").Text);
            Ui.PumpUntil(() => Ui.Find<TextBox>(form, "textBoxSerialNumber").Text.EndsWith("0042"));
            Assert.EndsWith("0042", Ui.Find<TextBox>(form, "textBoxSerialNumber").Text);
            Assert.Equal("1.5", Ui.Find<TextBox>(form, "textBoxFirmwareVersion").Text);
            Assert.Contains("Нет активных флагов", Ui.Find<TextBox>(form, "textBoxStatusLog").Text);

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
            Ui.Connect(form, pollingAddress: 0, scan: true);
            Assert.Contains("HART подключение установлено успешно", Ui.Log(form));
        });
    }

    [Fact]
    public void DeviceOfAnotherKindIsReportedAndSilenceShowsHelp()
    {
        var shown = new List<string>();
        using (StandIn.Start("URM"))
        {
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
                using (Ui.AnswerDialogs(form, shown))
                    Ui.Connect(form, pollingAddress: 3);
                Assert.Equal("Подключить", Ui.Find<Button>(form, "buttonConnect").Text);
            });
        }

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
            Assert.True(command.Enabled);
            command.Text = "1";
            Ui.Find<Button>(form, "buttonSendCommand").PerformClick();
            Assert.True(Ui.PumpUntil(() => Ui.Log(form).Contains("Данные ответа: 2D 3F C0 00 00")));

            command.Text = "256";
            Ui.Find<Button>(form, "buttonSendCommand").PerformClick();
            Assert.Contains("Некорректный номер команды", Ui.Log(form));
        });
    }
}
