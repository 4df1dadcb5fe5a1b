// Stand-in for System.Windows.Forms.DataVisualization.Charting (not part of the program). Mono ships
// that assembly as an empty shell, so on Linux the program's chart controls are built against this
// small replacement: only the types and members the program calls, in the same namespace, with the
// drawing handed on to ZedGraph. The model (areas, axes, series, legends) is kept here and copied into
// ZedGraph's GraphPane each time the chart paints or is saved.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ZedGraph;
using ZedAxis = ZedGraph.Axis;

namespace System.Windows.Forms.DataVisualization.Charting;

public enum SeriesChartType { Line, Point }

public enum ChartDashStyle { NotSet, Solid, Dash, Dot }

public enum ChartValueType { Auto, Double }

public enum AxisType { Primary, Secondary }

public enum AxisArrowStyle { None, Triangle }

public enum IntervalAutoMode { FixedCount, VariableCount }

public enum Docking { Top, Right, Bottom, Left }

public enum ChartImageFormat { Png, Jpeg, Bmp }

public enum ChartElementType { Nothing, AxisLabels }

/// <summary>Chart control: a ZedGraph control drawn from this model.</summary>
public class Chart : ZedGraphControl
{
    public Chart()
    {
        ChartAreas = new ChartAreaCollection(this);
        Series = new SeriesCollection(this);
        Legends = new NotifyingCollection<Legend>(this);
        IsShowContextMenu = false;
        IsEnableZoom = false;
        IsEnableWheelZoom = false;
        GraphPane.Title.IsVisible = false;
        GraphPane.IsFontsScaled = false;
    }

    public ChartAreaCollection ChartAreas { get; }

    public SeriesCollection Series { get; }

    public NotifyingCollection<Legend> Legends { get; }

    public PrintingManager Printing => _printing ??= new PrintingManager(this);

    private PrintingManager? _printing;

    /// <summary>Raised for every axis label; a handler may replace the text.</summary>
    public event EventHandler<FormatNumberEventArgs>? FormatNumber;

    public void SaveImage(string fileName, ChartImageFormat format)
    {
        using var image = RenderImage();
        image.Save(fileName, ToImageFormat(format));
    }

    public void SaveImage(Stream stream, ChartImageFormat format)
    {
        using var image = RenderImage();
        image.Save(stream, ToImageFormat(format));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Synchronize();
        base.OnPaint(e);
    }

