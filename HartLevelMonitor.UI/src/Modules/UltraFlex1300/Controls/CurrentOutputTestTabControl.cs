/*
 * Builds a tab that drives a device's analog current output through a fixed-current test. The user
 * starts the test with a value (4.0 mA if the box is empty), writes further values while it runs,
 * and stops it by sending 0; a separate button reads back the present current and percent. Each
 * fixed-current change goes through SendFixedCurrentAsync, which encodes the float via
 * FloatToHartBytes and reports failures itself, so callers only check its bool. The flag
 * _testActive is the one piece of shared state, and UpdateButtonsState maps it and the connection
 * check onto the buttons and status label after every handler and base refresh hook.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

/// <summary>
/// Вкладка «Тест токового выхода» (тестирование выхода 4-20 мА)
/// Команды: 40 (FixedCurrentMode), 2 (ReadDynamicVariables)
/// Режим: включить, задать фиксированное значение тока, выключить
/// </summary>
public class CurrentOutputTestTabControl : BaseTabControl
{
    /// <summary>
    /// Holds the current to send: the start value for the test and the value for each later write
    /// while the test runs.
    /// </summary>
    private TextBox? _textBoxSetValue;
    /// <summary>
    /// Shows the current read back from the device; it is made read-only below, so only
    /// OnReadClickAsync fills it.
    /// </summary>
    private TextBox? _textBoxReadValue;

    private Button? _buttonWrite;
    private Button? _buttonRead;
    private Button? _buttonStartTest;
    private Button? _buttonStopTest;

    private Label? _labelStatus;

    /// <summary>
    /// True only after the device accepted a start command and until a stop succeeds, the
    /// connection is lost, or EnsureTestStoppedAsync runs; it gates the Write and Stop buttons.
    /// </summary>
    private bool _testActive;
    /// <summary>
    /// Used as the start current when the set-value box is blank; 4 mA is the bottom of the 4-20 mA
    /// range.
    /// </summary>
    private const float DefaultStartCurrentMa = 4.0f;

    public CurrentOutputTestTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
    {
        Initialize(hartDriver, deviceAddress);
    }

    /// <summary>
    /// Lets the owner check whether the device may still be held at a fixed current, for example
    /// before calling EnsureTestStoppedAsync.
    /// </summary>
    public bool IsTestActive => _testActive;

    protected override void OnInitialized()
    {
        // Called after the base setup so the buttons created in CreateUI get states that match
        // _testActive rather than plain connection availability.
        base.OnInitialized();
        // После инициализации кнопки применяют состояние с учётом режима теста
        UpdateButtonsState();
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        // When interaction is no longer available, the flag is cleared without sending anything,
        // since no command can reach the device; the button and label state then follows from the
        // cleared flag.
        if (!IsInteractionAvailable())
        {
            _testActive = false;
        }
        UpdateButtonsState();
    }

    /// <summary>
    /// При закрытии приложения / размонтировании вкладки убедиться, что тест выключен,
    /// чтобы прибор не остался в режиме фиксированного тока.
    /// </summary>
    public async Task EnsureTestStoppedAsync()
    {
        // With no active test or no link there is nothing to send, so only the local flag and UI
        // are reset.
        if (!_testActive || !IsInteractionAvailable())
        {
            _testActive = false;
            UpdateButtonsState();
            return;
        }

        try
        {
            // Sends 0 mA, the same value the Stop button uses to leave the mode; a failure still
            // shows its message from SendFixedCurrentAsync but is not rethrown here.
            await SendFixedCurrentAsync(0f);
        }
        catch
        {
            // Игнорируем ошибки — приложение уже закрывается
        }
        finally
        {
            // The flag is cleared even if the stop command failed or threw, so after this call the
            // tab always reports the test as off.
            _testActive = false;
            UpdateButtonsState();
        }
    }

    protected override void CreateUI()
    {
        Dock = DockStyle.Fill;
        Padding = DpiPadding(10);

        var groupBox = new GroupBox
        {
            Text = "Тест токового выхода",
            Font = AppTheme.GroupBoxTitle,
            Dock = DockStyle.Fill
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Font = AppTheme.GroupBoxContent,
            ColumnCount = 3,
            RowCount = 5,
            Padding = new Padding(Dpi(8), Dpi(8), Dpi(8), Dpi(8))
        };

        // Three columns: fixed-width label, fixed-width value box, and an auto-sized column for
        // the action button.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(260)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(140)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // The first four rows share this fixed height; the fifth row takes the remaining space
        // with the filler panel.
        int rowH = Dpi(36);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Ряд: Задание токового выхода
        var labelSet = ParameterFieldHelper.CreateParameterLabel("Задать значение токового выхода, мА:", DpiScale);
        labelSet.AutoSize = false;
        labelSet.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        // The helper result is cast to TextBox because the handlers read and write its Text; with
        // these arguments the helper is expected to return a text box, and the cast throws
        // otherwise.
        _textBoxSetValue = (TextBox)ParameterFieldHelper.CreateValueControl(false, null, null, DpiScale);
        _textBoxSetValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _buttonWrite = ParameterFieldHelper.CreateWriteButton(dpiScale: DpiScale);
        _buttonWrite.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // The async lambda keeps the UI thread free while the command runs; exceptions outside
        // SendFixedCurrentAsync's own catch would surface from this void handler.
        _buttonWrite.Click += async (s, e) => await OnWriteClickAsync();

        layout.Controls.Add(labelSet, 0, 0);
        layout.Controls.Add(_textBoxSetValue, 1, 0);
        layout.Controls.Add(_buttonWrite, 2, 0);

        // Ряд: Чтение токового выхода
        var labelRead = ParameterFieldHelper.CreateParameterLabel("Значение токового выхода, мА:", DpiScale);
        labelRead.AutoSize = false;
        labelRead.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        _textBoxReadValue = (TextBox)ParameterFieldHelper.CreateValueControl(false, null, null, DpiScale);
        _textBoxReadValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _textBoxReadValue.ReadOnly = true;

        _buttonRead = ParameterFieldHelper.CreateReadButton(dpiScale: DpiScale);
        _buttonRead.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _buttonRead.Click += async (s, e) => await OnReadClickAsync();
        // Registering the read button in ReadButtons lets the base class manage it with its other
        // read buttons; UpdateButtonsState then overrides its state again.
        ReadButtons.Add(_buttonRead);

        layout.Controls.Add(labelRead, 0, 1);
        layout.Controls.Add(_textBoxReadValue, 1, 1);
        layout.Controls.Add(_buttonRead, 2, 1);

        // Ряд кнопок управления тестом
        var testButtonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, Dpi(8), 0, 0)
        };

        // Start and Stop are plain buttons, not helper-made ones, and only UpdateButtonsState
        // decides which of them is enabled.
        _buttonStartTest = new Button
        {
            Text = "Начать тест",
            Font = AppTheme.Button,
            Width = Dpi(130),
            Height = Dpi(28),
            Margin = new Padding(0, 0, Dpi(8), 0)
        };
        _buttonStartTest.UseVisualStyleBackColor = true;
        _buttonStartTest.FlatStyle = FlatStyle.Standard;
        _buttonStartTest.Click += async (s, e) => await OnStartTestClickAsync();

        _buttonStopTest = new Button
        {
            Text = "Завершить тест",
            Font = AppTheme.Button,
            Width = Dpi(130),
            Height = Dpi(28),
            Margin = new Padding(0, 0, Dpi(8), 0)
        };
        _buttonStopTest.UseVisualStyleBackColor = true;
        _buttonStopTest.FlatStyle = FlatStyle.Standard;
        _buttonStopTest.Click += async (s, e) => await OnStopTestClickAsync();

        testButtonsPanel.Controls.Add(_buttonStartTest);
        testButtonsPanel.Controls.Add(_buttonStopTest);

        layout.Controls.Add(testButtonsPanel, 0, 2);
        // The button panel, status label and filler each span all three columns.
        layout.SetColumnSpan(testButtonsPanel, 3);

        // Индикация текущего режима
        _labelStatus = new Label
        {
            Text = "Режим тестирования: выключен",
            Font = AppTheme.Hint,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = SystemColors.GrayText,
            AutoSize = false,
            Margin = new Padding(0, Dpi(6), 0, 0)
        };
        layout.Controls.Add(_labelStatus, 0, 3);
        layout.SetColumnSpan(_labelStatus, 3);

        // Нижняя панель-заполнитель
        var invokePanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = SystemColors.Control
        };
        layout.Controls.Add(invokePanel, 0, 4);
        layout.SetColumnSpan(invokePanel, 3);

        groupBox.Controls.Add(layout);
        Controls.Add(groupBox);
    }

    /// <summary>
    /// Truth table: disconnected disables everything except nothing; connected with no test enables
    /// Read, Start and the value box; connected with an active test enables Read, Stop, Write and
    /// the value box.
    /// </summary>
    private void UpdateButtonsState()
    {
        var isConnected = IsInteractionAvailable();

        if (_buttonRead != null) _buttonRead.Enabled = isConnected;
        // Start and Stop are mutually exclusive, so at most one of them is enabled at a time.
        if (_buttonStartTest != null) _buttonStartTest.Enabled = isConnected && !_testActive;
        if (_buttonStopTest != null) _buttonStopTest.Enabled = isConnected && _testActive;
        // Write is allowed only inside an active test, matching the guard at the top of
        // OnWriteClickAsync.
        if (_buttonWrite != null) _buttonWrite.Enabled = isConnected && _testActive;
        // The value box stays editable whenever connected so a start value can be typed before the
        // test begins.
        if (_textBoxSetValue != null) _textBoxSetValue.Enabled = isConnected;

        if (_labelStatus != null)
        {
            if (!isConnected)
            {
                _labelStatus.Text = "Устройство не подключено";
                _labelStatus.ForeColor = SystemColors.GrayText;
            }
            else if (_testActive)
            {
                _labelStatus.Text = "Режим тестирования: ВКЛЮЧЕН";
                _labelStatus.ForeColor = Color.DarkRed;
            }
            else
            {
                _labelStatus.Text = "Режим тестирования: выключен";
                _labelStatus.ForeColor = SystemColors.GrayText;
            }
        }
    }

    /// <summary>
    /// Переопределение SetButtonsEnabled: после базовой установки кнопки приводятся
    /// в соответствие с режимом теста через UpdateButtonsState.
    /// </summary>
    public override void SetButtonsEnabled(bool enabled)
    {
        // The base call may enable or disable every button uniformly; the follow-up call reapplies
        // the test-mode rules on top of it.
        base.SetButtonsEnabled(enabled);
        UpdateButtonsState();
    }

    /// <summary>
    /// Переопределение: после перерасчёта доступности кнопки приводятся в соответствие с режимом теста.
    /// </summary>
    protected override void RefreshButtonStates()
    {
        // Same reasoning as SetButtonsEnabled: the base recomputation is corrected to respect
        // _testActive.
        base.RefreshButtonStates();
        UpdateButtonsState();
    }

    /// <summary>
    /// Запуск режима тестирования: команда #40 (FixedCurrentMode)
    /// </summary>
    private async Task OnStartTestClickAsync()
    {
        if (!IsInteractionAvailable())
        {
            MessageBox.Show("Устройство не подключено", "Тест токового выхода",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Значение по умолчанию — минимальный ток 4 мА; если в поле задан другой — используем его
        var startCurrent = DefaultStartCurrentMa;
        // A blank box keeps the 4.0 default; any other text must parse, otherwise the start is
        // refused.
        if (_textBoxSetValue != null && !string.IsNullOrWhiteSpace(_textBoxSetValue.Text))
        {
            if (!TryParseCurrent(_textBoxSetValue.Text, out startCurrent))
            {
                MessageBox.Show("Некорректное значение тока. Ожидается число в мА (например, 4.000 или 12.5).",
                    "Тест токового выхода", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // Disabling Start during the await blocks a second click from sending another start
        // command; the finally restores the proper state either way.
        if (_buttonStartTest != null) _buttonStartTest.Enabled = false;
        try
        {
            if (await SendFixedCurrentAsync(startCurrent))
            {
                // The flag is set only on a successful response, so a rejected or lost start
                // leaves the test off.
                _testActive = true;
                AppendLog($"Режим тестирования токового выхода ВКЛЮЧЁН (заданный ток: {startCurrent:F3} мА)");
                if (_textBoxSetValue != null)
                {
                    // Writes the value back in invariant F3 form, e.g. typed "12,5" becomes
                    // "12.500", so the box shows exactly what was sent.
                    _textBoxSetValue.Text = startCurrent.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }
        finally
        {
            UpdateButtonsState();
        }
    }

    /// <summary>
    /// Завершение режима тестирования: команда #40 с нулевым значением тока
    /// </summary>
    private async Task OnStopTestClickAsync()
    {
        // Without a link the stop cannot be sent, so the test is marked off locally.
        if (!IsInteractionAvailable())
        {
            _testActive = false;
            UpdateButtonsState();
            return;
        }

        if (_buttonStopTest != null) _buttonStopTest.Enabled = false;
        try
        {
            // If the device rejects the stop, _testActive stays true and Stop remains enabled for
            // another try.
            if (await SendFixedCurrentAsync(0f))
            {
                _testActive = false;
                AppendLog("Режим тестирования токового выхода ВЫКЛЮЧЕН");
            }
        }
        finally
        {
            UpdateButtonsState();
        }
    }

    /// <summary>
    /// Установка фиксированного значения токового выхода внутри режима тестирования (#40)
    /// </summary>
    private async Task OnWriteClickAsync()
    {
        // Second guard besides the disabled button, in case the handler runs while no test is
        // active.
        if (!IsInteractionAvailable() || !_testActive)
        {
            return;
        }

        // Unlike start, a blank box is rejected here because TryParseCurrent returns false on
        // whitespace.
        if (_textBoxSetValue == null || !TryParseCurrent(_textBoxSetValue.Text, out var value))
        {
            MessageBox.Show("Некорректное значение тока. Ожидается число в мА (например, 4.000 или 12.5).",
                "Тест токового выхода", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_buttonWrite != null) _buttonWrite.Enabled = false;
        try
        {
            if (await SendFixedCurrentAsync(value))
            {
                AppendLog($"Задан токовый выход: {value:F3} мА");
                // The background change marks the value as accepted by the device; nothing shown
                // here resets it when the text is edited.
                _textBoxSetValue.BackColor = AppTheme.ReadValueBackground;
            }
        }
        finally
        {
            UpdateButtonsState();
        }
    }

    /// <summary>
    /// Чтение текущего токового выхода: команда #2.
    /// </summary>
    private async Task OnReadClickAsync()
    {
        // HartDriver and DeviceAddress are checked here because this path calls the driver
        // directly instead of through SendFixedCurrentAsync.
        if (!IsInteractionAvailable() || HartDriver == null || DeviceAddress == null)
        {
            return;
        }

        if (_buttonRead != null) _buttonRead.Enabled = false;

        try
        {
            // No request data is sent; the response carries the current and percent, and this call
            // passes 2000 where the fixed-current command passes 5000.
            var response = await HartDriver.SendCommandAsync(HartCommand.ReadCurrentAndPercent, DeviceAddress, null, 2000);
            if (response == null)
            {
                MessageBox.Show("Нет ответа от устройства", "Тест токового выхода",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppendLog("Чтение токового выхода: нет ответа от устройства");
                return;
            }

            if (!response.IsSuccess)
            {
                var error = response.GetErrorDescription();
                MessageBox.Show($"Ошибка чтения: {error}", "Тест токового выхода",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Чтение токового выхода: {error}");
                return;
            }

            // Item1 is the current in mA and Item2 the percent of range, as the log line formats
            // them; a null result means the payload could not be parsed.
            var result = response.ParseCurrentAndPercent();
            if (result.HasValue && _textBoxReadValue != null)
            {
                _textBoxReadValue.Text = result.Value.Item1.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                _textBoxReadValue.BackColor = AppTheme.ReadValueBackground;
                AppendLog($"Прочитан токовый выход: {result.Value.Item1:F3} мА ({result.Value.Item2:F2}%)");
            }
            else
            {
                MessageBox.Show("Не удалось разобрать ответ устройства", "Тест токового выхода",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppendLog("Чтение токового выхода: не удалось разобрать ответ");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Исключение: {ex.Message}", "Тест токового выхода",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            AppendLog($"Исключение при чтении токового выхода: {ex.Message}");
        }
        finally
        {
            // Runs on every exit, including the early returns after an error message, so the Read
            // button is re-enabled.
            UpdateButtonsState();
        }
    }

    /// <summary>
    /// Отправка команды #40 (FixedCurrentMode) с заданным током.
    /// Значение передаётся как IEEE 754 single-precision float, big-endian.
    /// </summary>
    private async Task<bool> SendFixedCurrentAsync(float currentMa)
    {
        // Checks the driver's own IsConnected as well, and reports the problem itself so every
        // caller only needs the bool.
        if (HartDriver == null || DeviceAddress == null || !HartDriver.IsConnected)
        {
            MessageBox.Show("Устройство не подключено", "Тест токового выхода",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        try
        {
            // The current is passed as four bytes of an IEEE 754 single in big-endian order, built
            // by FloatToHartBytes.
            var response = await HartDriver.SendCommandAsync(HartCommand.FixedCurrentMode, DeviceAddress,
                FloatToHartBytes(currentMa), 5000);
            if (response != null && response.IsSuccess)
            {
                return true;
            }

            // A null response is reported as no answer; otherwise the device's error text is shown
            // and logged with the attempted current.
            var error = response?.GetErrorDescription() ?? "Нет ответа";
            MessageBox.Show($"Ошибка команды #40 (FixedCurrentMode): {error}", "Тест токового выхода",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            AppendLog($"Ошибка команды #40 (FixedCurrentMode, {currentMa:F3} мА): {error}");
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Исключение: {ex.Message}", "Тест токового выхода",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            AppendLog($"Исключение при отправке команды #40 ({currentMa:F3} мА): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Parses a current accepting either comma or dot as the decimal separator; empty, null or
    /// whitespace text yields false and 0.
    /// </summary>
    private static bool TryParseCurrent(string text, out float value)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0f;
            return false;
        }

        // Commas become dots so both "12,5" and "12.5" parse as 12.5; with a group separator, such
        // as "1,234.5", the result has two dots and parsing fails.
        var normalized = text.Trim().Replace(',', '.');
        // NumberStyles.Float with the invariant culture allows a sign and exponent, e.g. "1e1"
        // gives 10; no range check is made here, so negative or out-of-range values are passed on.
        return float.TryParse(normalized,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Конвертация float в 4 байта big-endian (формат HART для REAL32)
    /// </summary>
    private static byte[] FloatToHartBytes(float value)
    {
        // GetBytes returns bytes in machine order; for 4.0f on a little-endian machine that is 00
        // 00 80 40.
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
        {
            // Reversing gives the big-endian order 40 80 00 00 that the command expects; on a
            // big-endian machine the bytes are already in order.
            Array.Reverse(bytes);
        }

        return bytes;
    }
}
