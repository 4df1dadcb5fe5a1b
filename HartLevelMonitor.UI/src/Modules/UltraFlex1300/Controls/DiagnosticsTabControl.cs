/*
 * Builds a diagnostics tab with one button and a read-only, monospaced text box, and runs a fixed
 * diagnostic sequence against a HART device through the driver and address held by the base class.
 * A click runs RunDeviceDiagnosticsAsync, which clears the box and then awaits, in turn, a
 * self-test command, an extended-status command and a series of memory reads, writing a report
 * line by line. The memory readers send a seven-byte payload with ReadWriteDeviceMemory and decode
 * a big-endian value starting at byte 4 of the reply. The two log helpers marshal onto the text
 * box's thread with Invoke, so they work from any thread.
 */
using System;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    public class DiagnosticsTabControl : BaseTabControl
    {
        private TextBox _textBoxDiagnostics;
        private Button _buttonRunDiagnostics;

        /// <summary>
        /// The driver and address go to the base class through Initialize. The rest of this class
        /// reads them back only through the HartDriver and DeviceAddress properties.
        /// </summary>
        public DiagnosticsTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
        {
            Initialize(hartDriver, deviceAddress);
        }

        protected override void CreateUI()
        {
            Dock = DockStyle.Fill;
            // Padding and sizes go through DpiPadding, Dpi and DpiScale, so the layout keeps its
            // proportions when Windows display scaling is above 100%.
            Padding = DpiPadding(10);

            var groupBox = new GroupBox
            {
                Text = "Диагностика устройства",
                Font = AppTheme.GroupBoxTitle,
                Dock = DockStyle.Fill
            };

            var tableLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxContent,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(Dpi(8), Dpi(4), Dpi(8), Dpi(8))
            };

            tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0 has a fixed height of 32 scaled pixels for the button. Row 1 takes all the
            // remaining height for the report.
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f * DpiScale));
            tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _buttonRunDiagnostics = new Button
            {
                Name = "buttonRunDiagnostics",
                Text = "Запросить диагностику",
                Font = AppTheme.Button,
                Dock = DockStyle.Left,
                Width = Dpi(180)
            };

            _textBoxDiagnostics = new TextBox
            {
                Name = "textBoxDiagnostics",
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                Font = AppTheme.Mono,
                ScrollBars = ScrollBars.Both,
                BackColor = System.Drawing.SystemColors.Window
            };

            // The async lambda becomes a fire-and-forget event handler. RunDeviceDiagnosticsAsync
            // catches its own exceptions, so none are left unobserved here.
            _buttonRunDiagnostics.Click += async (s, e) => await RunDeviceDiagnosticsAsync();

            tableLayout.Controls.Add(_buttonRunDiagnostics, 0, 0);
            tableLayout.Controls.Add(_textBoxDiagnostics, 0, 1);
            groupBox.Controls.Add(tableLayout);
            Controls.Add(groupBox);
        }

        private async System.Threading.Tasks.Task RunDeviceDiagnosticsAsync()
        {
            // When the device is unavailable, the message is appended without clearing the box, so
            // the previous report stays visible above it.
            if (!IsInteractionAvailable())
            {
                AppendDiagnosticsLog("❌ Устройство не подключено");
                return;
            }

            if (_buttonRunDiagnostics != null)
            {
                // The button is disabled before the try, so the finally block re-enables it on
                // every path, including exceptions. It also cannot be clicked again while a run is
                // in progress.
                _buttonRunDiagnostics.Enabled = false;
            }

            try
            {
                // Clearing first makes each run show only its own report.
                ClearDiagnosticsLog();
                AppendDiagnosticsLog("═══════════════════════════════════════════════════════");
                AppendDiagnosticsLog($"🔍 ДИАГНОСТИКА УСТРОЙСТВА - {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                AppendDiagnosticsLog("═══════════════════════════════════════════════════════");
                AppendDiagnosticsLog("");

                AppendDiagnosticsLog("🔬 Команда #41: Самодиагностика устройства");
                AppendDiagnosticsLog("───────────────────────────────────────────────────────");
                // The self-test gets a 5000 ms timeout and no payload. The status command uses
                // 2000 ms and each memory read uses 1000 ms.
                var testResponse = await HartDriver.SendCommandAsync(
                    HartCommand.PerformSelfTest, DeviceAddress, null, 5000);

                if (testResponse != null && testResponse.Data != null)
                {
                    // A reply that has data but no bytes is reported as "test started, empty
                    // reply" rather than as a failure.
                    if (testResponse.Data.Length >= 1)
                    {
                        byte result = testResponse.Data[0];
                        // Only the first data byte is examined. 0x0E is logged as success, and any
                        // other value is printed in hex; for example, 0x03 gives "Код результата:
                        // 0x03".
                        if (result == 0x0E)
                        {
                            AppendDiagnosticsLog("  ✅ Самодиагностика пройдена успешно");
                        }
                        else
                        {
                            AppendDiagnosticsLog($"  ⚠️ Код результата: 0x{result:X2}");
                        }
                    }
                    else
                    {
                        AppendDiagnosticsLog("  ℹ️ Тест запущен, ответ пустой");
                    }
                }
                else
                {
                    AppendDiagnosticsLog("  ⚠️ Нет ответа от устройства");
                }

                AppendDiagnosticsLog("");

                AppendDiagnosticsLog("📊 Команда #48: Расширенный статус устройства");
                AppendDiagnosticsLog("───────────────────────────────────────────────────────");
                var expandedStatusResponse = await HartDriver.SendCommandAsync(
                    HartCommand.ReadAdditionalTransmitterStatus, DeviceAddress, null, 2000);

                // At least four data bytes are needed. A null reply, null data or a shorter reply
                // all fall to the else branch.
                if (expandedStatusResponse != null && expandedStatusResponse.Data != null && expandedStatusResponse.Data.Length >= 4)
                {
                    byte operationalStatus = expandedStatusResponse.Data[0];
                    byte spareStatus = expandedStatusResponse.Data[1];
                    byte industrialStatus = expandedStatusResponse.Data[2];
                    byte standardizedStatus = expandedStatusResponse.Data[3];

                    if (operationalStatus == 0)
                    {
                        AppendDiagnosticsLog("  ✅ Операционный статус: OK");
                    }
                    else
                    {
                        AppendDiagnosticsLog($"  ⚠️ Операционный статус: 0x{operationalStatus:X2}");
                        // Each set bit prints its own line. For example, 0x03 prints the "faulty"
                        // and "maintenance required" bullets, and 0x20 prints only "Бит 5
                        // активен", because bits 5 to 7 have no description.
                        if ((operationalStatus & 0x01) != 0)
                            AppendDiagnosticsLog("    • Устройство неисправно");
                        if ((operationalStatus & 0x02) != 0)
                            AppendDiagnosticsLog("    • Требуется обслуживание");
                        if ((operationalStatus & 0x04) != 0)
                            AppendDiagnosticsLog("    • Вне спецификации");
                        if ((operationalStatus & 0x08) != 0)
                            AppendDiagnosticsLog("    • Требуется проверка функций");
                        if ((operationalStatus & 0x10) != 0)
                            AppendDiagnosticsLog("    • Критическое событие");
                        if ((operationalStatus & 0x20) != 0)
                            AppendDiagnosticsLog("    • Бит 5 активен");
                        if ((operationalStatus & 0x40) != 0)
                            AppendDiagnosticsLog("    • Бит 6 активен");
                        if ((operationalStatus & 0x80) != 0)
                            AppendDiagnosticsLog("    • Бит 7 активен");
                    }

                    // The spare byte is printed only when it is nonzero and differs from the
                    // operational byte. A copy of the operational value is therefore not shown
                    // twice.
                    if (spareStatus != 0 && spareStatus != operationalStatus)
                    {
                        AppendDiagnosticsLog($"  Резервный статус: 0x{spareStatus:X2}");
                    }

                    if (industrialStatus != 0)
                    {
                        AppendDiagnosticsLog($"  Индустриальный статус: 0x{industrialStatus:X2}");
                    }

                    // A standardized byte of 0 prints OK, and 0x10 prints nothing at all. Any
                    // other value is printed in hex with a warning.
                    if (standardizedStatus == 0)
                    {
                        AppendDiagnosticsLog("  ✅ Стандартизированный статус: OK");
                    }
                    else if (standardizedStatus != 0x10)
                    {
                        AppendDiagnosticsLog($"  ⚠️ Стандартизированный статус: 0x{standardizedStatus:X2}");
                    }
                }
                else
                {
                    // The null-conditional makes a null reply print "Нет ответа". Otherwise the
                    // reply's own error description is printed, which also covers a successful
                    // reply that is too short.
                    AppendDiagnosticsLog($"  ℹ️ Статус: {expandedStatusResponse?.GetErrorDescription() ?? "Нет ответа"}");
                }

                AppendDiagnosticsLog("");

                AppendDiagnosticsLog("📈 Параметры измерений");
                AppendDiagnosticsLog("───────────────────────────────────────────────────────");

                // ReadDiagnosticParametersAsync has its own try/catch. A failure there adds a
                // warning line, and the run still reaches the completion footer.
                await ReadDiagnosticParametersAsync();

                AppendDiagnosticsLog("");
                AppendDiagnosticsLog("═══════════════════════════════════════════════════════");
                AppendDiagnosticsLog("✅ Диагностика завершена");
                AppendDiagnosticsLog("═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"❌ Исключение: {ex.Message}");
                // The error goes to both the diagnostics box and the shared log provided by the
                // base class.
                AppendLog($"❌ Ошибка диагностики: {ex.Message}");
            }
            finally
            {
                if (_buttonRunDiagnostics != null)
                {
                    _buttonRunDiagnostics.Enabled = true;
                }
            }
        }

        private async System.Threading.Tasks.Task ReadDiagnosticParametersAsync()
        {
            try
            {
                // The three arguments are the high, middle and low address bytes. A null result or
                // the value 0x1000 leaves the line out.
                var signalQuality = await ReadMemoryWordAsync(1, 4, 108);
                if (signalQuality.HasValue && signalQuality.Value != 0x1000)
                {
                    AppendDiagnosticsLog($"  Качество сигнала: {signalQuality.Value}");
                }

                var echoAmp1 = await ReadMemoryFloatAsync(1, 4, 122);
                // A float is shown only when it is not NaN and its magnitude is within the limit.
                // Infinity also fails the check, because Math.Abs returns infinity. Each parameter
                // is independent, so a failed read just omits its line.
                if (echoAmp1.HasValue && !float.IsNaN(echoAmp1.Value) && Math.Abs(echoAmp1.Value) < 1e10f)
                {
                    AppendDiagnosticsLog($"  Амплитуда пика 1: {echoAmp1.Value:F3}");
                }

                var echoAmp2 = await ReadMemoryFloatAsync(1, 4, 126);
                if (echoAmp2.HasValue && !float.IsNaN(echoAmp2.Value) && Math.Abs(echoAmp2.Value) < 1e10f)
                {
                    AppendDiagnosticsLog($"  Амплитуда пика 2: {echoAmp2.Value:F3}");
                }

                var loopCurrent = await ReadMemoryFloatAsync(1, 4, 194);
                // The loop current must be under 100 in magnitude and the temperature under 200,
                // so out-of-range values are skipped rather than printed.
                if (loopCurrent.HasValue && !float.IsNaN(loopCurrent.Value) && Math.Abs(loopCurrent.Value) < 100f)
                {
                    AppendDiagnosticsLog($"  Ток петли: {loopCurrent.Value:F3} мА");
                }

                var temperature = await ReadMemoryFloatAsync(1, 4, 198);
                if (temperature.HasValue && !float.IsNaN(temperature.Value) && Math.Abs(temperature.Value) < 200f)
                {
                    AppendDiagnosticsLog($"  Температура: {temperature.Value:F1} °C");
                }
            }
            catch (Exception ex)
            {
                AppendDiagnosticsLog($"  ⚠️ Ошибка чтения параметров: {ex.Message}");
            }
        }

        private async System.Threading.Tasks.Task<ushort?> ReadMemoryWordAsync(byte addrHigh, byte addrMid, byte addrLow)
        {
            // With no address or driver, the method returns null without sending anything.
            if (DeviceAddress == null || HartDriver == null)
                return null;

            try
            {
                // The final byte is 2 here and 4 in the float reader, matching the number of value
                // bytes decoded from the reply.
                var payload = new byte[7] { 0x00, 0x55, 0x14, addrHigh, addrMid, addrLow, 2 };
                var response = await HartDriver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, DeviceAddress, payload, 1000);

                // The reply must report success and carry at least 6 bytes: 4 leading bytes that
                // are skipped, followed by the 2 value bytes.
                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length >= 6)
                {
                    var bytes = new byte[2];
                    Array.Copy(response.Data, 4, bytes, 0, 2);
                    // The bytes are combined most significant first; for example, 0x12 and 0x34
                    // give 0x1234, which is 4660.
                    return (ushort)((bytes[0] << 8) | bytes[1]);
                }
            }
            catch
            {
            }
            // This is reached when the reply fails the check or when the empty catch swallowed an
            // exception. Either way the caller sees null and skips the value.
            return null;
        }

        private async System.Threading.Tasks.Task<float?> ReadMemoryFloatAsync(byte addrHigh, byte addrMid, byte addrLow)
        {
            if (DeviceAddress == null || HartDriver == null)
                return null;

            try
            {
                var payload = new byte[7] { 0x00, 0x55, 0x14, addrHigh, addrMid, addrLow, 4 };
                var response = await HartDriver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, DeviceAddress, payload, 1000);

                // Eight bytes are required here, covering the 4 skipped bytes and the 4 bytes of
                // the float.
                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length >= 8)
                {
                    var bytes = new byte[4];
                    Array.Copy(response.Data, 4, bytes, 0, 4);
                    // The device bytes are most significant first, so on little-endian hosts they
                    // are reversed before BitConverter reads them. For example, 3F 80 00 00
                    // becomes 1.0f.
                    if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                    return BitConverter.ToSingle(bytes, 0);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// If the text box does not exist yet, the message is silently dropped.
        /// </summary>
        private void AppendDiagnosticsLog(string message)
        {
            if (_textBoxDiagnostics != null)
            {
                if (_textBoxDiagnostics.InvokeRequired)
                {
                    // Invoke runs this same method synchronously on the control's thread, and the
                    // return then stops the off-thread call from touching the control.
                    _textBoxDiagnostics.Invoke(new Action<string>(AppendDiagnosticsLog), message);
                    return;
                }
                _textBoxDiagnostics.AppendText(message + Environment.NewLine);
                // Scrolling to the caret keeps the newest line in view as the report grows.
                _textBoxDiagnostics.ScrollToCaret();
            }
        }

        private void ClearDiagnosticsLog()
        {
            if (_textBoxDiagnostics != null)
            {
                if (_textBoxDiagnostics.InvokeRequired)
                {
                    // This uses the same marshalling pattern as AppendDiagnosticsLog, so the box
                    // is cleared on its own thread before any new lines arrive.
                    _textBoxDiagnostics.Invoke(new Action(ClearDiagnosticsLog));
                    return;
                }
                _textBoxDiagnostics.Clear();
            }
        }
    }
}
