/*
 * Lists the DCF files in the configuration folder and lets the user load one, import an outside
 * file, reload the current one or rescan the folder. Load and reload both go through Apply. Apply
 * runs the change, logs the memory-parameter count or the error, refreshes the list and then
 * raises RequestUIUpdate, even when the change failed. None of the buttons are registered as read
 * or write buttons, so they stay enabled without a connection.
 */
using System.IO;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

/// <summary>
/// «Управление конфигурацией»: DCF-файлы в папке Config — выбор и загрузка, импорт файла в папку,
/// перезагрузка. После каждой смены конфигурации окно обновляет свои кнопки.
/// </summary>
public class ConfigurationTabControl : BaseTabControl
{
    private ListBox _listFiles = null!;
    private Label _labelCurrent = null!;

    public ConfigurationTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
    {
        Initialize(hartDriver, deviceAddress);
    }

    /// <summary>Конфигурация сменилась: окну пора обновить доступность кнопок.</summary>
    public event EventHandler? RequestUIUpdate;

    protected override void CreateUI()
    {
        Dock = DockStyle.Fill;
        Padding = DpiPadding(10);

        // The list is added to the group first. WinForms docks the later-added label and button
        // panel first, and the Fill list takes the space that remains.
        var group = new GroupBox { Text = "Файлы конфигурации (DCF)", Font = AppTheme.GroupBoxTitle, Dock = DockStyle.Fill };
        _labelCurrent = new Label { Dock = DockStyle.Top, Height = Dpi(24), Font = AppTheme.GroupBoxContent };
        _listFiles = new ListBox { Dock = DockStyle.Fill, Font = AppTheme.GroupBoxContent };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.Add(CreateButton("Загрузить", LoadSelected));
        buttons.Controls.Add(CreateButton("Импорт…", Import));
        buttons.Controls.Add(CreateButton("Перезагрузить", Reload));
        buttons.Controls.Add(CreateButton("Обновить список", FillFiles));
        group.Controls.Add(_listFiles);
        group.Controls.Add(_labelCurrent);
        group.Controls.Add(buttons);
        Controls.Add(group);
        // The list is filled while the tab is being built, before it is first shown.
        FillFiles();
    }

    private Button CreateButton(string text, Action action)
    {
        var button = new Button { Text = text, Font = AppTheme.Button, Size = DpiSize(130, 28) };
        button.Click += (_, _) => action();
        return button;
    }

    private void FillFiles()
    {
        _listFiles.Items.Clear();
        foreach (var path in ConfigurationManager.GetAvailableDcfFiles())
            _listFiles.Items.Add(Path.GetFileName(path));
        _labelCurrent.Text = "Текущий файл: " + (ConfigurationManager.CurrentConfigFileName ?? "не загружен");
        if (ConfigurationManager.CurrentConfigFileName is { } current)
            _listFiles.SelectedItem = current;
    }

    private void LoadSelected()
    {
        // With no selection, a warning is logged and the configuration is left untouched.
        if (_listFiles.SelectedItem is not string name)
        {
            AppendLog("⚠️ Выберите файл конфигурации");
            return;
        }

        Apply(() =>
        {
            // The path is rebuilt from the folder and the displayed file name. It is saved only if
            // LoadConfiguration returns without throwing, because an exception skips the next
            // line.
            var path = Path.Combine(ConfigurationManager.ConfigDirectory, name);
            ConfigurationManager.LoadConfiguration(path);
            ConfigurationManager.SaveConfigPath(path);
        }, $"✅ Загружена конфигурация {name}");
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog { Filter = "DCF (*.DCF)|*.DCF|Все файлы (*.*)|*.*", Title = "Импорт файла конфигурации" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        // Only the file name is kept, so the file is copied into the configuration folder under
        // the same name.
        var name = Path.GetFileName(dialog.FileName);
        try
        {
            // A failed copy is only logged; the list is still refreshed and the name is selected
            // again.
            ConfigurationManager.CopyDcfFile(dialog.FileName, name);
            AppendLog($"📁 Файл {name} скопирован в {ConfigurationManager.ConfigDirectory}");
        }
        catch (Exception ex)
        {
            AppendLog($"❌ Импорт {name}: {ex.Message}");
        }

        FillFiles();
        // The imported file is only selected here; it is not loaded until «Загрузить» is clicked.
        _listFiles.SelectedItem = name;
    }

    /// <summary>
    /// Reload uses the same Apply path as Load, so it gets the same logging and refresh.
    /// </summary>
    private void Reload() => Apply(ConfigurationManager.ReloadConfiguration, "🔄 Конфигурация перезагружена");

    private void Apply(Action change, string done)
    {
        try
        {
            change();
            // The parameter count is read after the change, so it describes the configuration that
            // is now loaded.
            AppendLog(done + $": параметров памяти {ConfigurationManager.CurrentConfiguration.GetAllMemoryParameters().Count}");
        }
        catch (Exception ex)
        {
            AppendLog("❌ " + ex.Message);
        }

        // The refresh and the event run after both success and failure, so the window re-checks
        // its buttons whatever state the configuration was left in.
        FillFiles();
        RequestUIUpdate?.Invoke(this, EventArgs.Empty);
    }
}