    internal Bitmap RenderImage()
    {
        Synchronize();
        var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(BackColor);
            MasterPane.Draw(graphics);
        }
        return bitmap;
    }

    private static ImageFormat ToImageFormat(ChartImageFormat format) => format switch
    {
        ChartImageFormat.Jpeg => ImageFormat.Jpeg,
        ChartImageFormat.Bmp => ImageFormat.Bmp,
        _ => ImageFormat.Png,
    };

    /// <summary>Copies the model into the GraphPane.</summary>
    private void Synchronize()
    {
        var pane = GraphPane;
        pane.Rect = new RectangleF(0, 0, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        pane.Fill = new Fill(BackColor);
        pane.Border.IsVisible = false;
        pane.CurveList.Clear();
        pane.GraphObjList.Clear();
        // Only the first chart area, and below only the first legend, are drawn; the library draws
        // every area and legend in its collections.
        var area = ChartAreas.Count > 0 ? ChartAreas[0] : null;
        if (area != null)
        {
            pane.Chart.Fill = new Fill(area.BackColor);
            pane.Chart.Border.Color = area.BorderColor;
            pane.Chart.Border.Width = area.BorderWidth;
            // The border shows whenever BorderWidth is above zero and BorderDashStyle is ignored;
            // in the library the area's BorderDashStyle defaults to NotSet, which draws no border.
            pane.Chart.Border.IsVisible = area.BorderWidth > 0;
            area.AxisX.ApplyTo(pane.XAxis, this);
            area.AxisY.ApplyTo(pane.YAxis, this);
            area.AxisY2.ApplyTo(pane.Y2Axis, this);
        }

        bool secondaryUsed = false;
        foreach (var series in Series)
        {
            if (!series.Enabled)
                continue;
            var points = new PointPairList();
            foreach (var point in series.Points)
                points.Add(point.XValue, point.IsEmpty ? PointPairBase.Missing : point.YValues[0]);
            var label = series.IsVisibleInLegend ? series.LegendText ?? series.Name : string.Empty;
            var curve = pane.AddCurve(label, points, series.Color,
                series.ChartType == SeriesChartType.Point ? SymbolType.Circle : SymbolType.None);
            curve.Line.IsVisible = series.ChartType == SeriesChartType.Line;
            curve.Line.Width = Math.Max(1, series.BorderWidth);
            ApplyDash(curve.Line, series.BorderDashStyle);
            curve.Symbol.Size = series.MarkerSize;
            curve.Symbol.Fill = new Fill(series.Color);
            curve.IsY2Axis = series.YAxisType == AxisType.Secondary;
            curve.Label.IsVisible = series.IsVisibleInLegend;
            secondaryUsed |= curve.IsY2Axis;
            if (series.IsValueShownAsLabel)
            {
                foreach (var point in series.Points.Where(point => !point.IsEmpty))
                {
                    var text = new TextObj(point.YValues[0].ToString(string.IsNullOrEmpty(series.LabelFormat) ? "G" : series.LabelFormat, Globalization.CultureInfo.CurrentCulture),
                        point.XValue, point.YValues[0], curve.IsY2Axis ? CoordType.AxisXY2Scale : CoordType.AxisXYScale, AlignH.Center, AlignV.Bottom);
                    text.FontSpec.Border.IsVisible = false;
                    text.FontSpec.Fill.IsVisible = false;
                    pane.GraphObjList.Add(text);
                }
            }
        }

        pane.Y2Axis.IsVisible = secondaryUsed;
        var legend = Legends.Count > 0 ? Legends[0] : null;
        pane.Legend.IsVisible = legend != null && legend.Enabled;
        if (legend != null)
        {
            pane.Legend.Position = legend.Docking switch
            {
                Docking.Top => LegendPos.Top,
                Docking.Left => LegendPos.Left,
                Docking.Right => LegendPos.Right,
                _ => LegendPos.Bottom,
            };
            pane.Legend.Fill = new Fill(legend.BackColor);
            pane.Legend.Border.IsVisible = false;
            if (legend.Font != null)
                pane.Legend.FontSpec = Font(legend.Font, Color.Black);
        }

        using (var graphics = CreateGraphics())
            pane.AxisChange(graphics);
    }

    internal string FormatLabel(double value, string format)
    {
        var args = new FormatNumberEventArgs(value, value.ToString(format, Globalization.CultureInfo.CurrentCulture));
        FormatNumber?.Invoke(this, args);
        return args.LocalizedValue;
    }

    internal static FontSpec Font(Drawing.Font font, Color color)
    {
        var spec = new FontSpec(font.FontFamily.Name, font.SizeInPoints, color, font.Bold, font.Italic, font.Underline);
        spec.Border.IsVisible = false;
        spec.Fill.IsVisible = false;
        return spec;
    }

    internal static void ApplyDash(LineBase line, ChartDashStyle style)
    {
        line.Style = style switch
        {
            ChartDashStyle.Dash => Drawing.Drawing2D.DashStyle.Dash,
            ChartDashStyle.Dot => Drawing.Drawing2D.DashStyle.Dot,
            _ => Drawing.Drawing2D.DashStyle.Solid,
        };
    }
}

/// <summary>A collection that repaints its chart when it changes.</summary>
/// <summary>Printing of the chart as an image: page setup and preview.</summary>
public sealed class PrintingManager
{
    private readonly Chart _chart;

    internal PrintingManager(Chart chart)
    {
        _chart = chart;
        PrintDocument = new Drawing.Printing.PrintDocument();
        PrintDocument.PrintPage += (_, e) =>
        {
            using var image = _chart.RenderImage();
            var bounds = e.MarginBounds;
            var scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            e.Graphics!.DrawImage(image, bounds.Left, bounds.Top, image.Width * scale, image.Height * scale);
        };
    }

    public Drawing.Printing.PrintDocument PrintDocument { get; }

    public void PrintPreview()
    {
        using var dialog = new PrintPreviewDialog { Document = PrintDocument };
        dialog.ShowDialog(_chart);
    }
}

/// <summary>A collection that repaints its owner chart on each change.</summary>
public class NotifyingCollection<T> : Collection<T>
{
    internal NotifyingCollection(Control? owner) => Owner = owner;

    /// <summary>The chart; a series' points get it when the series joins the chart.</summary>
    internal Control? Owner { get; set; }

    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        Owner?.Invalidate();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        Owner?.Invalidate();
    }

    protected override void ClearItems()
    {
        base.ClearItems();
        Owner?.Invalidate();
    }
}

public sealed class ChartAreaCollection : NotifyingCollection<ChartArea>
{
    internal ChartAreaCollection(Control owner) : base(owner)
    {
    }

