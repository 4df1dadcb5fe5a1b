using System.IO;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;
using Xunit;
using static HartLevelMonitor.Tests.MainWindowTests;

namespace HartLevelMonitor.Tests;

/// <summary>The UltraFlex1300 module's tabs, as the module builds them, against the stand-in.</summary>
[Collection(DeviceLinkCollection.Name)]
public class UltraFlexJobTests
{
    [Fact]
    public void EchogramIsReadDrawnAndSaved()
    {
        var shown = new List<string>();
        var file = Path.Combine(Path.GetTempPath(), $"echogram_{Guid.NewGuid():N}.jpg");
        using var standIn = StandIn.Start("UltraFlex1300", extra: "--sv 2.0");
        WithMainWindow(DeviceKind.UltraFlex1300, form =>
        {
            Ui.Connect(form);
            var graph = Descendants(form).OfType<GraphTabControl>().Single();
            var chart = Descendants(graph).OfType<Chart>().Single();
            Show(graph);
            var loaded = false;
            graph.ChartDataLoaded += (_, _) => loaded = true;

            var read = Descendants(graph).OfType<Button>().Single(b => b.Text == "Читать");
            Assert.True(graph.IsInteractionAvailable());
            Assert.True(read.Enabled);
            read.PerformClick();
            Assert.True(Ui.PumpUntil(() => loaded, 30000), Ui.Log(form).Substring(Math.Max(0, Ui.Log(form).Length - 1500)));
            Assert.Equal(200, chart.Series["echo"].Points.Count);
            // The surface peak P2 stands at the distance the device reports (SV = 2 m).
            Assert.Equal(2.0, chart.Series["peaks"].Points[1].XValue, 2);

            using (Ui.AnswerDialogs(form, shown, file))
            {
                Descendants(graph).OfType<Button>().Single(b => b.Text == "Сохранить").PerformClick();
                Assert.True(Ui.PumpUntil(() => File.Exists(file)));
            }
            Assert.True(new FileInfo(file).Length > 0);
        });
        File.Delete(file);
    }

    /// <summary>Selects every tab page on the way to the control, as a user opening it would.</summary>
    internal static void Show(Control control)
    {
        for (var parent = control.Parent; parent != null; parent = parent.Parent)
        {
            if (parent is TabPage page && page.Parent is TabControl tabs)
                tabs.SelectedTab = page;
        }
        Application.DoEvents();
    }

    internal static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
