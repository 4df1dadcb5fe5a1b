/*
 * Hosts the device's settings sections as pages of one inner multiline TabControl and is their
 * single entry point from outside. Each section is built in the constructor from a service
 * factory, in the order of SectionTitles. Their log messages and the testing section's
 * running-test notifications are re-raised from this control. When the connection changes, the
 * current driver and address are pushed to every section.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Вкладка «Настройки УРМ-1-07»: восемь разделов во внутреннем <see cref="TabControl"/>.
/// Каждый раздел — самостоятельная вкладка; подключение и журнал передаются им от этой вкладки.
/// Сервисы разделов передаются снаружи фабриками.
/// </summary>
public sealed class UrmSettingsTabControl : BaseTabControl
{
    /// <summary>
    /// Index i titles the page for _sections[i]; the array length also sets how many sections
    /// exist, so the constructor must fill every index.
    /// </summary>
    private static readonly string[] SectionTitles =
    {
        "Токовая петля",
        "Частотный выход",
        "Импульсный выход",
        "Логический выход",
        "Сервис",
        "Дисплей",
        "Настройки УЗ Сигнала",
        "Тестирование"
    };

    private readonly BaseTabControl[] _sections;

    /// <summary>
    /// Сообщает о запуске и завершении теста на вкладке «Тестирование».
    /// </summary>
    public event EventHandler<string?>? RunningTestChanged;

    public UrmSettingsTabControl(
        Func<UrmCurrentLoopScaleService?> getCurrentLoopScale,
        Func<UrmFrequencyOutputService?> getFrequencyOutput,
        Func<UrmPulseOutputService?> getPulseOutput,
        Func<UrmInterfaceSwitchService?> getInterfaceSwitch,
        Func<UrmServiceSettingsService?> getServiceSettings,
        Func<UrmUltrasoundSignalService?> getUltrasoundSignal,
        Func<UrmOutputTestService?> getOutputTests)
    {
        // Fails here before any section is built.
        ArgumentNullException.ThrowIfNull(getCurrentLoopScale);
        ArgumentNullException.ThrowIfNull(getFrequencyOutput);
        ArgumentNullException.ThrowIfNull(getPulseOutput);
        ArgumentNullException.ThrowIfNull(getInterfaceSwitch);
        ArgumentNullException.ThrowIfNull(getServiceSettings);
        ArgumentNullException.ThrowIfNull(getUltrasoundSignal);
        ArgumentNullException.ThrowIfNull(getOutputTests);

        // Порядок разделов совпадает с SectionTitles.
        _sections = new BaseTabControl[SectionTitles.Length];
        _sections[0] = new UrmCurrentLoopSettingsControl(getCurrentLoopScale);
        _sections[1] = new UrmFrequencyOutputSettingsControl(getFrequencyOutput);
        _sections[2] = new UrmPulseOutputSettingsControl(getPulseOutput);
        _sections[3] = new UrmLogicOutputSettingsControl(getInterfaceSwitch);
        _sections[4] = new UrmServiceSettingsControl(getServiceSettings);
        // The display section reuses the interface-switch factory also given to the logic-output
        // section.
        _sections[5] = new UrmDisplaySettingsControl(getInterfaceSwitch);
        _sections[6] = new UrmUltrasoundSignalControl(getUltrasoundSignal);
        UrmTestingTabControl testing = new(getOutputTests);
        // Re-raised with this control as sender, so listeners subscribe here rather than to the
        // nested testing section.
        testing.RunningTestChanged += (_, title) => RunningTestChanged?.Invoke(this, title);
        _sections[7] = testing;

        // Сообщения разделов идут в журнал этой вкладки.
        foreach (BaseTabControl section in _sections)
        {
            // An unfilled slot in _sections would be null here and throw when subscribing.
            section.LogMessage += (_, message) => AppendLog(message);
        }

        BuildUi();
    }

    protected override void OnConnectionUpdated()
    {
        // Sections receive this tab's HartDriver and DeviceAddress as they stand after the base
        // handler.
        base.OnConnectionUpdated();

        foreach (BaseTabControl section in _sections)
        {
            section.UpdateConnection(HartDriver, DeviceAddress);
        }
    }

    // ---------- Построение UI ----------

    private void BuildUi()
    {
        // Layout is suspended while the pages are added, and ResumeLayout(false) resumes without
        // forcing an immediate layout pass.
        SuspendLayout();

        BackColor = SystemColors.Control;

        // Multiline lets the eight titles wrap into several rows.
        TabControl sub = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            Padding = new System.Drawing.Point(Dpi(8), Dpi(4))
        };

        for (int i = 0; i < _sections.Length; i++)
        {
            TabPage page = new()
            {
                Name = "tabPageUrmSettings" + i,
                Text = SectionTitles[i],
                UseVisualStyleBackColor = true,
                Padding = DpiPadding(4),
                BackColor = SystemColors.Control
            };

            page.Controls.Add(_sections[i]);
            sub.TabPages.Add(page);
        }

        Controls.Add(sub);

        ResumeLayout(false);
    }
}
