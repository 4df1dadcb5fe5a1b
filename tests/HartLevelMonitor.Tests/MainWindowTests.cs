using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Services;
using HartLevelMonitor.UI.Shell;
using Xunit;

namespace HartLevelMonitor.Tests;

/// <summary>The main window as Program builds it: a registry of the three devices, then MainForm.</summary>
[Collection(DeviceLinkCollection.Name)]
public class MainWindowTests
{
    internal static readonly DeviceRegistry Registry = new(new IDeviceDefinition[]
    {
        new UltraFlex1300DeviceDefinition(),
        new UrmDeviceDefinition(),
        new UltraBuoyDeviceDefinition(),
    });

    /// <summary>Opens the main window for a device, runs <paramref name="use"/> and closes it.</summary>
    internal static void WithMainWindow(DeviceKind kind, Action<MainForm> use, UserRole role = UserRole.User)
    {
        using var form = new MainForm(Registry.Get(kind), role, new AuthenticationService(Registry));
        form.Show();
        Application.DoEvents();
        try
        {
            use(form);
        }
        finally
        {
            form.Close();
        }
    }

    internal static T Find<T>(Control parent, string name) where T : Control =>
        (T)parent.Controls.Find(name, true).Single();

    internal static TabPage[] Tabs(MainForm form) =>
        Find<TabControl>(form, "tabControlMain").TabPages.Cast<TabPage>().ToArray();

    [Theory]
    [InlineData(DeviceKind.UltraFlex1300, "Базовые настройки", "Диагностика")]
    [InlineData(DeviceKind.Urm, "Информация", "График расхода", "Эхограмма", "Ошибки", "Журналы", "Настройки")]
    [InlineData(DeviceKind.UltraBuoy, "Настройки", "График уровня", "Ошибки", "Калибровка")]
    public void OpensWithTheModuleTabs(DeviceKind kind, params string[] tabs)
    {
        WithMainWindow(kind, form =>
        {
            Assert.Equal(Registry.Get(kind).WindowTitle, form.Text);
            Assert.Equal("Подключение", Tabs(form)[0].Text);
            // Each module tab is there and holds what the module built into it.
            foreach (var text in tabs)
                Assert.NotEmpty(Assert.Single(Tabs(form), page => page.Text == text).Controls);
        });
    }
}
