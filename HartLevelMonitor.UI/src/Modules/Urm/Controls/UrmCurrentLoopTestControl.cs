/*
 * Runs a current-loop output test and manages its calibration coefficients. Start and stop send
 * the selected test current to the device. Read fetches the stored coefficients. Calculate derives
 * a and b locally from four measured currents, Apply writes whatever the a and b boxes show, and
 * Reset asks the device to reset and then shows the coefficients unpacked from the reset word.
 * Every device action first asks the factory for a service and ends quietly when none is returned;
 * asynchronous actions also stop if the control was disposed or the exchange gave no result. The b
 * coefficient is shown multiplied by OffsetDisplayScale and divided back before writing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls
{
    /// <summary>
    /// Тестирование токовой петли с расчётом и записью коэффициентов калибровки.
    /// </summary>
    internal sealed class UrmCurrentLoopTestControl : UrmTestPageControl
    {
        /// <summary>
        /// Test currents offered in the drop-down; BeginStartAsync parses the selected string into
        /// the milliamps it sends.
        /// </summary>
        private static readonly string[] Currents = { "4.0", "8.0", "12.0", "20.0" };

        /// <summary>
        /// Nominal points in the same order as the four measured-current boxes in Calculate; index
        /// i of both arrays must describe the same point.
        /// </summary>
        private static readonly double[] NominalMilliamps = { 4, 8, 12, 20 };

        private readonly Func<UrmOutputTestService> _getService;

        private readonly Button _calculateButton;
        private readonly Button _applyButton;
        private readonly Button _resetButton;

        private readonly ComboBox _currentBox;
        private readonly TextBox _real4Box;
        private readonly TextBox _real8Box;
        private readonly TextBox _real12Box;
        private readonly TextBox _real20Box;
        private readonly TextBox _aBox;
        private readonly TextBox _bBox;

        public UrmCurrentLoopTestControl(Func<UrmOutputTestService> getService, Func<Task> waitOthers)
            : base("Токовая петля", waitOthers)
        {
            _getService = getService ?? throw new ArgumentNullException(nameof(getService));

            // This page has no write button; coefficients reach the device only through Apply and
            // Reset.
            HideWriteButton();

            _currentBox = new ComboBox
            {
                Font = AppTheme.Button,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = ValueWidth,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, Dpi(4), 0, Dpi(4))
            };
            _currentBox.Items.AddRange(Currents);
            // Selecting the first item up front means a fresh page starts the test at 4.0 mA.
            _currentBox.SelectedIndex = 0;

            // The measured-current boxes start at their nominal values, so an untouched form
            // calculates from four nominal points.
            _real4Box = RealBox("4.000");
            _real8Box = RealBox("8.000");
            _real12Box = RealBox("12.000");
            _real20Box = RealBox("20.000");
            ParameterFieldHelper.ApplyInputBorder(_real4Box);
            ParameterFieldHelper.ApplyInputBorder(_real8Box);
            ParameterFieldHelper.ApplyInputBorder(_real12Box);
            ParameterFieldHelper.ApplyInputBorder(_real20Box);

            _aBox = CreateValueBox();
            _bBox = CreateValueBox();

            // The body is built only after all fields exist, because BuildBody places them into
            // its grids.
            UseBody(BuildBody());

            _calculateButton = AddToolbarButton("Рассчитать", false);
            _calculateButton.Click += (_, _) => Calculate();

            _applyButton = AddToolbarButton("Применить", true);
            _applyButton.Click += async (_, _) => await ApplyAsync();

            _resetButton = AddToolbarButton("Сбросить", true);
            _resetButton.Click += async (_, _) => await ResetAsync();
        }

        /// <inheritdoc />
        protected override void OnTestRunningChanged(bool running)
        {
            // While a test runs, Read and the three calibration buttons are hidden; they reappear
            // when running turns false.
            SetReadButtonVisible(!running);

            _calculateButton.Visible = !running;
            _applyButton.Visible = !running;
            _resetButton.Visible = !running;
        }

        /// <inheritdoc />
        protected override string StartQuestion => "Запустить тестирование токовой петли?";

        /// <inheritdoc />
        protected override string StopQuestion => "Остановить тестирование токовой петли?";

        /// <inheritdoc />
        protected override async void ReadFromDevice()
        {
            var service = RequireService(_getService, Title);
            if (service is null)
            {
                return;
            }

            UrmOperationResult<UrmCurrentLoopCalibration>? result = await RunExchangeAsync(
                    ct => service.ReadCalibrationAsync(ct))
                .ConfigureAwait(true);

            if (IsDisposed || result is null)
            {
                return;
            }

            // A successful result without a value is reported as a failure.
            if (result.Success && result.Value is not null)
            {
                ShowCoefficients(result.Value);
                AppendLog("Токовая петля: коэффициенты прочитаны.");
            }
            else
            {
                AppendLog($"⚠️ {result.Message ?? "Токовая петля: чтение не выполнено."}");
            }
        }

        /// <inheritdoc />
        protected override Task<UrmOperationResult?> BeginStartAsync()
        {
            var service = RequireService(_getService, Title);
            // Returns a completed null task, without starting any exchange, when no service is
            // available or the selected text does not parse to a finite number.
            if (service is null || !UrmOutputSettingsControl.TryParseFiniteFloat(
                    _currentBox.SelectedItem as string ?? "", out float milliamps))
            {
                return Task.FromResult<UrmOperationResult?>(null);
            }

            return RunExchangeAsync(ct => service.StartCurrentAsync(milliamps, ct));
        }

        /// <inheritdoc />
        protected override Task<UrmOperationResult?> BeginStopAsync()
        {
            var service = RequireService(_getService, Title);

            return service is null
                ? Task.FromResult<UrmOperationResult?>(null)
                : RunExchangeAsync(ct => service.StopCurrentAsync(ct));
        }

        // ---- Калибровка -------------------------------------------------------

        private void Calculate()
        {
            // Collects one measured value per nominal point. For example, boxes 4.1, blank, 12.0
            // and 19.9 give real = {4.1, 8, 12.0, 19.9}.
            var real = new double[NominalMilliamps.Length];
            TextBox[] boxes = { _real4Box, _real8Box, _real12Box, _real20Box };

            for (int i = 0; i < boxes.Length; i++)
            {
                // Пустое поле при расчёте считается номиналом.
                if (string.IsNullOrWhiteSpace(boxes[i].Text))
                {
                    real[i] = NominalMilliamps[i];
                    continue;
                }

                // One unparsable box aborts the whole calculation, and the a and b boxes keep
                // their previous contents.
                if (!UrmOutputSettingsControl.TryParseFiniteFloat(boxes[i].Text, out float value))
                {
                    AppendLog("⚠️ Токовая петля: реальный ток - число. Пустое поле считается номиналом.");
                    return;
                }

                real[i] = value;
            }

            // When TryCalculate declines the points, only the warning is logged and the
            // coefficient boxes are left as they were.
            if (!UrmCurrentLoopCalibrationRules.TryCalculate(real, NominalMilliamps, out double a, out double b))
            {
                AppendLog("⚠️ Токовая петля: по этим точкам коэффициенты не считаются.");
                return;
            }

            // a keeps four decimals and b three, in the current culture. ApplyAsync later parses
            // these rounded texts, so a = 1.012345 is written as 1.0123.
            ShowValue(_aBox, a.ToString("0.0000", CultureInfo.CurrentCulture));
            ShowValue(_bBox, b.ToString("0.000", CultureInfo.CurrentCulture));

            AppendLog("Токовая петля: коэффициенты рассчитаны.");
        }

        private async Task ApplyAsync()
        {
            // Сначала пустое и нечисловое поле, потом диапазон.
            if (!UrmOutputSettingsControl.TryParseFiniteFloat(_aBox.Text, out float a)
                || !UrmOutputSettingsControl.TryParseFiniteFloat(_bBox.Text, out float b))
            {
                AppendLog("⚠️ Токовая петля: пустое или нечисловое поле не записывается.");
                return;
            }

            // The values come from the text boxes. Apply therefore writes what is shown, including
            // manual edits, at the displayed precision rather than the full doubles from
            // Calculate; b is taken back from the display measure to the device's.
            var calibration = new UrmCurrentLoopCalibration(a, (float)(b / UrmCurrentLoopCalibrationRules.OffsetDisplayScale));
            // A null reason means the pair is accepted; any other text aborts before the
            // confirmation dialog, so range errors never prompt the user.
            string? rejection = calibration.RejectReason();
            if (rejection is not null)
            {
                AppendLog($"⚠️ Токовая петля: {rejection}.");
                return;
            }

            // Confirmation comes after validation and before the service lookup, so declining
            // sends nothing.
            if (!Confirm("Применить коэффициенты калибровки?"))
            {
                return;
            }

            var service = RequireService(_getService, Title);
            if (service is null)
            {
                return;
            }

            UrmOperationResult? result = await RunExchangeAsync(
                    ct => service.WriteCalibrationAsync(calibration, ct))
                .ConfigureAwait(true);

            if (IsDisposed || result is null)
            {
                return;
            }

            AppendLog(result.Success
                ? "Токовая петля: коэффициенты записаны."
                : $"⚠️ {result.Message ?? "Токовая петля: коэффициенты не записаны."}");
        }

        private async Task ResetAsync()
        {
            // Confirmation is the first step, since reset has no input to check; declining leaves
            // the device untouched.
            if (!Confirm("Сбросить коэффициенты калибровки?"))
            {
                return;
            }

            var service = RequireService(_getService, Title);
            if (service is null)
            {
                return;
            }

            UrmOperationResult? result = await RunExchangeAsync(ct => service.ResetCalibrationAsync(ct))
                .ConfigureAwait(true);

            if (IsDisposed || result is null)
            {
                return;
            }

            // Слово сброса - 0x8000.
            if (result.Success)
            {
                // The display is refreshed locally from the unpacked reset word instead of
                // re-reading the device.
                ShowCoefficients(UrmCurrentLoopCalibrationRules.Unpack(0x8000u));
                AppendLog("Токовая петля: коэффициенты сброшены.");
            }
            else
            {
                AppendLog($"⚠️ {result.Message ?? "Токовая петля: сброс не выполнен."}");
            }
        }

        private void ShowCoefficients(UrmCurrentLoopCalibration calibration)
        {
            ShowValue(_aBox, calibration.A.ToString("0.0000", CultureInfo.CurrentCulture));
            // Multiplying by OffsetDisplayScale mirrors the division in ApplyAsync, so reading and
            // then applying without edits sends b back unchanged except for the three-decimal
            // rounding.
            ShowValue(_bBox, (calibration.B * UrmCurrentLoopCalibrationRules.OffsetDisplayScale).ToString("0.000", CultureInfo.CurrentCulture));
        }

        // ---- Вёрстка ----------------------------------------------------------

        private Control BuildBody()
        {
            // Each grid sizes its caption column from the text passed to Grid. The left grid uses
            // its spanning caption, and the right grid uses "a =".
            var left = Grid("Реальное значение тока при:");
            AddControl(left, "Ток (мА)", _currentBox);
            AddCaption(left, "Реальное значение тока при:");
            AddControl(left, "4 мА", _real4Box);
            AddControl(left, "8 мА", _real8Box);
            AddControl(left, "12 мА", _real12Box);
            AddControl(left, "20 мА", _real20Box);

            var right = Grid("a =");
            AddCaption(right, "Коэффициенты коррекции:");
            AddControl(right, "a =", _aBox);
            AddControl(right, "b =", _bBox);

            // The outer table is fixed at six rows of 32 scaled pixels, which matches the left
            // grid: selector, caption and four measured values.
            var table = new TableLayoutPanel
            {
                Height = Dpi(32) * 6,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Margin = Padding.Empty
            };

            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.Controls.Add(left, 0, 0);
            table.Controls.Add(right, 1, 0);

            return table;
        }

        private TableLayoutPanel Grid(string widest)
        {
            // The caption column is the rendered width of the given text plus 12 scaled pixels of
            // padding.
            int captionWidth = TextRenderer.MeasureText(widest, AppTheme.Button).Width + Dpi(12);

            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                ColumnCount = 2,
                Margin = new Padding(0, 0, Dpi(24), 0)
            };

            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, captionWidth));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));
            return grid;
        }

        private void AddControl(TableLayoutPanel table, string caption, Control value)
        {
            // RowCount++ yields the old count, so each call appends a row at the next index,
            // starting from 0 in a fresh grid.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
            table.Controls.Add(FieldCaption(caption), 0, row);
            table.Controls.Add(value, 1, row);
        }

        private void AddCaption(TableLayoutPanel table, string caption)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));

            Label label = FieldCaption(caption);
            table.Controls.Add(label, 0, row);
            // The caption spans both columns, so its width is not limited to the caption column.
            table.SetColumnSpan(label, 2);
        }

        private TextBox RealBox(string initial)
        {
            // MaximumSize with height 0 limits only the width, capping the box at ValueWidth.
            return new TextBox
            {
                Text = initial,
                Font = AppTheme.Button,
                Width = ValueWidth,
                MaximumSize = new Size(ValueWidth, 0),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, Dpi(4), 0, Dpi(4))
            };
        }
    }
}