    protected override void InsertItem(int index, ChartArea item)
    {
        item.Owner = Owner;
        base.InsertItem(index, item);
    }
}

public sealed class SeriesCollection : NotifyingCollection<Series>
{
    internal SeriesCollection(Control owner) : base(owner)
    {
    }

    protected override void InsertItem(int index, Series item)
    {
        item.Points.Owner = Owner;
        base.InsertItem(index, item);
    }

    public Series this[string name] => this.First(series => series.Name == name);
}

public class ChartArea
{
    public ChartArea(string name) => Name = name;

    public string Name { get; }

    public Color BackColor { get; set; } = Color.White;

    public Color BorderColor { get; set; } = Color.Black;

    public int BorderWidth { get; set; } = 1;

    public ChartDashStyle BorderDashStyle { get; set; }

    public Axis AxisX { get; } = new();

    public Axis AxisY { get; } = new();

    public Axis AxisY2 { get; } = new();

    public Cursor CursorX { get; } = new();

    public Cursor CursorY { get; } = new();

    internal Control? Owner { get; set; }

    /// <summary>Scales from the data again; the chart recomputes its axes when it repaints.</summary>
    public void RecalculateAxesScale() => Owner?.Invalidate();
}

public class Axis
{
    public string Title { get; set; } = string.Empty;

    public Drawing.Font? TitleFont { get; set; }

    public Color TitleForeColor { get; set; } = Color.Black;

    public LabelStyle LabelStyle { get; } = new();

    public Grid MajorGrid { get; } = new();

    /// <summary>
    /// ArrowStyle, IntervalAutoMode and IsLabelAutoFit are only stored and never passed to
    /// ZedGraph, so, unlike the library, Triangle draws no arrow.
    /// </summary>
    public AxisArrowStyle ArrowStyle { get; set; }

    /// <summary>NaN: from the data.</summary>
    public double Minimum { get; set; } = double.NaN;

    /// <summary>NaN: from the data.</summary>
    public double Maximum { get; set; } = double.NaN;

    /// <summary>0 or NaN: chosen from the range.</summary>
    public double Interval { get; set; }

    public IntervalAutoMode IntervalAutoMode { get; set; }

    public bool IsLabelAutoFit { get; set; } = true;

    public bool IsStartedFromZero { get; set; } = true;

    public AxisScaleView ScaleView { get; } = new();

    public AxisScrollBar ScrollBar { get; } = new();

    internal void ApplyTo(ZedAxis axis, Chart chart)
    {
        axis.Title.Text = Title;
        axis.Title.IsVisible = !string.IsNullOrEmpty(Title);
        if (TitleFont != null)
            axis.Title.FontSpec = Chart.Font(TitleFont, TitleForeColor);
        else
            axis.Title.FontSpec.FontColor = TitleForeColor;
        if (LabelStyle.Font != null)
            axis.Scale.FontSpec = Chart.Font(LabelStyle.Font, LabelStyle.ForeColor);
        else
            axis.Scale.FontSpec.FontColor = LabelStyle.ForeColor;

        axis.MajorGrid.IsVisible = MajorGrid.Enabled;
        axis.MajorGrid.Color = MajorGrid.LineColor;
        axis.MajorGrid.DashOff = MajorGrid.LineDashStyle == ChartDashStyle.Solid ? 0 : 4;
        axis.MajorGrid.DashOn = 4;

        var minimum = ScaleView.IsZoomed ? ScaleView.ViewMinimum : Minimum;
        var maximum = ScaleView.IsZoomed ? ScaleView.ViewMaximum : Maximum;
        axis.Scale.MinAuto = double.IsNaN(minimum);
        axis.Scale.MaxAuto = double.IsNaN(maximum);
        if (!axis.Scale.MinAuto)
            axis.Scale.Min = minimum;
        if (!axis.Scale.MaxAuto)
            axis.Scale.Max = maximum;
        axis.Scale.MajorStepAuto = double.IsNaN(Interval) || Interval <= 0;
        if (!axis.Scale.MajorStepAuto)
            axis.Scale.MajorStep = Interval;
        axis.Scale.MinGrace = IsStartedFromZero ? 0 : 0.05;
        axis.CrossAuto = true;

        var format = LabelStyle.Format;
        axis.ScaleFormatEvent -= FormatHandler;
        FormatHandler = (_, _, value, _) => chart.FormatLabel(value, string.IsNullOrEmpty(format) ? "G" : format);
        axis.ScaleFormatEvent += FormatHandler;
    }

    private ZedAxis.ScaleFormatHandler? FormatHandler { get; set; }
}

