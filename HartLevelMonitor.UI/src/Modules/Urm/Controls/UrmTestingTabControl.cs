/*
 * Hosts four test pages (the current loop and three stimulus pages) stacked in titled group boxes
 * inside a scrolling panel. It forwards their log messages, pushes connection updates to each page
 * and keeps them mutually exclusive. Each page's wait delegate stops all the other pages before
 * its own start is sent. Whenever a page's running state changes, the tab raises
 * RunningTestChanged with the name of the first running test, or null.
 */
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

// Each page is one start/stop test block, titled by exactly what it drives.
public sealed class UrmTestingTabControl : BaseTabControl
{
    private readonly UrmTestPageControl[] _pages;

    public event EventHandler<string?>? RunningTestChanged;

    public UrmTestingTabControl(Func<UrmOutputTestService?> getTests)
    {
        ArgumentNullException.ThrowIfNull(getTests);

        // The lambdas read _pages only when a start runs, after the array is assigned, so indexing
        // it here is valid.
        _pages =
        [
            new UrmCurrentLoopTestControl(getTests, () => StopOthers(_pages[0])),
            new UrmStimulusTestControl(UrmStimulusKind.Frequency, getTests, () => StopOthers(_pages[1])),
            new UrmStimulusTestControl(UrmStimulusKind.Pulse, getTests, () => StopOthers(_pages[2])),
            new UrmStimulusTestControl(UrmStimulusKind.Flow, getTests, () => StopOthers(_pages[3])),
        ];
        foreach (var page in _pages)
        {
            page.LogMessage += (_, message) => AppendLog(message);
            page.RunningStateChanged += (_, _) => ReportRunningTest();
        }

        string[] titles =
        [
            "Токовая петля",
            "Частотный выход",
            "Импульсный выход",
            "Имитация расхода",
        ];
        // Input rows per block, in page order. If Dpi returned its argument unchanged, the blocks
        // would be 32*6+80=272 and 32*1+80=112 pixels high.
        int[] fieldRows = [6, 1, 1, 1];
        var scroll = new Panel
        {
            AutoScroll = true,
            Dock = DockStyle.Fill,
        };
        var body = new TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = DockStyle.Top,
            Padding = DpiPadding(4),
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Starts with 8 to cover the 4-unit body padding at top and bottom.
        var bodyHeight = Dpi(8);
        for (var i = 0; i < _pages.Length; i++)
        {
            var height = BlockHeight(fieldRows[i]);
            bodyHeight += height;
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            body.Controls.Add(CreateBlock(titles[i], _pages[i]), 0, i);
        }
        // The body is docked to the top with an explicit height, so the scroll panel scrolls once
        // the blocks exceed the visible area.
        body.Height = bodyHeight;
        scroll.Controls.Add(body);
        Controls.Add(scroll);
        Dock = DockStyle.Fill;
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        foreach (var page in _pages)
        {
            page.UpdateConnection(HartDriver, DeviceAddress);
        }
    }

    // Each block grows by whole table rows over a fixed base height.
    private int BlockHeight(int fieldRows) => Dpi(32) * fieldRows + Dpi(80);

    private Control CreateBlock(string title, UrmTestPageControl page)
    {
        var block = new GroupBox
        {
            Text = title,
            Font = AppTheme.GroupBoxTitle,
            Dock = DockStyle.Fill,
            Padding = DpiPadding(8, 4, 8, 4),
            Margin = new Padding(0, 0, 0, Dpi(8)),
        };
        page.Dock = DockStyle.Fill;
        block.Controls.Add(page);
        return block;
    }

    // Test modes are mutually exclusive: starting one stops the others.
    private Task StopOthers(UrmTestPageControl current)
    {
        // Pages that are idle return completed tasks, so WhenAll finishes at once when nothing
        // else is running.
        var stops = new List<Task>();
        foreach (var page in _pages)
        {
            if (page is not null && !ReferenceEquals(page, current))
                stops.Add(page.RequestStop());
        }
        return Task.WhenAll(stops);
    }

    private void ReportRunningTest()
    {
        // Stays null when no page runs. Otherwise it takes the first running page in array order.
        string? runningTest = null;
        foreach (var page in _pages)
        {
            if (page.IsTestRunning)
            {
                runningTest = page.TestName;
                break;
            }
        }
        RunningTestChanged?.Invoke(this, runningTest);
    }
}
