using System.Diagnostics;

namespace HartLevelMonitor.Tests;

/// <summary>Drives the program's windows from a test: pumps messages and answers message boxes.</summary>
internal static class Ui
{
    /// <summary>Pumps the message loop until <paramref name="done"/> holds or the time runs out.</summary>
    public static bool PumpUntil(Func<bool> done, int timeoutMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < timeoutMs)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    public static void Pump(int milliseconds) => PumpUntil(() => false, milliseconds);

    /// <summary>Pumps until the window's log has not grown for two seconds.</summary>
    public static void PumpUntilQuiet(Form form, int timeoutMs = 90000)
    {
        var quiet = Stopwatch.StartNew();
        var length = -1;
        PumpUntil(() =>
        {
            if (Log(form).Length != length)
            {
                length = Log(form).Length;
                quiet.Restart();
            }
            return quiet.ElapsedMilliseconds > 2000;
        }, timeoutMs);
    }

    /// <summary>
    /// Closes every window the program opens over <paramref name="owner"/> (message boxes included)
    /// and records the text of its labels, until disposed.
    /// </summary>
    /// <remarks>
    /// A file dialog is answered with <paramref name="fileName"/> when one is given, and a question
    /// with «Yes»; a window that <paramref name="answer"/> takes is left to it.
    /// </remarks>
    public static IDisposable AnswerDialogs(Form owner, List<string> shown, string? fileName = null, Func<Form, bool>? answer = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != owner && form.Visible).ToList())
            {
                shown.Add(form.Text + ": " + string.Join(" ", Texts(form)));
                var name = All(form).OfType<ComboBox>().FirstOrDefault(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                var accept = All(form).OfType<Button>().FirstOrDefault(button => button.Text is "Save" or "Open" or "&Save" or "&Open");
                var yes = All(form).OfType<Button>().FirstOrDefault(button => button.Text is "Yes" or "&Yes");
                if (answer != null && answer(form))
                    continue;
                if (fileName != null && name != null && accept != null)
                {
                    name.Text = fileName;
                    accept.PerformClick();
                }
                else if (yes != null)
                {
                    yes.PerformClick();
                }
                else
                {
                    form.Close();
                }
            }
        };
        timer.Start();
        return timer;
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private static IEnumerable<string> Texts(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child.Text }.Concat(Texts(child)));

    public static T Find<T>(Control parent, string name) where T : Control =>
        (T)parent.Controls.Find(name, true).Single();

    public static string Log(Form form) => Find<TextBox>(form, "textBoxLog").Text;

    /// <summary>Chooses the stand-in's port and connects; returns when the connect button has finished.</summary>
    public static void Connect(MainForm form, int pollingAddress = 0, bool scan = false)
    {
        Find<Button>(form, "buttonRefreshPorts").PerformClick();
        Find<ComboBox>(form, "comboBoxComPorts").SelectedItem = StandIn.Port;
        Find<ComboBox>(form, "comboBoxHartAddress").SelectedIndex = pollingAddress;
        Find<CheckBox>(form, "checkBoxScanHartAddresses").Checked = scan;
        var connect = Find<Button>(form, "buttonConnect");
        connect.PerformClick();
        PumpUntil(() => connect.Enabled && connect.Text != "Подключение...", 90000);
    }
}
