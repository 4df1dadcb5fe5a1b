/*
 * Sends a HART command chosen by number to the connected device and writes the outcome to the log.
 * The send button is registered as a read button, so BaseTabControl enables it whenever a
 * connection exists. It is disabled while a send is pending, and RefreshButtonStates restores it
 * afterwards.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

/// <summary>
/// «Команды устройства»: отправка команды HART по номеру и ответ в журнале, тем же вызовом
/// драйвера, что и поле команды на вкладке «Подключение».
/// </summary>
public class CommandsTabControl : BaseTabControl
{
    private TextBox _textBoxCommand = null!;
    private Button _buttonSend = null!;

    public CommandsTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
    {
        Initialize(hartDriver, deviceAddress);
    }

    protected override void CreateUI()
    {
        Dock = DockStyle.Fill;
        Padding = DpiPadding(10);

        var layout = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Font = AppTheme.GroupBoxContent };
        layout.Controls.Add(new Label { Text = "Команда (0-255):", AutoSize = true, Margin = DpiPadding(3, 8, 3, 3) });
        _textBoxCommand = new TextBox { Width = Dpi(80) };
        _buttonSend = new Button { Text = "Отправить", Font = AppTheme.Button, Size = DpiSize(110, 28) };
        _buttonSend.Click += async (_, _) => await SendAsync();
        layout.Controls.Add(_textBoxCommand);
        layout.Controls.Add(_buttonSend);
        Controls.Add(layout);
        ReadButtons.Add(_buttonSend);
    }

    private async Task SendAsync()
    {
        if (!IsInteractionAvailable())
        {
            AppendLog("Устройство не подключено");
            return;
        }

        // The trimmed text must parse as a byte: "300", "-1" and empty text are refused before
        // anything is sent.
        if (!byte.TryParse(_textBoxCommand.Text.Trim(), out byte commandNumber))
        {
            AppendLog("Некорректный номер команды. Введите число от 0 до 255");
            return;
        }

        // Disabled so that a second click cannot start another send while this one is awaited.
        _buttonSend.Enabled = false;
        try
        {
            // The number is cast straight to HartCommand, so numbers with no named member are
            // still sent.
            var response = await HartDriver!.SendCommandAsync((HartCommand)commandNumber, DeviceAddress!);
            // There are three outcomes: no reply, a device error, or success. On success the data
            // bytes are joined with spaces, so {0x01, 0xA2} prints as "01 A2", and the data part
            // is left out when there are no bytes.
            if (response is null)
                AppendLog($"Нет ответа на команду #{commandNumber}");
            else if (!response.IsSuccess)
                AppendLog($"Команда #{commandNumber} завершилась с ошибкой: {response.GetErrorDescription()}");
            else
                AppendLog($"Команда #{commandNumber} выполнена успешно"
                    + (response.Data.Length > 0 ? $", данные: {BitConverter.ToString(response.Data).Replace("-", " ")}" : ""));
        }
        catch (Exception ex)
        {
            // Exceptions are only logged, so a failed send never leaves the handler.
            AppendLog($"Ошибка отправки команды: {ex.Message}");
        }
        finally
        {
            // Restores the button according to the current connection rather than simply
            // re-enabling it.
            RefreshButtonStates();
        }
    }
}
