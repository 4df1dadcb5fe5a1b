using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Forms;

/// <summary>
/// Заставка при загрузке приложения: рамка в фирменном цвете с названием по центру,
/// надпись о ходе загрузки и полоса прогресса. Прогресс идёт до 92 %, финальный 100 %
/// выставляется при закрытии окна.
/// Окно работает в отдельном STA-потоке со своим циклом сообщений (<c>Application.Run</c>),
/// поэтому остаётся живым во время блокирующей инициализации в основном потоке.
/// </summary>
public sealed class SplashForm : Form
{
    private const string StatusText = "Загрузка приложения...";
    private const int ProgressMax = 100;
    /// <summary>
    /// At one step every 40 ms, the bar reaches 92 after about 3.7 s and then waits there until
    /// RequestClose sets 100.
    /// </summary>
    private const int ProgressCeilWhileLoading = 92;
    private const int TimerIntervalMs = 40;
    private const int ProgressStep = 1;

    private readonly ProgressBar _progressBar;
    private readonly System.Windows.Forms.Timer _timer;

    private SplashForm()
    {
        Text = "ULTRA Device Manager";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(360, 150);
        BackColor = AppTheme.BrandPrimary;
        ShowInTaskbar = false;
        ControlBox = false;
        TopMost = true;
        // The 1 px padding leaves an edge uncovered by the layout, where OnPaint draws the white
        // frame.
        Padding = new Padding(1);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = AppTheme.BrandPrimary,
            Padding = new Padding(20, 18, 20, 18),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14f));

        _progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = ProgressMax,
            Value = 0,
            Dock = DockStyle.Fill,
        };

        layout.Controls.Add(BuildTitleLabel(), 0, 0);
        layout.Controls.Add(BuildStatusLabel(), 0, 1);
        layout.Controls.Add(_progressBar, 0, 2);

        Controls.Add(layout);

        _timer = new System.Windows.Forms.Timer { Interval = TimerIntervalMs };
        _timer.Tick += OnProgressTick;

        // The timer starts on Shown, so progress begins only once the window is visible.
        Shown += (_, _) => _timer.Start();

        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
        };
    }

    /// <summary>
    /// Показывает заставку в отдельном потоке и возвращает реальное окно
    /// после первого показа (чтобы главный поток мог вызвать <see cref="RequestClose"/>).
    /// </summary>
    public static SplashForm ShowOnBackgroundThread()
    {
        // The form is created on the splash thread. The value is read here only after ready is
        // signalled.
        SplashForm? splash = null;
        using ManualResetEventSlim ready = new(false);

        var uiThread = new Thread(() =>
        {
            splash = new SplashForm();
            // Ready вызываем из Shown, так окно уже нарисовано в потоке сообщений, прежде чем
            // основной поток продолжит запуск.
            splash.Shown += (_, _) => ready.Set();

            // Application.Run идёт до закрытия окна; пользователь видит заставку,
            // пока основной поток выполняет инициализацию.
            Application.Run(splash);
        })
        {
            // As a background thread it does not keep the process alive if the splash is never
            // closed.
            IsBackground = true,
            Name = "SplashUI",
        };

        // Windows Forms needs an STA thread. The apartment state must be set before Start.
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();

        // If the window hasn't appeared within 5 s, startup fails with an exception instead of
        // returning null.
        if (!ready.Wait(TimeSpan.FromSeconds(5)) || splash is null)
        {
            throw new InvalidOperationException("Не удалось показать окно загрузки.");
        }

        return splash;
    }

    /// <summary>Доводит полосу до 100 % и закрывает заставку.</summary>
    public void RequestClose()
    {
        if (IsDisposed)
        {
            return;
        }

        // When called from another thread, this re-posts itself to the splash thread without
        // blocking the caller.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(RequestClose));
            }
            catch (ObjectDisposedException)
            {
                // окно могло закрыться между InvokeRequired и вызовом
            }
            return;
        }

        _timer.Stop();
        _progressBar.Value = ProgressMax;
        // Refresh paints the full bar before Close ends the message loop and the thread.
        _progressBar.Refresh();
        Close();
    }

    private void OnProgressTick(object? sender, EventArgs e)
    {
        if (_progressBar.Value >= ProgressCeilWhileLoading)
        {
            return;
        }

        _progressBar.Value = Math.Min(ProgressCeilWhileLoading, _progressBar.Value + ProgressStep);
    }

    private static Label BuildTitleLabel()
    {
        return new Label
        {
            Text = "ULTRA Device Manager",
            Font = AppTheme.HeaderLarge,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        };
    }

    private static Label BuildStatusLabel()
    {
        return new Label
        {
            Text = StatusText,
            Font = AppTheme.Label,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.White, 1f);
        // DrawRectangle covers width + 1 pixels, so the size is reduced by 1 to keep the right and
        // bottom edges inside the window.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        e.Graphics.DrawRectangle(pen, rect);
    }
}
