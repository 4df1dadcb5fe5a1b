/*
 * Drives the left-panel configuration workflow of the main form: bulk reading of parameters from
 * the device into the tabs, writing them back, and saving or loading a JSON configuration file.
 * Reading walks every tab that has a parameter control and fills it value by value, then builds a
 * snapshot that is kept in _lastSnapshot. Write and save use copies of that snapshot, and load
 * replaces it with the file's contents. The flags _isDeviceDataRead and _isBulkReadInProgress gate
 * which buttons are enabled. A HART passport module takes its own read and write paths, and a
 * placeholder module is refused at every entry point.
 */
using HartLevelMonitor.Drivers;
using System;
using System.Text.Json;
using HartLevelMonitor.UI.Forms;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;
using HartLevelMonitor.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.UI.Modules;

namespace HartLevelMonitor
{
    public partial class MainForm : Form, IShellHost
    {
        /// <summary>
        /// Follows the selected tab down through nested TabControls and returns the innermost
        /// selected page. For example, if page A holds a TabControl whose selected page is B, and B
        /// holds none, the result is B. A child TabControl with no selected tab is passed over in
        /// favour of the next one, and a page without nested controls returns itself.
        /// </summary>
        private TabPage GetDeepestSelectedTab(TabPage tabPage)
        {
            // Проверяем дочерние TabControl
            foreach (var childTabControl in tabPage.Controls.OfType<TabControl>())
            {
                if (childTabControl.SelectedTab != null)
                {
                    return GetDeepestSelectedTab(childTabControl.SelectedTab);
                }
            }

            return tabPage;
        }

