/*
 * Holds the shared fonts, row height and colours that the utility's forms and controls take their
 * look from. Every font is a single static instance reused by each control that refers to it.
 */
namespace HartLevelMonitor.UI.Helpers;

public static class AppTheme {
    private const string FontFamily = "Arial";
    private const string MonoFontFamily = "Consolas";

    /// <summary>Шрифт полей значений на вкладках с параметрами.</summary>
    private const string TabFontFamily = "Microsoft Sans Serif";

    /// <summary>Высота строки-параметра (в пикселях).</summary>
    public const int ParamRowHeight = 36;

    /// <summary>
    /// These fonts are created once and shared, so a control that uses one must not dispose it, or
    /// every other control using it would be left with a disposed font.
    /// </summary>
    public static readonly Font GroupBoxTitle = new(FontFamily, 10F, FontStyle.Bold);
    public static readonly Font GroupBoxContent = new(FontFamily, 10F);
    /// <summary>
    /// Used for the value text boxes and unit labels once UsePlainValueFont in the buoy section has
    /// run.
    /// </summary>
    public static readonly Font TabContent = new(TabFontFamily, 8.25F);
    public static readonly Font Label = new(FontFamily, 10F);
    /// <summary>
    /// Also serves as the font for combo boxes, captions and value text boxes in the settings tab,
    /// not just for buttons.
    /// </summary>
    public static readonly Font Button = new(FontFamily, 9F);
    public static readonly Font ButtonBold = new(FontFamily, 9F, FontStyle.Bold);
    public static readonly Font Hint = new(FontFamily, 9F, FontStyle.Italic);
    public static readonly Font Small = new(FontFamily, 8F);
    public static readonly Font SidePanelTitle = new(FontFamily, 9F, FontStyle.Bold);
    public static readonly Font SidePanelLabel = new(FontFamily, 8F);
    public static readonly Font SidePanelButton = new(FontFamily, 8F);
    public static readonly Font HeaderExtraLarge = new(FontFamily, 16F, FontStyle.Bold);
    public static readonly Font HeaderLarge = new(FontFamily, 12F, FontStyle.Bold);
    public static readonly Font HeaderMedium = new(FontFamily, 11F, FontStyle.Bold);
    public static readonly Font DisplayPlaceholder = new(FontFamily, 14F);
    public static readonly Font ChartAxisTitle = new(FontFamily, 10F, FontStyle.Bold);
    public static readonly Font ChartAxisLabel = new(FontFamily, 8F);
    public static readonly Font ChartLegend = new(FontFamily, 9F);
    public static readonly Font ChartAnnotation = new(FontFamily, 9F);
    public static readonly Font Mono = new(MonoFontFamily, 10F);
    public static readonly Font MonoSmall = new(MonoFontFamily, 9F);
    public static readonly Font MonoCompact = new(MonoFontFamily, 8F);

    /// <summary>
    /// The background given to a new value box while it still shows the placeholder text.
    /// </summary>
    public static readonly Color EmptyFieldBackground = Color.FromArgb(255, 255, 200);
    public static readonly Color SectionBorderColor = Color.FromArgb(210, 210, 210);
    public static readonly Color ReadValueBackground = Color.White;
    /// <summary>
    /// The main brand colour as RGB (85, 46, 128).
    /// </summary>
    public static readonly Color BrandPrimary = Color.FromArgb(85, 46, 128);
}
