using System;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Services;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.UI.Forms;

namespace HartLevelMonitor;

static class Program
{
    /// <summary>Entry point of the application.</summary>
    [STAThread]
    static void Main()
    {
        // Custom initialization (ApplicationConfiguration.Initialize() not available for .NET 8)
        ApplicationConfiguration.Initialize();

        // This routes UI-thread exceptions to ThreadException instead of ending the process. It
        // must be set before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowFatalError(e.Exception);
        // This covers exceptions on other threads. ExceptionObject need not be an Exception, so
        // other objects are ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) ShowFatalError(ex);
        };

        try
        {
            RunApplication();
        }
        catch (Exception ex)
        {
            ShowFatalError(ex);
        }
    }

    private static void RunApplication()
    {
        var registry = new DeviceRegistry(new IDeviceDefinition[]
        {
            new UltraFlex1300DeviceDefinition(),
            new UrmDeviceDefinition(),
            new UltraBuoyDeviceDefinition(),
        });
        var auth = new AuthenticationService(registry);

        // «Файл → Сменить устройство» closes the main window with SwitchToDeviceSelection set,
        // which brings the device choice back; Cancel there ends the program.
        bool switchDevice;
        do
        {
            // Определяем устройство до конструирования главного окна.
            IDeviceDefinition device;
            UserRole role;
            using (var startup = new StartupForm(registry))
            {
                if (startup.ShowDialog() != DialogResult.OK || startup.SelectedDevice is null)
                    return;
                device = startup.SelectedDevice;
                role = startup.SelectedRole;
            }

            switchDevice = RunMainWindow(device, role, auth);
        }
        while (switchDevice);
    }

    private static bool RunMainWindow(IDeviceDefinition device, UserRole role, AuthenticationService auth)
    {
        // Сплэш показываем на фоновом потоке, чтобы он не зависал во время
        // тяжёлой инициализации. Закрывается по событию Shown главного окна.
        //
        // Если конструирование/запуск падает до Show — без этого сплэш-поток
        // (не фоновый) навсегда удерживал бы процесс живым: по завершении мы
        // обязательно закрываем сплэш и пробрасываем исходное исключение.
        SplashForm? splash = null;
        try
        {
            // The splash runs its own message loop on a separate thread.
            splash = SplashForm.ShowOnBackgroundThread();
            // The main form is disposed once Application.Run returns.
            using var mainForm = new MainForm(device, role, auth);
            // The splash closes when the main window is first displayed.
            mainForm.Shown += (_, _) => splash.RequestClose();
            Application.Run(mainForm);
            return mainForm.SwitchToDeviceSelection;
        }
        catch
        {
            splash?.RequestClose();
            throw;
        }
    }

    /// <summary>
    /// Any failure while showing the message is swallowed, so an error handler never throws in
    /// turn.
    /// </summary>
    private static void ShowFatalError(Exception ex)
    {
        try
        {
            MessageBox.Show(
                "Не удалось запустить ULTRA Device Manager.\n\n" + ex.Message,
                "Ошибка запуска",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch { }
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Text rendering must be chosen before the first window is created; false selects
        // GDI-based TextRenderer drawing.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
