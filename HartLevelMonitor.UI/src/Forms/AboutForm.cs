/*
 * Builds a fixed-size, non-resizable dialog that shows a logo, a product name, a slogan, a version
 * line and one OK button. The constructor calls BuildForm, which stacks two rows in an outer
 * table: a content row that fills the space and a fixed 52-pixel button row. The content row is
 * its own four-row table: a 168-pixel logo row and three auto-sized label rows. The logo tries a
 * primary image file and falls back to a second one. The OK button serves as both the accept and
 * the cancel button.
 */
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Forms;

/// <summary>Диалог «О программе» с логотипом и кнопкой закрытия.</summary>
public sealed class AboutForm : Form
{
    /// <summary>Основной логотип окна.</summary>
    private const string AboutLogoFileName = "about_logo.png";

    /// <summary>Запасной вариант — маленький встроенный логотип.</summary>
    private const string FallbackLogoFileName = "logo.png";
    private const string DialogTitle = "О программе";
    private const string OkButtonText = "OK";
    private const string VersionPrefix = "Версия";

    /// <summary>Создать окно; модальность задаётся вызывающим кодом.</summary>
    public AboutForm()
    {
        BuildForm();
    }

    /// <summary>Собрать каркас окна и дочерние элементы.</summary>
    private void BuildForm()
    {
        Text = DialogTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = SystemColors.Control;
        // With 380 pixels of height, the 52-pixel button row leaves 328 for content. The content
        // padding takes 24 of that (16 top, 8 bottom) and the logo row takes 168, so the three
        // labels share about 136 pixels.
        ClientSize = new Size(480, 380);
        // Child controls that set no Font of their own inherit this one, because Font is an
        // ambient property in WinForms.
        Font = AppTheme.Label;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0),
            BackColor = SystemColors.Control
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // This percent row takes whatever height remains after the 52-pixel absolute row below it.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(
            new RowStyle(SizeType.Absolute, 52f));

        Control content = BuildContentPanel();
        layout.Controls.Add(content, 0, 0);

        // The button is returned through the out parameter so it can be wired as both AcceptButton
        // and CancelButton below.
        FlowLayoutPanel btnBar = BuildButtonBar(out Button okButton);
        layout.Controls.Add(btnBar, 0, 1);

        Controls.Add(layout);
        // Enter and Esc both activate this button. Because its DialogResult is OK, a modally shown
        // dialog closed with Esc also reports OK rather than Cancel.
        AcceptButton = okButton;
        CancelButton = okButton;
    }

    /// <summary>
    /// Lays out the logo, the product name, the slogan and the version as four stacked rows in a
    /// single filling column. Each row holds one control at column 0.
    /// </summary>
    private Control BuildContentPanel()
    {
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16, 16, 16, 8),
            BackColor = SystemColors.Control
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // The fixed height keeps the logo area the same size whatever image is loaded. The
        // remaining rows size themselves to their labels.
        content.RowStyles.Add(
            new RowStyle(SizeType.Absolute, 168f));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        content.Controls.Add(BuildLogoPanel(), 0, 0);
        content.Controls.Add(BuildProductLabel(), 0, 1);
        content.Controls.Add(BuildSloganLabel(), 0, 2);
        content.Controls.Add(BuildVersionLabel(), 0, 3);

        return content;
    }

    /// <summary>Готовит контейнер логотипа в рамке.</summary>
    private static Panel BuildLogoPanel()
    {
        // The white background and 10-pixel padding keep the image off the 3D border.
        Panel panel = new()
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.Fixed3D,
            BackColor = Color.White,
            Padding = new Padding(10)
        };

        // Zoom scales the image to fit the panel while keeping its aspect ratio.
        PictureBox picture = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White
        };

        Image? logo = LoadAboutImage();
        // When neither image loads, the picture box is left with no image and only the white
        // framed area shows.
        if (logo is not null)
        {
            picture.Image = logo;
        }

        panel.Controls.Add(picture);
        return panel;
    }

    /// <summary>Основное лого, при неудаче запасное.</summary>
    private static Image? LoadAboutImage()
    {
        Image? image = ImageHelper.LoadImage(AboutLogoFileName);
        // The fallback file is tried only when the first load returns null. The fallback's result,
        // which may also be null, is returned as is.
        return image ?? ImageHelper.LoadImage(FallbackLogoFileName);
    }

    /// <summary>Подпись имени продукта.</summary>
    private static Label BuildProductLabel()
    {
        // The 12-pixel top margin separates the name from the logo frame above it.
        return new Label
        {
            Text = "ULTRA Device Manager",
            Font = AppTheme.HeaderExtraLarge,
            ForeColor = AppTheme.BrandPrimary,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };
    }

    /// <summary>Мелкий слоган под названием.</summary>
    private static Label BuildSloganLabel()
    {
        return new Label
        {
            Text = "От идеи, к решению!",
            Font = AppTheme.Hint,
            ForeColor = Color.DimGray,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 8),
            TextAlign = ContentAlignment.MiddleCenter
        };
    }

    /// <summary>Строка с номером версии приложения.</summary>
    private static Label BuildVersionLabel()
    {
        // The label reads the prefix, a space, then whatever string AppInfo.GetVersion returns.
        string version = AppInfo.GetVersion();
        return new Label
        {
            Text = VersionPrefix + " " + version,
            Font = AppTheme.Label,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };
    }

    /// <summary>Панель нижних кнопок «OK».</summary>
    private static FlowLayoutPanel BuildButtonBar(out Button okButton)
    {
        // Right-to-left flow places the OK button at the right edge, inset by the 16-pixel right
        // padding.
        FlowLayoutPanel bar = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(12, 4, 16, 12),
            BackColor = SystemColors.Control
        };

        // Setting DialogResult lets a click close a modally shown form with OK without any Click
        // handler.
        okButton = new Button
        {
            Text = OkButtonText,
            DialogResult = DialogResult.OK,
            Size = new Size(90, 28),
            Font = AppTheme.Button,
            Margin = new Padding(0)
        };
        bar.Controls.Add(okButton);

        return bar;
    }
}