        /// <summary>
        /// Reads every parameter named by the page's first parameter control, one at a time, and
        /// pushes each value into that control. onParamRead fires after every read attempt, whether
        /// it succeeded or not, so callers can count progress against the total number of names. An
        /// exception thrown by a read is not caught here; it reaches the caller only after the
        /// finally block has re-enabled the control's buttons.
        /// </summary>
        private async Task RequestAllParametersForTabAsync(TabPage tabPage, Action? onParamRead = null)
        {
            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Нет подключения к устройству.", "Чтение недоступно",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the first BaseTabControl that returns a non-null name list is used, and any
            // further parameter controls on the same page are ignored.
            var parameterControl = tabPage.Controls.OfType<BaseTabControl>()
                .FirstOrDefault(c => c.GetParameterNames() != null);

            if (parameterControl != null)
            {
                var parameters = parameterControl.GetParameterNames();
                if (parameters == null || parameters.Count == 0)
                {
                    MessageBox.Show($"Для вкладки \"{tabPage.Text}\" нет параметров для чтения.", "Нет параметров",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The control's own buttons stay disabled for the whole loop so the user cannot
                // start a second read or write on this page while awaits are pending.
                parameterControl.SetButtonsEnabled(false);

                try
                {
                    var readFailures = new List<string>();
                    var applyFailures = new List<string>();
                    int successCount = 0;

                    foreach (var parameterName in parameters)
                    {
                        object? value = null;

                        // The alarm current parameter is read through the basic settings control's
                        // own method rather than the generic reader; every other name goes through
                        // ReadBasicParameterSilentAsync.
                        if (parameterControl is BasicSettingsTabControl basicControl &&
                            parameterName == "Ток сигнализации")
                        {
                            value = await basicControl.ReadAlarmForBulkReadAsync();
                        }
                        else
                        {
                            value = await ReadBasicParameterSilentAsync(parameterName);
                        }
                        // The callback runs before the null check, so a failed read still advances
                        // the progress counter.
                        onParamRead?.Invoke();

                        // A null value counts as a read failure, and the control is left untouched
                        // for that parameter.
                        if (value == null)
                        {
                            readFailures.Add(parameterName);
                            continue;
                        }

                        // An apply can fail in two ways: ApplyParameterValue returns false, or it
                        // throws. A throw is recorded together with its message so the log shows
                        // the reason, and the loop goes on to the next name.
                        try
                        {
                            if (parameterControl.ApplyParameterValue(parameterName, value))
                            {
                                successCount++;
                            }
                            else
                            {
                                applyFailures.Add(parameterName);
                            }
                        }
                        catch (Exception ex)
                        {
                            applyFailures.Add($"{parameterName} ({ex.Message})");
                        }
                    }

                    // The success line is logged only when at least one value was applied. The
                    // warning dialog appears only when something failed, so a clean read of the
                    // page stays silent apart from the log.
                    if (successCount > 0)
                    {
                        AppendLog($"✅ Прочитано параметров на вкладке \"{tabPage.Text}\": {successCount}");
                    }
                    if (readFailures.Count > 0 || applyFailures.Count > 0)
                    {
                        var problems = new List<string>();
                        if (readFailures.Count > 0)
                            problems.Add("Ошибки чтения: " + string.Join(", ", readFailures));
                        if (applyFailures.Count > 0)
                            problems.Add("Ошибки применения: " + string.Join(", ", applyFailures));
                        AppendLog("⚠️ Ошибки на вкладке \"" + tabPage.Text + "\": " + string.Join("; ", problems));
                        MessageBox.Show(
                            $"Чтение параметров вкладки \"{tabPage.Text}\" завершено с ошибками.\n\n" +
                            $"Успешно: {successCount}\n" +
                            (readFailures.Count > 0 ? $"Ошибки чтения: {readFailures.Count} параметр(ов)\n" : "") +
                            (applyFailures.Count > 0 ? $"Ошибки применения: {applyFailures.Count} параметр(ов)\n" : "") +
                            $"\nПодробности в логе. Параметры с ошибками можно перечитать по отдельности.",
                            "Результат чтения",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                finally
                {
                    // The buttons are re-enabled whether the loop finished normally or an
                    // exception escaped from a read.
                    parameterControl.SetButtonsEnabled(true);
                }
            }
            else
            {
                MessageBox.Show($"Для вкладки \"{tabPage.Text}\" нет параметров для чтения.", "Нет параметров",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Widens any of six numeric types to float. A double or decimal is rounded to the nearest
        /// float, so 0.1 as a double becomes the float closest to 0.1. Any other type, including
        /// null and long, gives false and 0.
        /// </summary>
        private static bool TryGetFloat(object value, out float result)
        {
            switch (value)
            {
                case float f:
                    result = f;
                    return true;
                case double d:
                    result = (float)d;
                    return true;
                case decimal m:
                    result = (float)m;
                    return true;
                case int i:
                    result = i;
                    return true;
                case short s:
                    result = s;
                    return true;
                case byte b:
                    result = b;
                    return true;
                default:
                    result = 0f;
                    return false;
            }
        }

        /// <summary>
        /// Converts a numeric value to byte only when it falls within 0..255, and returns false
        /// with 0 otherwise. For example, int 200 gives 200, int 300 gives false, sbyte -1 gives
        /// false, and float 3.7 gives 3 because the cast truncates. A NaN float or double fails
        /// both range comparisons and falls to the default case.
        /// </summary>
        private static bool TryGetByte(object value, out byte result)
        {
            switch (value)
            {
                case byte b:
                    result = b;
                    return true;
                case sbyte sb when sb >= 0:
                    result = (byte)sb;
                    return true;
                case short s when s >= byte.MinValue && s <= byte.MaxValue:
                    result = (byte)s;
                    return true;
                case int i when i >= byte.MinValue && i <= byte.MaxValue:
                    result = (byte)i;
                    return true;
                case float f when f >= byte.MinValue && f <= byte.MaxValue:
                    result = (byte)f;
                    return true;
                case double d when d >= byte.MinValue && d <= byte.MaxValue:
                    result = (byte)d;
                    return true;
                default:
                    result = 0;
                    return false;
            }
        }

        /// <summary>
        /// Sets the four file and device buttons from one flag. Write also needs a completed read
        /// and a device that allows writing, and Save needs a completed read. Because of this,
        /// calling it with true after a read or load is enough to unlock Write and Save.
        /// </summary>
        private void SetLeftPanelButtonsEnabled(bool enabled)
        {
            btnReadConfig.Enabled = enabled;
            bool writeEnabled = enabled
                && _isDeviceDataRead
                && CanWriteConfigForCurrentDevice();
            btnWriteConfig.Enabled = writeEnabled;
            // Сохранить JSON - доступно только после успешного чтения с устройства
            btnSaveConfig.Enabled = enabled && _isDeviceDataRead;
            // Load does not depend on an earlier read, because loading a file is one of the ways
            // to get data.
            btnLoadConfig.Enabled = enabled;
        }

        /// <summary>
        /// These two profile checks decide the branches taken below. The HART passport profile
        /// switches to the URM-specific paths, and the placeholder profile blocks all configuration
        /// actions.
        /// </summary>
        private bool IsHartPassport()
            => _deviceModule.ShellProfile == DeviceShellProfile.HartPassport;

        private bool IsPlaceholderModule()
            => _deviceModule.ShellProfile == DeviceShellProfile.Placeholder;

        /// <summary>
        /// Shown whenever a placeholder module is selected, naming the device whose parameter map
        /// does not exist yet.
        /// </summary>
        private void ShowParameterMapNotReady()
        {
            MessageBox.Show(
                $"Карта параметров «{_selectedDevice.DisplayName}» ещё не задана.",
                "Недоступно",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// For a HART passport, the permission comes from the URM module itself. The code casts
        /// _deviceModule directly, so the profile check assumes the module is a UrmDeviceModule,
        /// and any other type would throw InvalidCastException. A placeholder can never write, and
        /// every other profile can.
        /// </summary>
        private bool CanWriteConfigForCurrentDevice()
        {
            if (IsHartPassport())
                return ((HartLevelMonitor.UI.Modules.Urm.UrmDeviceModule)_deviceModule).CanWritePassport;

            if (IsPlaceholderModule())
                return false;

            return true;
        }

        /// <summary>
        /// The entry point for the Read button. The checks run in order: reentrancy, connection,
        /// placeholder, then HART passport, which is handed off entirely. Only then does the
        /// tab-by-tab bulk read start.
        /// </summary>
        private async Task OnReadConfigClickAsync()
        {
            // Returns quietly while a bulk read is running, so a repeated click does not start a
            // second pass over the same tabs.
            if (_isBulkReadInProgress) return;

            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Нет подключения к устройству.", "Чтение недоступно",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            if (IsHartPassport())
            {
                await OnReadUrmConfigClickAsync();
                return;
            }

            // The previous cursor is saved so the finally block can restore it even if the read
            // throws.
            var previousCursor = Cursor.Current;

            try
            {
                _isBulkReadInProgress = true;
                SetLeftPanelButtonsEnabled(false);
                Cursor.Current = Cursors.WaitCursor;

                // Собираем все вкладки с параметрами
                var allTabs = EnumerateAllTabPages(tabControlMain)
                    .Where(HasParameters)
                    .ToList();

                // Подсчитываем общее количество параметров
                int totalParams = allTabs.Sum(t =>
                    t.Controls.OfType<BaseTabControl>()
                        .FirstOrDefault(c => c.GetParameterNames() != null)?
                        .GetParameterNames()?.Count ?? 0);

                // totalParams is counted with the same control selection that
                // RequestAllParametersForTabAsync uses, so the callback count reaches exactly this
                // total. For example, tabs with 3 and 5 names give a total of 8 and progress steps
                // 1 through 8.
                ShowBusy("Чтение параметров из устройства...", totalParams);
                int readCount = 0;

                // Для каждой вкладки читаем параметры по одному, и по завершении
                // вкладки сразу отображаем результат, не ожидая окончания чтения
                // остальных вкладок.
                foreach (var tabPage in allTabs)
                {
                    // Tabs are read one after another rather than in parallel. Each call may show
                    // its own warning dialog for that tab before the next tab begins.
                    await RequestAllParametersForTabAsync(tabPage, () =>
                    {
                        readCount++;
                        UpdateBusyProgress(readCount, totalParams, tabPage.Text);
                    });
                }

                // The read flag is set before the snapshot is taken. CaptureDeviceSnapshotAsync
                // then reads every memory-map parameter again and stores the result in
                // _lastSnapshot, which Write and Save require.
                _isDeviceDataRead = true;
                await CaptureDeviceSnapshotAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка чтения: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The cleanup runs on every path. It clears the reentrancy flag and re-enables the
                // panel, and UpdateInteractionButtonsState runs last so the final button states
                // reflect the new read flag.
                Cursor.Current = previousCursor;
                _isBulkReadInProgress = false;
                SetLeftPanelButtonsEnabled(true);
                HideBusy();
                UpdateInteractionButtonsState();
            }
        }

        /// <summary>
        /// Читает паспорт УРМ (HART) в память DCF - только в сервисном режиме.
        /// </summary>
        private async Task OnReadUrmConfigClickAsync()
        {
            // Unlike the generic path, no values go into the tabs. The URM module returns a
            // complete snapshot, which becomes _lastSnapshot. The progress total of 0 is passed
            // because the number of parameters is not known in advance.
            var previousCursor = Cursor.Current;

            try
            {
                _isBulkReadInProgress = true;
                SetLeftPanelButtonsEnabled(false);
                Cursor.Current = Cursors.WaitCursor;
                ShowBusy("Чтение паспорта УРМ...", 0);

                var urm = (HartLevelMonitor.UI.Modules.Urm.UrmDeviceModule)_deviceModule;
                var snapshot = await urm.ReadConfigSnapshotAsync();

                // Returning from inside the try still runs the finally block, so the cursor, flag
                // and buttons are restored after a null snapshot too.
                if (snapshot == null)
                {
                    MessageBox.Show("Не удалось прочитать паспорт УРМ.", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                _lastSnapshot = snapshot;
                _isDeviceDataRead = true;

                AppendLog($"✅ УРМ: прочитано параметров паспорта: {snapshot.Parameters.Count}.");
                MessageBox.Show(
                    $"Прочитано параметров паспорта: {snapshot.Parameters.Count}\n\n" +
                    "Доступны «Сохранить на диск» и «Записать в устройство» (запись - при роли «Сервис»).",
                    "Чтение завершено",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка чтения: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = previousCursor;
                _isBulkReadInProgress = false;
                SetLeftPanelButtonsEnabled(true);
                HideBusy();
                UpdateInteractionButtonsState();
            }
        }

        /// <summary>
        /// Проверяет, есть ли на вкладке контрол с параметрами, доступными для чтения.
        /// </summary>
        private bool HasParameters(TabPage tabPage)
        {
            // The null-conditional chain gives a null count when no control or no list is found. A
            // lifted comparison of null with 0 is false, so such tabs are filtered out along with
            // tabs whose list is empty.
            return tabPage.Controls.OfType<BaseTabControl>()
                .FirstOrDefault(c => c.GetParameterNames() != null)?
                .GetParameterNames()?.Count > 0;
        }

        /// <summary>
        /// The Write button. The guards run in this order: placeholder, earlier read, connection,
        /// role. Only then does the HART passport go to its own writer, or the generic path apply a
        /// copy of the last snapshot through ApplySnapshotToDeviceAsync.
        /// </summary>
        private async Task OnWriteConfigClickAsync()
        {
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            // Both the flag and a stored snapshot are required. The flag can be true while
            // _lastSnapshot is still null if snapshot capture after a read returned early.
            if (!_isDeviceDataRead || _lastSnapshot == null)
            {
                MessageBox.Show("Сначала прочитайте данные с устройства.", "Запись недоступна",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Нет подключения к устройству.", "Запись недоступна",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!CanWriteConfigForCurrentDevice())
            {
                MessageBox.Show(
                    "Запись паспорта УРМ доступна только в роли «Сервис».",
                    "Запись недоступна",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (IsHartPassport())
            {
                await OnWriteUrmConfigClickAsync();
                return;
            }

            // A fresh copy of _lastSnapshot with a new timestamp is written, and the stored
            // snapshot object is not passed on.
            var snapshotForWrite = CaptureUiSnapshot();
            if (snapshotForWrite == null)
            {
                MessageBox.Show("Не удалось сформировать конфигурацию для записи.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var previousCursor = Cursor.Current;

            try
            {
                SetLeftPanelButtonsEnabled(false);
                ShowBusy("Запись параметров в устройство...");
                Cursor.Current = Cursors.WaitCursor;

                // The tuple reports how many entries were written and how many failed. The dialog
                // icon becomes a warning as soon as the failure count is non-zero.
                var (success, failed) = await ApplySnapshotToDeviceAsync(snapshotForWrite);

                MessageBox.Show(
                    $"Записано параметров: {success}\nОшибок: {failed}",
                    "Запись завершена",
                    MessageBoxButtons.OK,
                    failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка записи: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = previousCursor;
                SetLeftPanelButtonsEnabled(true);
                HideBusy();
                UpdateInteractionButtonsState();
            }
        }

        /// <summary>
        /// Writes the passport through the URM module, preferring a copy of the stored snapshot.
        /// The module reports applied, skipped and failed counts, and the dialog shows all three.
        /// </summary>
        private async Task OnWriteUrmConfigClickAsync()
        {
            // CaptureUiSnapshot returns null only when _lastSnapshot is null, so the fallback then
            // yields null as well, and the next check stops the write.
            var snapshot = CaptureUiSnapshot() ?? _lastSnapshot;
            if (snapshot == null)
            {
                MessageBox.Show("Нет данных для записи.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var previousCursor = Cursor.Current;

            try
            {
                SetLeftPanelButtonsEnabled(false);
                ShowBusy("Запись паспорта УРМ...");
                Cursor.Current = Cursors.WaitCursor;

                var urm = (HartLevelMonitor.UI.Modules.Urm.UrmDeviceModule)_deviceModule;
                var (applied, skipped, failed) = await urm.WriteConfigSnapshotAsync(snapshot);

                MessageBox.Show(
                    $"Записано: {applied}\nПропущено: {skipped}\nОшибок: {failed}",
                    "Запись завершена",
                    MessageBoxButtons.OK,
                    failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка записи: " + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = previousCursor;
                SetLeftPanelButtonsEnabled(true);
                HideBusy();
                UpdateInteractionButtonsState();
            }
        }

        /// <summary>
        /// The Save button. It needs an earlier read or load, asks for a target file, and
        /// serialises a copy of the stored snapshot with DeviceConfigSerializer.SaveAsync.
        /// </summary>
        private async Task OnSaveConfigClickAsync()
        {
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            if (!_isDeviceDataRead || _lastSnapshot == null)
            {
                MessageBox.Show("Сначала прочитайте данные с устройства.", "Сохранение недоступно",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The remembered folder is created before the dialog opens so that InitialDirectory
            // points to an existing path.
            if (!Directory.Exists(_lastConfigDirectory))
            {
                Directory.CreateDirectory(_lastConfigDirectory);
            }

            // The suggested file name embeds the local time in yyyyMMdd_HHmm form, which gives a
            // new default name every minute. OverwritePrompt asks before replacing an existing
            // file.
            using var dialog = new SaveFileDialog
            {
                Title = "Сохранить конфигурацию устройства",
                Filter = "JSON файлы (*.json)|*.json|Все файлы (*.*)|*.*",
                FileName = $"device_config_{DateTime.Now:yyyyMMdd_HHmm}.json",
                InitialDirectory = _lastConfigDirectory,
                DefaultExt = "json",
                AddExtension = true,
                OverwritePrompt = true
            };

            // Cancelling the dialog ends the method without saving and without changing the
            // remembered folder.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                var snapshot = CaptureUiSnapshot();
                if (snapshot == null)
                {
                    MessageBox.Show("Не удалось сформировать конфигурацию для сохранения.", "Ошибка",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The folder is remembered only after the write succeeds, because an exception
                // from SaveAsync jumps to the catch block and skips it.
                await HartLevelMonitor.Core.Config.DeviceConfigSerializer.SaveAsync(snapshot, dialog.FileName);

                // Сохраняем последнюю папку
                var lastDir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(lastDir))
                {
                    SaveLastConfigDirectory(lastDir);
                }

                MessageBox.Show($"Конфигурация сохранена в файл:\n{dialog.FileName}", "Готово",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при сохранении файла:\n{ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The Load button. It reads a JSON snapshot and, after confirmation, applies it to the
        /// program but not to the device. The loaded snapshot then becomes _lastSnapshot, so Save
        /// and Write act on the file's data.
        /// </summary>
        private async Task OnLoadConfigClickAsync()
        {
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            // A connection is required even though loading writes nothing to the device.
            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Нет подключения к устройству.", "Загрузка недоступна",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!Directory.Exists(_lastConfigDirectory))
            {
                Directory.CreateDirectory(_lastConfigDirectory);
            }

            using var dialog = new OpenFileDialog
            {
                Title = "Загрузить конфигурацию устройства",
                Filter = "JSON файлы (*.json)|*.json|Все файлы (*.*)|*.*",
                InitialDirectory = _lastConfigDirectory,
                CheckFileExists = true,
                CheckPathExists = true
            };

            // Cancelling at the file dialog or at the confirmation below leaves both the program
            // state and the remembered folder unchanged.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // A null result is reported as a damaged or wrongly formatted file. Exceptions
                // thrown while reading fall through to the catch block instead.
                var snapshot = await HartLevelMonitor.Core.Config.DeviceConfigSerializer.LoadAsync(dialog.FileName);
                if (snapshot == null)
                {
                    MessageBox.Show("Не удалось загрузить файл конфигурации.\nФайл поврежден или имеет неверный формат.",
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The confirmation shows the entry count and the file's creation time, which is
                // stored in UTC and shown in local time, before anything is overwritten.
                var result = MessageBox.Show(
                    $"Загрузить конфигурацию из файла в программу:\n{dialog.FileName}\n\n" +
                    $"Параметров в файле: {snapshot.Parameters.Count}\n" +
                    $"Дата создания: {snapshot.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}\n\n" +
                    "Текущие значения параметров в программе будут перезаписаны.\n" +
                    "В устройство данные при этом НЕ записываются - для записи используйте кнопку «Записать в устройство».\n\n" +
                    "Продолжить?",
                    "Подтверждение загрузки", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                    return;

                // Сохраняем последнюю папку
                var lastDir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(lastDir))
                {
                    SaveLastConfigDirectory(lastDir);
                }

                ShowBusy("Применение конфигурации в программе...");

                int success, failed;
                // For a HART passport, nothing is pushed into controls. Entries with a non-blank
                // name count as loaded and the rest as failed, so 10 entries with 2 blank names
                // report 8 and 2.
                if (IsHartPassport())
                {
                    success = snapshot.Parameters.Count(p => !string.IsNullOrWhiteSpace(p.Name));
                    failed = snapshot.Parameters.Count - success;
                    AppendLog($"ℹ️ УРМ JSON: загружено параметров в память: {success}.");
                }
                else
                {
                    (success, failed) = await ApplySnapshotToUiAsync(snapshot);
                }
                // Storing the snapshot and setting the read flag is what lets the following
                // SetLeftPanelButtonsEnabled call unlock Save and, where permitted, Write.
                _lastSnapshot = snapshot;
                _isDeviceDataRead = true;
                SetLeftPanelButtonsEnabled(true);

                MessageBox.Show(
                    $"Конфигурация загружена в программу.\n\n" +
                    $"Применено параметров: {success}\n" +
                    $"Ошибок: {failed}\n\n" +
                    (IsHartPassport()
                        ? "Для записи в УРМ используйте «Записать в устройство» (роль «Сервис»)."
                        : "Параметры доступны для редактирования на вкладках. Для сохранения изменений используйте «Сохранить на диск» или «Записать в устройство»."),
                    "Загрузка завершена",
                    MessageBoxButtons.OK,
                    failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке файла:\n" + ex.Message, "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                HideBusy();
            }
        }

        /// <summary>
        /// Builds a snapshot by reading every parameter of the memory map from the device.
        /// DeviceName is the fixed text "HartDevice", and the version comes from the application.
        /// The result is stored in _lastSnapshot and also returned. Without a loaded DCF
        /// configuration, it shows an error and returns null, leaving _lastSnapshot as it was.
        /// </summary>
        private async Task<HartLevelMonitor.Core.Config.DeviceConfigSnapshot?> CaptureDeviceSnapshotAsync()
        {
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                MessageBox.Show("DCF конфигурация не загружена.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            var snapshot = new HartLevelMonitor.Core.Config.DeviceConfigSnapshot
            {
                DeviceName = "HartDevice",
                Version = AppInfo.GetVersion(),
                CreatedAtUtc = DateTime.UtcNow
            };

            // Parameters whose read returns null are left out, so the snapshot can hold fewer
            // entries than the map. Values are stored as invariant-culture strings so the file
            // reads the same under any locale.
            var allParams = DeviceMemoryMap.GetAllParameters();

            foreach (var parameter in allParams)
            {
                var value = await ReadBasicParameterAsync(parameter.Name);
                if (value != null)
                {
                    snapshot.Parameters.Add(new HartLevelMonitor.Core.Config.DeviceConfigParameter(
                        parameter.Name,
                        parameter.Type,
                        ConvertValueToStringInvariant(value)));
                }
            }

            _lastSnapshot = snapshot;
            return snapshot;
        }

        /// <summary>
        /// Returns a new snapshot that holds new parameter records with the same name, type and
        /// value as each entry of _lastSnapshot, with the creation time set to now. It returns null
        /// when nothing has been read or loaded yet. Callers receive an object that is separate
        /// from the stored snapshot.
        /// </summary>
        private HartLevelMonitor.Core.Config.DeviceConfigSnapshot? CaptureUiSnapshot()
        {
            if (_lastSnapshot == null)
                return null;

            var snapshot = new HartLevelMonitor.Core.Config.DeviceConfigSnapshot
            {
                DeviceName = _lastSnapshot.DeviceName,
                Version = _lastSnapshot.Version,
                CreatedAtUtc = DateTime.UtcNow
            };

            foreach (var parameter in _lastSnapshot.Parameters)
            {
                snapshot.Parameters.Add(new HartLevelMonitor.Core.Config.DeviceConfigParameter(
                    parameter.Name,
                    parameter.Type,
                    parameter.Value));
            }

            return snapshot;
        }


        /// <summary>
        /// Runs a callback for each usable snapshot entry and counts the results. Entries with a
        /// blank name or a null value, names unknown to the DCF configuration, and values that fail
        /// TryParseSnapshotValue all count as failed. Read-only names are skipped without being
        /// counted at all, so success plus failed can be less than the entry count. For example, 10
        /// entries with 2 read-only names, 1 unknown name, 1 bad value and 6 callbacks that return
        /// true give (6, 2).
        /// </summary>
        private async Task<(int success, int failed)> ProcessSnapshotAsync(
            HartLevelMonitor.Core.Config.DeviceConfigSnapshot snapshot,
            Func<DeviceMemoryParameter, object, Task<bool>> processEntryAsync)
        {
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                MessageBox.Show("DCF конфигурация не загружена.", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Without a DCF configuration, every entry is reported as failed and the callback
                // is never called.
                return (0, snapshot.Parameters.Count);
            }

            int success = 0, failed = 0;

            foreach (var entry in snapshot.Parameters)
            {
                if (string.IsNullOrWhiteSpace(entry.Name) || entry.Value == null)
                {
                    failed++;
                    continue;
                }

                if (ReadOnlyParameters.Contains(entry.Name))
                {
                    continue;
                }

                var parameter = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(entry.Name);
                if (parameter == null)
                {
                    failed++;
                    continue;
                }

                if (!TryParseSnapshotValue(parameter, entry.Value, out var typedValue))
                {
                    failed++;
                    continue;
                }

                // The callback receives the memory parameter and the value already converted to
                // its typed form. Its bool result alone decides whether the entry counts as a
                // success or a failure.
                bool ok = await processEntryAsync(parameter, typedValue);
                if (ok) success++;
                else failed++;
            }

            return (success, failed);
        }
    }
}
