/*
 * Shows one non-modal help window. The left tree is built recursively from HelpContent.Topics. The
 * right panel rebuilds a one-column table of content rows each time a tree node is selected.
 * ShowHelp keeps a single static instance and brings it to the front instead of opening a second
 * window. The constructor must build the controls before filling the tree, because selecting the
 * first node raises AfterSelect, which renders into _contentTable. Wrap widths come from
 * ContentWidth and are fixed when a topic is rendered; only the table width follows later resizes
 * of the scroll panel.
 */
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Forms;

/// <summary>
/// Окно «Справка» — двухпанельный интерфейс:
/// левая панель — дерево тем (TreeView с иерархией),
/// правая панель — прокручиваемое содержимое выбранной темы (блоки).
/// </summary>
public sealed class HelpForm : Form
{
    // ── приватные контролы ────────────────────────────────────────────────────

    private TreeView _treeView = null!;
    private Panel _scrollPanel = null!;
    private TableLayoutPanel _contentTable = null!;

    /// <summary>Единственный экземпляр окна; сбрасывается при закрытии.</summary>
    private static HelpForm? _instance;

    /// <summary>
    /// BuildForm must run first: PopulateTree selects a node, and the handler for that selection
    /// needs _contentTable and _scrollPanel to exist.
    /// </summary>
    private HelpForm()
    {
        BuildForm();
        PopulateTree();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // ПУБЛИЧНЫЙ API
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>Открывает окно «Справка». Если окно уже открыто — выводит его на передний план.</summary>
    public static void ShowHelp(IWin32Window? owner = null)
    {
        // The pattern matches only a non-null instance that is not yet disposed, so a stale
        // reference never gets reactivated.
        if (_instance is { IsDisposed: false })
        {
            _instance.Activate();
            return;
        }

        _instance = new HelpForm();
        // Clearing the field on close means the next ShowHelp call builds a fresh form instead of
        // reusing a disposed one.
        _instance.FormClosed += static (_, _) => _instance = null;
        // Show is non-modal and returns at once; the owner, when given, keeps the help window
        // above it.
        _instance.Show(owner);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // ПОСТРОЕНИЕ ФОРМЫ
    // ══════════════════════════════════════════════════════════════════════════

    private void BuildForm()
    {
        Text            = "Справка";
        StartPosition   = FormStartPosition.CenterParent;
        MinimumSize     = new Size(800, 500);
        Size            = new Size(1300, 748);
        ShowInTaskbar   = true;
        BackColor       = SystemColors.Control;
        Font            = AppTheme.Label;

        // FixedPanel.Panel1 keeps the tree width steady when the form is resized, so all extra
        // width goes to the content side.
        var split = new SplitContainer
        {
            Dock           = DockStyle.Fill,
            FixedPanel     = FixedPanel.Panel1,
            BackColor      = SystemColors.Control,
        };

        split.Panel1.Controls.Add(BuildTreeView());
        split.Panel2.Controls.Add(BuildScrollPanel());
        Controls.Add(split);

        // The minimum sizes and splitter distance are applied in Load, once the split container
        // has been docked into the sized form: the 160 and 300 minimums plus a 250 splitter must
        // fit its width.
        Load += (_, _) =>
        {
            split.Panel1MinSize  = 160;
            split.Panel2MinSize  = 300;
            split.SplitterDistance = 250;
        };
    }

    private Control BuildTreeView()
    {
        // HideSelection = false keeps the current topic highlighted while focus is in the content
        // panel.
        _treeView = new TreeView
        {
            Dock           = DockStyle.Fill,
            HideSelection  = false,
            Font           = AppTheme.Label,
            BorderStyle    = BorderStyle.Fixed3D,
            BackColor      = Color.White,
        };
        _treeView.AfterSelect += OnTopicSelected;
        return _treeView;
    }

    private Control BuildScrollPanel()
    {
        _scrollPanel = new Panel
        {
            Dock       = DockStyle.Fill,
            AutoScroll = true,
            BackColor  = Color.White,
            Padding    = new Padding(20, 16, 12, 16),
        };
        // AutoSize with GrowAndShrink makes the table height follow its rows, which lets the
        // AutoScroll panel show a vertical scrollbar. Its width is set separately by
        // SyncContentWidth.
        _contentTable = new TableLayoutPanel
        {
            AutoSize     = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount  = 1,
            BackColor    = Color.White,
            Padding      = new Padding(0),
            Margin       = new Padding(0),
        };
        _contentTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _scrollPanel.Controls.Add(_contentTable);

        // Ширина контента подстраивается под видимую область, исключая отступы.
        _scrollPanel.Resize += (_, _) => SyncContentWidth();
        return _scrollPanel;
    }

    /// <summary>Подгоняет ширину контента под текущую видимую область. Без этого контент выходит за правый край.</summary>
    private void SyncContentWidth()
    {
        // Example: a client width of 1000 minus horizontal padding 20 + 12 gives a table width of
        // 968.
        var w = _scrollPanel.ClientSize.Width - _scrollPanel.Padding.Horizontal;
        // The width is assigned only when it differs, so resize events with an unchanged width
        // cause no extra layout pass.
        if (_contentTable.Width != w) _contentTable.Width = w;
    }

    // ── заполнение дерева ─────────────────────────────────────────────────────

    private void PopulateTree()
    {
        // BeginUpdate/EndUpdate suppress repainting while the whole hierarchy is added and
        // expanded.
        _treeView.BeginUpdate();
        _treeView.Nodes.Clear();

        foreach (var topic in HelpContent.Topics)
            _treeView.Nodes.Add(BuildTreeNode(topic));

        _treeView.ExpandAll();
        // The first node is selected after EndUpdate, which raises AfterSelect and renders that
        // topic. With no topics, the content area stays empty.
        _treeView.EndUpdate();

        // Выбираем первую тему
        if (_treeView.Nodes.Count > 0)
            _treeView.SelectedNode = _treeView.Nodes[0];
    }

    /// <summary>
    /// Recurses through Children to any depth; the Tag keeps the HelpTopic so the selection handler
    /// can read it back.
    /// </summary>
    private static TreeNode BuildTreeNode(HelpTopic topic)
    {
        var node = new TreeNode(topic.Title) { Tag = topic };
        foreach (var child in topic.Children)
            node.Nodes.Add(BuildTreeNode(child));
        return node;
    }

    // ── отображение темы ──────────────────────────────────────────────────────

    private void OnTopicSelected(object? sender, TreeViewEventArgs e)
    {
        // A null node or a node whose Tag is not a HelpTopic is ignored, and the current content
        // stays.
        if (e.Node?.Tag is HelpTopic topic)
            ShowTopic(topic);
    }

    private void ShowTopic(HelpTopic topic)
    {
        // Layout is suspended while the rows are rebuilt, then resumed with a forced layout at the
        // end.
        _contentTable.SuspendLayout();
        _contentTable.Controls.Clear();
        _contentTable.RowStyles.Clear();
        // RowCount is reset to 0 so that AddRow numbers the new rows from row 0.
        _contentTable.RowCount = 0;

        // The table is aligned to the visible width before rows are added.
        SyncContentWidth();

        AddRow(BuildSectionTitle(topic.Title));
        AddRow(BuildDivider());

        foreach (var block in topic.Blocks)
            AddRow(BuildBlock(block));

        _contentTable.ResumeLayout(true);
        // Returns the view to the top, so a new topic never opens scrolled to the previous topic's
        // position.
        _scrollPanel.AutoScrollPosition = Point.Empty;   // сбросить прокрутку
    }

    private void AddRow(Control control)
    {
        // Each call appends one AutoSize row and places the control in it. For example, the title
        // goes to row 0, the divider to row 1 and the first block to row 2.
        _contentTable.RowCount++;
        _contentTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _contentTable.Controls.Add(control, column: 0, row: _contentTable.RowCount - 1);
    }

    // ── построители блоков ────────────────────────────────────────────────────

    private Control BuildBlock(HelpBlock block) => block switch
    {
        HeaderBlock h     => BuildSubHeader(h.Text),
        ParagraphBlock p  => BuildParagraph(p.Text),
        BulletListBlock b => BuildBulletList(b.Header, b.Items),
        ImageBlock i      => BuildImageBlock(i.FileName, i.Caption),
        _                 => new Label { Text = string.Empty, AutoSize = true },
    };

    /// <summary>
    /// Topic title in the large header font and brand colour.
    /// </summary>
    private static Control BuildSectionTitle(string text) => new Label
    {
        Text      = text,
        Font      = AppTheme.HeaderLarge,
        ForeColor = AppTheme.BrandPrimary,
        AutoSize  = true,
        Margin    = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// Dock = Fill stretches the 2 px bar across the table's single column.
    /// </summary>
    private static Control BuildDivider() => new Panel
    {
        Height    = 2,
        Dock      = DockStyle.Fill,
        BackColor = AppTheme.BrandPrimary,
        Margin    = new Padding(0, 0, 0, 8),
    };

    private static Control BuildSubHeader(string text) => new Label
    {
        Text      = text,
        Font      = AppTheme.HeaderMedium,
        ForeColor = Color.FromArgb(0x44, 0x22, 0x66),
        AutoSize  = true,
        Margin    = new Padding(0, 10, 0, 2),
    };

    /// <summary>
    /// MaximumSize with height 0 lets the AutoSize label wrap at ContentWidth and grow downward as
    /// needed.
    /// </summary>
    private Control BuildParagraph(string text) => new Label
    {
        Text          = text,
        Font          = AppTheme.Label,
        AutoSize      = true,
        MaximumSize   = new Size(ContentWidth, 0),
        Margin        = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// The optional header is added only when it is non-empty. Items are indented by a 12 px left
    /// margin and wrap 20 px narrower than the content.
    /// </summary>
    private Control BuildBulletList(string? header, IReadOnlyList<string> items)
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoSize      = true,
            AutoSizeMode  = AutoSizeMode.GrowAndShrink,
            BackColor     = Color.White,
            Margin        = new Padding(0, 4, 0, 4),
        };

        if (!string.IsNullOrEmpty(header))
        {
            panel.Controls.Add(new Label
            {
                Text        = header,
                Font        = AppTheme.Label,
                AutoSize    = true,
                MaximumSize = new Size(ContentWidth, 0),
                Margin      = new Padding(0, 0, 0, 2),
            });
        }

        foreach (var item in items)
        {
            panel.Controls.Add(new Label
            {
                Text        = "  •  " + item,
                Font        = AppTheme.Label,
                AutoSize    = true,
                MaximumSize = new Size(ContentWidth - 20, 0),
                Margin      = new Padding(12, 1, 0, 1),
            });
        }

        return panel;
    }

    /// <summary>
    /// The caption always appears below the picture. When LoadImage returns null, a grey
    /// placeholder that also shows the caption takes the picture's place.
    /// </summary>
    private Control BuildImageBlock(string fileName, string caption)
    {
        var panel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents  = false,
            AutoSize      = true,
            AutoSizeMode  = AutoSizeMode.GrowAndShrink,
            BackColor     = Color.White,
            Margin        = new Padding(0, 10, 0, 10),
        };

        var image = ImageHelper.LoadImage(fileName);

        if (image != null)
        {
            // Ширина не больше ширины контента, высота — по пропорциям картинки.
            int maxWidth = Math.Max(300, ContentWidth - 8);
            // Example: ContentWidth 900 gives maxWidth 892. A 1200×600 image is shown at 892×446.
            // A 400×300 image keeps its own size because it is narrower than maxWidth.
            int displayWidth = Math.Min(image.Width, maxWidth);
            int displayHeight = (int)((double)image.Height * displayWidth / image.Width);

            panel.Controls.Add(new PictureBox
            {
                Image       = image,
                SizeMode    = PictureBoxSizeMode.Zoom,
                Width       = displayWidth,
                Height      = displayHeight,
                BorderStyle = BorderStyle.Fixed3D,
                BackColor   = Color.White,
                Margin      = new Padding(0),
            });
        }
        else
        {
            panel.Controls.Add(BuildImagePlaceholder(caption));
        }

        panel.Controls.Add(new Label
        {
            Text        = caption,
            Font        = AppTheme.Hint,
            ForeColor   = Color.DimGray,
            AutoSize    = true,
            MaximumSize = new Size(ContentWidth, 0),
            Margin      = new Padding(0, 4, 0, 0),
            TextAlign   = ContentAlignment.MiddleCenter,
        });

        return panel;
    }

    private Control BuildImagePlaceholder(string caption)
    {
        // The placeholder uses the same width rule as a full-width picture, with a fixed height of
        // 160.
        int maxWidth = Math.Max(300, ContentWidth - 8);

        var ph = new Panel
        {
            Width       = maxWidth,
            Height      = 160,
            BackColor   = Color.FromArgb(0xE6, 0xE6, 0xE6),
            BorderStyle = BorderStyle.Fixed3D,
            Margin      = new Padding(0),
        };
        ph.Controls.Add(new Label
        {
            Text      = caption,
            Font      = AppTheme.Hint,
            ForeColor = Color.Gray,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        });
        return ph;
    }

    // Ширина контента в прокручиваемой панели, но не уже 300 px.
    private int ContentWidth => Math.Max(300, _scrollPanel.ClientSize.Width - _scrollPanel.Padding.Horizontal - 8);
}