public class LabelStyle
{
    public Drawing.Font? Font { get; set; }

    public string Format { get; set; } = string.Empty;

    public Color ForeColor { get; set; } = Color.Black;
}

public class Grid
{
    public bool Enabled { get; set; } = true;

    public Color LineColor { get; set; } = Color.Black;

    public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
}

/// <summary>The visible part of an axis; zooming shows a part of the range.</summary>
public class AxisScaleView
{
    public bool Zoomable { get; set; }

    public bool IsZoomed { get; private set; }

    internal double ViewMinimum { get; private set; } = double.NaN;

    internal double ViewMaximum { get; private set; } = double.NaN;

    public void Zoom(double viewStart, double viewEnd)
    {
        ViewMinimum = viewStart;
        ViewMaximum = viewEnd;
        IsZoomed = true;
    }

    public void ZoomReset() => ZoomReset(1);

    /// <summary>Resets the zoom; 0 resets every level.</summary>
    public void ZoomReset(int numberOfViews)
    {
        // numberOfViews is ignored and the one stored view is always cleared; the library keeps a
        // zoom history and undoes only the given number of levels, with 0 undoing all.
        IsZoomed = false;
        ViewMinimum = double.NaN;
        ViewMaximum = double.NaN;
    }
}

public class AxisScrollBar
{
    public bool Enabled { get; set; }
}

public class Cursor
{
    /// <summary>
    /// Both flags are only stored and nothing reads them, so no cursor or range selection appears,
    /// whereas in the library they let the user place a cursor and select a range.
    /// </summary>
    public bool IsUserEnabled { get; set; }

    public bool IsUserSelectionEnabled { get; set; }
}

public class Series
{
    public Series(string name)
    {
        Name = name;
        Points = new DataPointCollection();
    }

    public string Name { get; }

    public SeriesChartType ChartType { get; set; }

    /// <summary>
    /// Defaults to blue; in the library the default is Color.Empty and the chart takes each series'
    /// colour from its palette.
    /// </summary>
    public Color Color { get; set; } = Color.Blue;

    public int BorderWidth { get; set; } = 1;

    public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;

    public ChartValueType XValueType { get; set; }

    public string? LegendText { get; set; }

    public bool IsVisibleInLegend { get; set; } = true;

    public bool Enabled { get; set; } = true;

    public AxisType YAxisType { get; set; }

    public bool IsValueShownAsLabel { get; set; }

    public string LabelFormat { get; set; } = string.Empty;

    public int MarkerSize { get; set; } = 5;

    /// <summary>
    /// Stored only: empty points always just break the line, while the library draws them with
    /// these properties.
    /// </summary>
    public DataPointCustomProperties EmptyPointStyle { get; } = new();

    public DataPointCollection Points { get; }
}

public class DataPointCustomProperties
{
    public Color Color { get; set; }

    public int BorderWidth { get; set; }

    public Color BorderColor { get; set; }
}

public class DataPointCollection : NotifyingCollection<DataPoint>
{
    internal DataPointCollection() : base(null)
    {
    }

    /// <summary>Adds a point and returns its index.</summary>
    public int AddXY(double x, double y)
    {
        Add(new DataPoint(x, y));
        return Count - 1;
    }
}

public class DataPoint
{
    public DataPoint(double x, double y)
    {
        XValue = x;
        YValues = new[] { y };
    }

    public double XValue { get; set; }

    public double[] YValues { get; set; }

    /// <summary>An empty point breaks the line.</summary>
    public bool IsEmpty { get; set; }
}

public class Legend
{
    public Legend()
        : this("Legend1")
    {
    }

    public Legend(string name) => Name = name;

    public string Name { get; }

    public bool Enabled { get; set; } = true;

    public Docking Docking { get; set; } = Docking.Right;

    /// <summary>
    /// Stored only; ZedGraph places the legend along its edge by itself, unlike the library, which
    /// aligns it by this value.
    /// </summary>
    public StringAlignment Alignment { get; set; }

    public Drawing.Font? Font { get; set; }

    public Color BackColor { get; set; } = Color.White;
}

public class FormatNumberEventArgs : EventArgs
{
    internal FormatNumberEventArgs(double value, string localizedValue)
    {
        Value = value;
        LocalizedValue = localizedValue;
    }

    public double Value { get; }

    public string LocalizedValue { get; set; }

    /// <summary>
    /// Always AxisLabels, as this stub raises FormatNumber only for axis labels; the library also
    /// raises it for other elements and reports which one.
    /// </summary>
    public ChartElementType ElementType => ChartElementType.AxisLabels;
}
