/*
 * Builds the basic-settings tab for a level sensor: a tank picture, unit selection, mounting
 * conditions, waveguide type and a measured-parameter/current-output group, where each row's Read
 * and Write buttons call the injected delegates by parameter name. While the groups are built,
 * each row registers an apply action in _paramRegistry. ApplyParameterValue uses those actions, so
 * names can only be applied after CreateUI has run. Length fields keep a value in meters per
 * parameter and redisplay it whenever the length-unit combo changes. Write buttons are created
 * with enabled set to false and are unlocked after a read or an applied value; the mounting-type
 * combo toggles the nozzle, ND and PD rows and picks the tank image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.Core;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using System.Linq;
using AppTheme = HartLevelMonitor.UI.Helpers.AppTheme;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    public class BasicSettingsTabControl : BaseTabControl
    {
        /// <summary>
        /// Fonts and the empty-field colour are read from AppTheme once, when the type is
        /// initialized, and are shared by every instance.
        /// </summary>
        private static readonly Font LabelFont = AppTheme.Label;
        private static readonly Font GroupBoxTitleFont = AppTheme.GroupBoxTitle;
        private static readonly Font ButtonFont = AppTheme.Button;
        private static readonly Color EmptyBg = AppTheme.EmptyFieldBackground;

        /// <summary>
        /// Read and write delegates take a parameter name string. Write returns whether the device
        /// accepted the value, and every handler below checks that result before showing a success
        /// message.
        /// </summary>
        private readonly Func<string, Task<object>> _readAsync;
        /// <summary>
        /// Optional. Only ReadAlarmForBulkReadAsync uses it, and it falls back to _readAsync when
        /// this is null.
        /// </summary>
        private readonly Func<string, Task<object>>? _readSilentAsync;
        private readonly Func<string, object, Task<bool>> _writeAsync;

        // Unit selection combo boxes
        private ComboBox? _comboBoxLengthUnit;
        /// <summary>
        /// These combos are assigned in BuildUnitsGroupBox and BuildMountingGroupBox, so they stay
        /// null until CreateUI has run. Handlers that touch them check for null first.
        /// </summary>
        private ComboBox? _comboBoxVolumeUnit;
        private ComboBox? _comboBoxTempUnit;
        private ComboBox? _comboBoxMountingType;

        // Dependent controls for mounting conditions (enabled/disabled based on mounting type)
        private List<Control>? _nozzleHeightRow;
        /// <summary>
        /// Each list holds the controls of one dependent row (label, input, any unit label, Read,
        /// Write), so SetRowEnabled can toggle the whole row at once.
        /// </summary>
        private List<Control>? _ndRow;
        private List<Control>? _pdRow;

        // Alarm controls (single "Ток ошибки" row - based on selection code)
        private byte? _alarmSelectionCode = null;
        /// <summary>
        /// _alarmSelectionCode is null until a read of the selection succeeds. GetAlarmParamName
        /// treats null like any code other than 1.
        /// </summary>
        private TextBox? _alarmCurrentTextBox;

        // Current units
        public LengthUnitConverter.LengthUnit CurrentLengthUnit { get; private set; }
        /// <summary>
        /// Set only by the combo change handlers. Their starting values are the enum defaults until
        /// a combo index changes.
        /// </summary>
        public VolumeUnitConverter.VolumeUnit CurrentVolumeUnit { get; private set; }
        public TemperatureUnitConverter.TemperatureUnit CurrentTemperatureUnit { get; private set; }

        // Events for unit changes (parent window or other controls can subscribe)
        public event EventHandler<LengthUnitConverter.LengthUnit>? LengthUnitChanged;
        /// <summary>
        /// MountingTypeChanged carries true when the mounting combo's index is 1.
        /// </summary>
        public event EventHandler<VolumeUnitConverter.VolumeUnit>? VolumeUnitChanged;
        public event EventHandler<bool>? MountingTypeChanged;

        // Tank image
        private PictureBox? _pictureBox;

        // Selected measurement mode (0 = normal, 2 = level at sensor end, 3 = two-phase interface)
        private byte _measurementMode = 0;

        // Parameter registry: parameter name -> (apply action, write button to unlock)
        private readonly Dictionary<string, (Action<object> Apply, Button? WriteBtn)> _paramRegistry = new();

        // Length textboxes by parameter name; values kept in meters, shown in the current unit
        private readonly Dictionary<string, TextBox> _lengthTextBoxes = new();
        /// <summary>
        /// All three dictionaries are keyed by the length parameter name. A parameter with no entry
        /// in _lengthValuesInMeters has never been read, applied or written, and unit switches
        /// leave its text alone.
        /// </summary>
        private readonly Dictionary<string, Label> _lengthUnitLabels = new();
        private readonly Dictionary<string, float> _lengthValuesInMeters = new();

        /// <summary>
        /// Initialize comes from the base class and receives the driver and address. The delegates
        /// are stored first, so anything Initialize triggers can already use them.
        /// </summary>
        public BasicSettingsTabControl(HartSerialDriver hartDriver, byte[] deviceAddress,
            Func<string, Task<object>> readAsync,
            Func<string, object, Task<bool>> writeAsync,
            Func<string, Task<object>>? readSilentAsync = null)
        {
            _readAsync = readAsync;
            _readSilentAsync = readSilentAsync;
            _writeAsync = writeAsync;
            Initialize(hartDriver, deviceAddress);
        }

        /// <summary>
        /// A connection change only re-evaluates button states, and those in turn re-apply the
        /// mounting-type rules.
        /// </summary>
        protected override void OnConnectionUpdated()
        {
            RefreshButtonStates();
        }

        protected override void RefreshButtonStates()
        {
            // The base class sets the generic read/write button states first. The mounting logic
            // then runs again so the dependent rows are not re-enabled by the base pass.
            base.RefreshButtonStates();
            UpdateMountingDependentControls();
        }

        public override void SetButtonsEnabled(bool enabled)
        {
            base.SetButtonsEnabled(enabled);
            // Mounting controls must stay disabled when the panel is visible but no
            // device is connected (No Connection) — re-apply the mounting-type logic.
            UpdateMountingDependentControls();
        }

        public override IReadOnlyList<string>? GetParameterNames()
        {
            // Returns null rather than an empty list when nothing is registered, for example
            // before the UI has been built.
            return _paramRegistry.Count > 0 ? _paramRegistry.Keys.ToList() : null;
        }

        /// <summary>
        /// Returns false for unknown names. On a match it runs the registered applier, which may
        /// update several rows when the name is shared, and unlocks the write button stored for
        /// that name.
        /// </summary>
        public override bool ApplyParameterValue(string parameterName, object value)
        {
            if (!_paramRegistry.TryGetValue(parameterName, out var entry)) return false;
            entry.Apply(value);
            if (entry.WriteBtn != null) UnlockWriteButton(entry.WriteBtn);
            return true;
        }

        /// <summary>
        /// Unscaled row height; callers pass it through Dpi before use.
        /// </summary>
        private static int ParamRowHeight => 36;

        /// <summary>
        /// Builds a two-column layout (35% / 65%) inside a scrolling panel: the picture and units
        /// on the left, the mounting, sensor and measured groups on the right. Every builder
        /// registers its parameters as a side effect.
        /// </summary>
        protected override void CreateUI()
        {
            Dock = DockStyle.Fill;

            // Panel with TableLayout containing picture and unit settings (in same column)
            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = SystemColors.Control,
                Padding = new Padding(Dpi(8))
            };

            TableLayoutPanel tlpMain = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
            };
            // Percent columns share the width left by the panel padding. Left takes 35 and right
            // takes 65, so the tank picture column stays the narrower one.
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            tlpMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Left panel contains image + units below
            _pictureBox = CreateTankPicture();
            _pictureBox.Dock = DockStyle.Top;
            _pictureBox.Height = Dpi(350);

            GroupBox grpUnits = BuildUnitsGroupBox();
            grpUnits.Dock = DockStyle.Top;
            grpUnits.AutoSize = true;
            grpUnits.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grpUnits.Margin = new Padding(0, Dpi(8), 0, 0);

            Panel leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };

            // With Dock = Top, WinForms lays out the control added last at the top. Adding the
            // units group before the picture therefore puts the picture above the units.
            leftPanel.Controls.Add(grpUnits);
            leftPanel.Controls.Add(_pictureBox);

            GroupBox grpMount = BuildMountingGroupBox();
            GroupBox grpSensor = BuildSensorGroupBox();
            GroupBox grpMeasured = BuildMeasuredParamGroupBox();
            grpSensor.Dock = grpMeasured.Dock = grpMount.Dock = DockStyle.Top;
            grpSensor.AutoSize = grpMeasured.AutoSize = grpMount.AutoSize = true;
            grpSensor.AutoSizeMode = grpMeasured.AutoSizeMode = grpMount.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The mounting group gets no top margin because it ends up first in the right column.
            grpSensor.Margin = grpMeasured.Margin = new Padding(0, Dpi(8), 0, 0);

            Panel rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(Dpi(8), 0, 0, 0)
            };
            // Added in reverse display order, for the same docking reason as on the left: mounting
            // is on top, then sensor, then measured parameter.
            rightPanel.Controls.Add(grpMeasured);
            rightPanel.Controls.Add(grpSensor);
            rightPanel.Controls.Add(grpMount);

            tlpMain.Controls.Add(leftPanel, 0, 0);
            tlpMain.Controls.Add(rightPanel, 1, 0);

            mainPanel.Controls.Add(tlpMain);
            Controls.Add(mainPanel);
        }

        /// <summary>
        /// Loads the default single-phase image. If ImageHelper returns null, a fixed 300×350
        /// bitmap with a tank outline, nozzle and letter markers is drawn instead.
        /// </summary>
        private PictureBox CreateTankPicture()
        {
            var pb = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.Fixed3D,
                BackColor = Color.White
            };

            // Standard image for normal measurement scheme by default
            Image? baseImg = ImageHelper.LoadImage("single_phase_partial.png");
                if (baseImg != null)
                {
                    // UpdateTankImage later disposes whatever image is assigned here when it swaps
                    // in a new one.
                    pb.Image = baseImg;
                }
                else
                {
                    // fallback: draw a simple placeholder
                    Bitmap bmp = new Bitmap(300, 350);
                    // The Graphics object is disposed at the end of the using block, while the
                    // bitmap lives on as the picture's image.
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.LightGray);
                        g.FillRectangle(Brushes.LightBlue, 70, 80, 160, 220);
                        g.DrawRectangle(Pens.Black, 70, 80, 160, 220);

                        // Nozzle
                        g.FillRectangle(Brushes.Gray, 110, 55, 80, 30);
                        g.DrawRectangle(Pens.Black, 110, 55, 80, 30);

                    using (var font = new Font(AppTheme.Label.FontFamily, AppTheme.Label.Size))
                    {
                        g.DrawString("N", font, Brushes.Black, 140, 90);    // nozzle height
                        g.DrawString("SL", font, Brushes.Black, 240, 190);  // probe length
                        g.DrawString("H", font, Brushes.Black, 140, 190);   // tank height
                        g.DrawString("L", font, Brushes.Black, 140, 260);   // level
                    }
                    pb.Image = bmp;
                }
            }

            return pb;
        }

        /// <summary>
        /// Stores the mode and redraws at once. Modes other than 0, 2 and 3 fall back to the
        /// default picture in UpdateTankImage.
        /// </summary>
        public void SetMeasurementMode(byte mode)
        {
            _measurementMode = mode;
            UpdateTankImage();
        }

        private void UpdateTankImage()
        {
            // Returns when the picture box has not been created or has been disposed, so it is
            // safe to call before CreateUI.
            if (_pictureBox == null || _pictureBox.IsDisposed) return;

            // Index 1 of the mounting combo picks the extended-probe picture, and only in mode 0.
            // A missing combo counts as index 0.
            bool isBracket = (_comboBoxMountingType?.SelectedIndex ?? 0) == 1;

            string imageName;
            switch (_measurementMode)
            {
                case 0:
                    imageName = isBracket ? "single_phase_extended_probe.png" : "single_phase_partial.png";
                    break;
                case 2: imageName = "level_at_sensor_end.png"; break;
                case 3: imageName = "two_phase_interface.png"; break;
                default: imageName = "single_phase_partial.png"; break;
            }

            Image? img = ImageHelper.LoadImage(imageName);
            // If the image file cannot be loaded, the current picture is kept instead of being
            // cleared.
            if (img == null) return;

            // The new image is assigned before the old one is disposed, so the picture box never
            // shows a disposed image.
            Image? old = _pictureBox.Image;
            _pictureBox.Image = img;
            old?.Dispose();
        }

        // Units: length, volume, temperature

        private GroupBox BuildUnitsGroupBox()
        {
            // Units group: three unit combos plus one Read and one Write button that handle all
            // three parameters together.
            GroupBox grp = new GroupBox
            {
                Text = "Выбор единиц измерения",
                Font = GroupBoxTitleFont,
                MinimumSize = DpiSize(280, 200),
            };

            TableLayoutPanel tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(Dpi(6), Dpi(18), Dpi(6), Dpi(16)),
            };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            // Three fixed rows for the combos and a slightly taller fourth row for the button
            // panel.
            int unitRowHeight = Dpi(32);
            int btnRowHeight = Dpi(38);
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, unitRowHeight));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, unitRowHeight));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, unitRowHeight));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, btnRowHeight));

            // Both buttons join the base-class lists, which RefreshButtonStates and
            // SetButtonsEnabled operate on.
            Button btnRead = MakeReadButton(Point.Empty);
            Button btnWrite = MakeWriteButton(Point.Empty, false);
            ReadButtons.Add(btnRead);
            WriteButtons.Add(btnWrite);

            // Owner-drawn combos. Any manual change unlocks the shared write button, so a user can
            // write a unit without reading first.
            _comboBoxLengthUnit = MakeComboBoxWithHighlight(Point.Empty, DpiSize(100, 24),
                new[] { "м", "фут", "дюйм", "см", "мм" },
                onManualChange: () => UnlockWriteButton(btnWrite));
            _comboBoxLengthUnit.Dock = DockStyle.Fill;
            _comboBoxLengthUnit.MinimumSize = DpiSize(100, 24);
            // The length combo also rescales every length field through OnLengthUnitChanged.
            _comboBoxLengthUnit.SelectedIndexChanged += OnLengthUnitChanged;

            _comboBoxVolumeUnit = MakeComboBoxWithHighlight(Point.Empty, DpiSize(100, 24),
                new[] { "м³", "галлон США", "л", "галлон", "баррель", "ярд³", "фут³", "дюйм³" },
                onManualChange: () => UnlockWriteButton(btnWrite));
            _comboBoxVolumeUnit.Dock = DockStyle.Fill;
            _comboBoxVolumeUnit.MinimumSize = DpiSize(100, 24);
            _comboBoxVolumeUnit.SelectedIndexChanged += OnVolumeUnitChanged;

            _comboBoxTempUnit = MakeComboBoxWithHighlight(Point.Empty, DpiSize(100, 24),
                new[] { "°C", "°F" },
                onManualChange: () => UnlockWriteButton(btnWrite));
            _comboBoxTempUnit.Dock = DockStyle.Fill;
            _comboBoxTempUnit.MinimumSize = DpiSize(100, 24);
            _comboBoxTempUnit.SelectedIndexChanged += OnTemperatureUnitChanged;

            Label lbl1 = MakeLabelForTlp("Ед. измерения дистанции:");
            Label lbl2 = MakeLabelForTlp("Ед. измерения объема:");
            Label lbl3 = MakeLabelForTlp("Ед. измерения температуры:");
            lbl1.Anchor = lbl2.Anchor = lbl3.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // The dictionaries map a device code to a combo index, and the arrays below hold the
            // same codes in combo order, so index i is written as code[i]. For example, reading 44
            // selects index 1 ("фут"), and writing index 1 sends lenCodes[1] = 44. The volume and
            // length tables both contain 47, each in its own list.
            var lenCodeToIdx = new Dictionary<byte, int> { { 45, 0 }, { 44, 1 }, { 47, 2 }, { 48, 3 }, { 49, 4 } };
            var volCodeToIdx = new Dictionary<byte, int> { { 43, 0 }, { 40, 1 }, { 41, 2 }, { 42, 3 }, { 46, 4 }, { 76, 5 }, { 77, 6 }, { 47, 7 } };
            var tmpCodeToIdx = new Dictionary<byte, int> { { 32, 0 }, { 33, 1 } };
            byte[] lenCodes = { 45, 44, 47, 48, 49 };
            byte[] volCodes = { 43, 40, 41, 42, 46, 76, 77, 47 };
            byte[] tmpCodes = { 32, 33 };

            // Reads length, volume and temperature in sequence. Codes missing from a table leave
            // that combo unchanged, and the write button is unlocked once all three reads finish.
            btnRead.Click += async (_, _) =>
            {
                btnRead.Enabled = false;
                try
                {
                    await ReadAndApplyComboAsync("Дистанция - Ед. измерения", _comboBoxLengthUnit, lenCodeToIdx);
                    await ReadAndApplyComboAsync("Объем - Ед. измерения", _comboBoxVolumeUnit, volCodeToIdx);
                    await ReadAndApplyComboAsync("Температура - Ед. измерения", _comboBoxTempUnit, tmpCodeToIdx);
                    UnlockWriteButton(btnWrite);
                }
                finally { RefreshButtonStates(); }
            };

            // Writes the three units in order, and each later write is attempted only while every
            // earlier one succeeded. The success message and the white backgrounds appear only
            // when all attempted writes returned true.
            btnWrite.Click += async (_, _) =>
            {
                btnWrite.Enabled = false;
                try
                {
                    bool ok = true;
                    // An index of -1 (nothing selected) skips that unit but does not count as a
                    // failure.
                    if (_comboBoxLengthUnit!.SelectedIndex >= 0)
                        ok &= await _writeAsync("Дистанция - Ед. измерения", lenCodes[_comboBoxLengthUnit.SelectedIndex]);
                    if (ok && _comboBoxVolumeUnit!.SelectedIndex >= 0 && _comboBoxVolumeUnit.SelectedIndex < volCodes.Length)
                        ok &= await _writeAsync("Объем - Ед. измерения", volCodes[_comboBoxVolumeUnit.SelectedIndex]);
                    if (ok && _comboBoxTempUnit!.SelectedIndex >= 0)
                        ok &= await _writeAsync("Температура - Ед. измерения", tmpCodes[_comboBoxTempUnit.SelectedIndex]);
                    if (ok)
                    {
                        _comboBoxLengthUnit!.BackColor = _comboBoxVolumeUnit!.BackColor = _comboBoxTempUnit!.BackColor = Color.White;
                        MessageBox.Show("Единицы измерения успешно записаны", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                finally { RefreshButtonStates(); }
            };

            // Only the length entry carries the write button, so applying a length unit from
            // outside unlocks it. Volume or temperature values only set their combos. Codes absent
            // from a table are ignored.
            RegisterParam("Дистанция - Ед. измерения", v => { if (TryByte(v, out var c) && lenCodeToIdx.TryGetValue(c, out var i)) SetComboBox(_comboBoxLengthUnit!, i); }, primaryWriteBtn: btnWrite);
            RegisterParam("Объем - Ед. измерения", v => { if (TryByte(v, out var c) && volCodeToIdx.TryGetValue(c, out var i)) SetComboBox(_comboBoxVolumeUnit!, i); });
            RegisterParam("Температура - Ед. измерения", v => { if (TryByte(v, out var c) && tmpCodeToIdx.TryGetValue(c, out var i)) SetComboBox(_comboBoxTempUnit!, i); });

            tlp.Controls.Add(lbl1, 0, 0);   tlp.Controls.Add(_comboBoxLengthUnit, 1, 0);
            tlp.Controls.Add(lbl2, 0, 1);   tlp.Controls.Add(_comboBoxVolumeUnit, 1, 1);
            tlp.Controls.Add(lbl3, 0, 2);   tlp.Controls.Add(_comboBoxTempUnit, 1, 2);

            // The button row spans both columns of the last table row.
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Dock = DockStyle.Fill
            };
            buttonPanel.Controls.Add(btnRead);
            buttonPanel.Controls.Add(btnWrite);
            tlp.Controls.Add(buttonPanel, 0, 3);
            tlp.SetColumnSpan(buttonPanel, 2);

            grp.Controls.Add(tlp);
            return grp;
        }

        /// <summary>
        /// AutoSize labels left-anchored inside a table cell. Callers override Anchor to also pin
        /// to the top.
        /// </summary>
        private Label MakeLabelForTlp(string text) =>
            new Label { Text = text, Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left };

        // Mounting conditions

        private GroupBox BuildMountingGroupBox()
        {
            // Mounting group: tank height, probe length and block distance, the mounting type,
            // then the nozzle height and the ND/PD rows that the mounting type enables.
            GroupBox grp = new GroupBox
            {
                Text = "Условия механического монтажа",
                Font = GroupBoxTitleFont,
                MinimumSize = DpiSize(400, 0),
            };

            TableLayoutPanel tlp = CreateParamTableLayoutPanel();
            int row = 0;

            // Tank height
            AddLengthRow(tlp, ref row, "Высота емкости (H):", "Высота емкости");

            // Probe length
            AddLengthRow(tlp, ref row, "Длина волновода (SL):", "Длина волновода");

            // Block distance
            AddLengthRow(tlp, ref row, "Блок-дистанция (BD):", "Блок-дистанция");

            // Mounting type
            var mountingRow = new List<Control>();
            // The combo is taken back out of the collected row list at index 1, because
            // AddByteComboRow adds it after the label.
            AddByteComboRow(tlp, ref row, "Тип монтажа:", "Тип монтажа",
                new[] { "---", "Труба", "Патрубок", "Кронштейн" }, skipRegistry: false, mountingRow);
            _comboBoxMountingType = (ComboBox)mountingRow[1];
            // The handler is attached after the row is built, so filling the combo does not fire
            // it.
            _comboBoxMountingType.SelectedIndexChanged += OnMountingTypeChanged;

            // Nozzle height, ND, PD — dependent controls
            _nozzleHeightRow = new List<Control>();
            // isNozzle makes this row convert between the device's centimetre value and meters.
            AddLengthRow(tlp, ref row, "Высота патрубка (N):", "Высота патрубка", isNozzle: true, rowControls: _nozzleHeightRow);

            _ndRow = new List<Control>();
            // ND and PD use the same parameter name. RegisterParam chains their appliers, so one
            // applied value updates both combos, and the PD row's write button becomes the one
            // unlocked.
            AddByteComboRow(tlp, ref row, "Внутренний диаметр патрубка (ND):", "Внутренний диаметр трубы/колонки/патрубка",
                new[] { "---", "Ду 40", "Ду 50", "Ду 80", "Ду 100", "Ду 150", "Ду 200", "≥ Ду 250" }, skipRegistry: false, rowControls: _ndRow);

            _pdRow = new List<Control>();
            AddByteComboRow(tlp, ref row, "Внутр. диаметр усп. трубы / колонки (PD):", "Внутренний диаметр трубы/колонки/патрубка",
                new[] { "---", "Ду 40", "Ду 50", "Ду 80", "Ду 100", "Ду 150", "Ду 200", "≥ Ду 250" }, skipRegistry: false, rowControls: _pdRow);

            // Sets the initial enabled state right after the rows exist, before the group is
            // shown.
            UpdateMountingDependentControls();
            grp.Controls.Add(tlp);
            return grp;
        }

        /// <summary>
        /// Five columns matching every parameter row: label 45%, input 30%, a fixed-width unit
        /// label, then Read and Write sized to their content. RowCount starts at 0 and each row
        /// helper increments it.
        /// </summary>
        private TableLayoutPanel CreateParamTableLayoutPanel()
        {
            TableLayoutPanel tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5,
                RowCount = 0,
                Padding = new Padding(Dpi(6), Dpi(18), Dpi(6), Dpi(6)),
            };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  45F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  30F));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(50))); // unit label
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return tlp;
        }

        /// <summary>
        /// Does nothing until all four mounting controls exist. Index 2 enables the ND and
        /// nozzle-height rows and index 1 enables the PD row; every other index, including -1 with
        /// no selection, disables all three.
        /// </summary>
        private void UpdateMountingDependentControls()
        {
            if (_comboBoxMountingType == null || _nozzleHeightRow == null || _ndRow == null || _pdRow == null) return;

            int selectedIndex = _comboBoxMountingType.SelectedIndex;
            bool isPipeOrBracket = selectedIndex == 2;
            bool isPipe          = selectedIndex == 1;
            bool isBracket       = selectedIndex == 2;

            // Running after the base button refresh means these rows are disabled again even when
            // the base class turned all buttons on.
            SetRowEnabled(_ndRow!, isPipeOrBracket);
            SetRowEnabled(_pdRow!, isPipe);
            SetRowEnabled(_nozzleHeightRow!, isBracket);
        }

        /// <summary>
        /// Skips disposed controls, so it can run while the form is closing.
        /// </summary>
        private static void SetRowEnabled(List<Control> row, bool enabled)
        {
            foreach (Control ctrl in row)
            {
                if (!ctrl.IsDisposed)
                    ctrl.Enabled = enabled;
            }
        }

        /// <summary>
        /// Re-applies row states and the picture, then notifies subscribers, with true when index 1
        /// is selected.
        /// </summary>
        private void OnMountingTypeChanged(object? sender, EventArgs e)
        {
            UpdateMountingDependentControls();
            UpdateTankImage();
            bool isBracket = (_comboBoxMountingType?.SelectedIndex ?? 0) == 1;
            MountingTypeChanged?.Invoke(this, isBracket);
        }

        // Sensor type

        private GroupBox BuildSensorGroupBox()
        {
            // Waveguide group: one combo whose items are "code: name" strings, with a read and a
            // write button.
            GroupBox grp = new GroupBox
            {
                Text = "Волновод",
                Font = GroupBoxTitleFont,
                MinimumSize = DpiSize(400, 0),
            };

            TableLayoutPanel tlp = CreateParamTableLayoutPanel();
            tlp.RowCount = 1;
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            Label lbl = MakeLabelForTlp("Тип волновода:");
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // Created with no items; they are filled from the configuration below.
            var combo = MakeComboBox(Point.Empty, DpiSize(160, 24), Array.Empty<string>());
            combo.Dock = DockStyle.Fill;
            combo.MinimumSize = DpiSize(80, 24);
            combo.DropDownWidth = Dpi(300); // only the dropdown list is widened

            // Selects the item whose text starts with "<code>:"; returns false when none matches
            bool SelectSensorType(byte code)
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i]?.ToString()?.StartsWith($"{code}:") == true)
                    {
                        SetComboBox(combo, i);
                        return true;
                    }
                }
                return false;
            }

            // Sensor types come from the loaded device configuration
            if (ConfigurationManager.IsConfigurationLoaded)
            {
                // Each entry of the SensorType section becomes "key: value", and the write handler
                // later parses the number back from before the colon.
                var sensorTypes = ConfigurationManager.CurrentConfiguration.GetSection("SensorType");
                foreach (var kvp in sensorTypes)
                {
                    combo.Items.Add($"{kvp.Key}: {kvp.Value}");
                }
            }
            // Fallback when no configuration entries are available
            if (combo.Items.Count == 0)
                combo.Items.Add("0: Двойной стержень");

            // Fit the dropdown height to the number of items
            int itemH = combo.ItemHeight > 0 ? combo.ItemHeight : 15;
            combo.DropDownHeight = Math.Min(400, combo.Items.Count * itemH + 4);

            Button btnR = MakeReadButton(Point.Empty);
            Button btnW = MakeWriteButton(Point.Empty, false);
            btnR.Anchor = btnW.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ReadButtons.Add(btnR); WriteButtons.Add(btnW);

            // The write button is unlocked only when the read value is a byte-range code that
            // matches an item. Otherwise it stays as it was.
            btnR.Click += async (_, _) =>
            {
                btnR.Enabled = false;
                try
                {
                    var val = await _readAsync("Тип волновода");
                    if (val != null && TryByte(val, out byte c))
                    {
                        if (SelectSensorType(c))
                        {
                            UnlockWriteButton(btnW);
                            // The return still runs the finally block, so button states are
                            // refreshed on every path.
                            return;
                        }
                    }
                }
                finally { RefreshButtonStates(); }
            };
            btnW.Click += async (_, _) =>
            {
                btnW.Enabled = false;
                try
                {
                    // Items without a colon, or with a non-numeric prefix, skip the write
                    // entirely.
                    string selStr = combo.SelectedItem?.ToString() ?? "";
                    if (selStr.Contains(':') && byte.TryParse(
                        selStr.Split(':')[0].Trim(), out byte sensorCode))
                    {
                        // Codes 2, 10 and 11 write 1 to both pulse parameters and all other codes
                        // write 0. Code 50 skips both pulse writes and only writes the type. Each
                        // write runs only if the previous one succeeded.
                        bool pulse = sensorCode is 2 or 10 or 11;
                        bool special = sensorCode == 50;
                        bool ok2 = true;
                        if (!special)
                        {
                            byte pulseVal = pulse ? (byte)1 : (byte)0;
                            ok2 = await _writeAsync("Опорный импульс - включение", pulseVal);
                            if (ok2) ok2 = await _writeAsync("Импульс ЛЭС - Отключение", pulseVal);
                        }
                        if (ok2) ok2 = await _writeAsync("Тип волновода", sensorCode);
                        if (ok2)
                        {
                            combo.BackColor = Color.White;
                            MessageBox.Show("Тип волновода успешно записан", "Успех",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                finally { RefreshButtonStates(); }
            };

            // Applying an outside value selects the matching item and unlocks the write button.
            // Unknown codes leave the selection alone, though the write button is still unlocked.
            RegisterParam("Тип волновода", v => { if (TryByte(v, out byte c)) SelectSensorType(c); }, primaryWriteBtn: btnW);

            // Column 2 (the unit column) stays empty in this row.
            tlp.Controls.Add(lbl,  0, 0);
            tlp.Controls.Add(combo, 1, 0);
            tlp.Controls.Add(btnR, 3, 0);
            tlp.Controls.Add(btnW, 4, 0);

            grp.Controls.Add(tlp);
            return grp;
        }

        // Measured parameter and current output

        private GroupBox BuildMeasuredParamGroupBox()
        {
            // Measured-parameter group: the primary-variable combo, the 100% and 0% range points
            // as length rows (so they follow the length unit), the damping time, and a read-only
            // alarm current.
            GroupBox grp = new GroupBox
            {
                Text = "Измеряемый параметр и токовый выход",
                Font = GroupBoxTitleFont,
                MinimumSize = DpiSize(400, 0),
            };

            TableLayoutPanel tlp = CreateParamTableLayoutPanel();
            int row = 0;

            // The device byte is used directly as the item index here. For example, 2 selects
            // "Объем".
            AddByteComboRow(tlp, ref row, "Измеряемый параметр (PV):", "HART - Первичная переменная",
                new[] { "Уровень", "Дистанция", "Объем", "Дистанция раздела фаз", "Уровень раздела фаз" }, dropDownWidth: 300);
            AddLengthRow(tlp, ref row, "100% диапазона измерения:", "Диапазон измерения - Точка 100%");
            AddLengthRow(tlp, ref row, "0% диапазона измерения:", "Диапазон измерения - Точка 0%");
            // Damping time is shown with one decimal and a fixed "с" unit label, independent of
            // the length unit.
            AddFloatRow(tlp, ref row, "Время демпфирования:", "Время демпфирования", "с", "F1");

            AddSingleAlarmRow(tlp, ref row);

            grp.Controls.Add(tlp);
            return grp;
        }

        // Row creation helpers (label | input | unit | Read | Write)

        private void AddLengthRow(TableLayoutPanel tlp, ref int row, string labelText, string paramName,
            bool isNozzle = false, List<Control>? rowControls = null)
        {
            // Each row helper grows RowCount and adds a fixed-height row style before placing
            // controls, so the row index r is valid.
            tlp.RowCount++;
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            int r = row;
            Label lbl = MakeLabelForTlp(labelText);
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txt = MakeTextBox(Point.Empty); txt.Dock = DockStyle.Fill;
            Label lblUnit = new Label { Text = LengthUnitConverter.GetUnitString(CurrentLengthUnit),
                Font = LabelFont, TextAlign = ContentAlignment.MiddleLeft, Tag = "UnitLabel", Anchor = AnchorStyles.Top | AnchorStyles.Left };
            Button btnR = MakeReadButton(Point.Empty);
            Button btnW = MakeWriteButton(Point.Empty, false);
            btnR.Anchor = btnW.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ReadButtons.Add(btnR); WriteButtons.Add(btnW);

            // Registering the textbox and unit label by name lets OnLengthUnitChanged rescale and
            // relabel this row later. A second row with the same name would replace these entries.
            _lengthTextBoxes[paramName] = txt;
            _lengthUnitLabels[paramName] = lblUnit;

            btnR.Click += async (_, _) =>
            {
                btnR.Enabled = false;
                try
                {
                    var val = await _readAsync(paramName);
                    if (val != null && TryFloat(val, out float m))
                    {
                        // The nozzle value arrives in centimetres. For example, 45 becomes 0.45 m,
                        // and with feet selected the box shows about 1.476.
                        float metersValue = isNozzle ? m / 100f : m;
                        _lengthValuesInMeters[paramName] = metersValue;
                        SetTextBox(txt, ConvertFromMeters(metersValue).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    // Unlocks writing even when the read returned nothing usable, since that only
                    // depends on the read finishing.
                    UnlockWriteButton(btnW);
                }
                finally { RefreshButtonStates(); }
            };

            btnW.Click += async (_, _) =>
            {
                btnW.Enabled = false;
                try
                {
                    // Commas are turned into dots and the text is parsed with the invariant
                    // culture, so "1,5" and "1.5" both give 1.5.
                    if (float.TryParse(txt.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                    {
                        float meters = ConvertToMeters(v);

                        // Nozzle height is stored in whole centimetres: ask before rounding the entered value.
                        if (isNozzle)
                        {
                            // Example: 0.123 m rounds to 12 cm, giving 0.12 m. The 0.003 m
                            // difference is above the 0.00005 tolerance, so the user is asked.
                            // Choosing No returns without writing.
                            float quantizedMeters = GetNozzleWriteValue(meters) / 100f;
                            if (MathF.Abs(quantizedMeters - meters) > 0.00005f)
                            {
                                float quantizedDisplay = ConvertFromMeters(quantizedMeters);
                                string unit = LengthUnitConverter.GetUnitString(CurrentLengthUnit);
                                string msg =
                                    $"Устройство хранит «{labelText.TrimEnd(':')}» с точностью до 10 мм (1 см).\n" +
                                    $"Введённое значение будет округлено до {quantizedDisplay:F3} {unit}.\n\n" +
                                    $"Продолжить запись?";
                                if (MessageBox.Show(msg, "Округление значения",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                    return;
                                meters = quantizedMeters;
                            }
                        }

                        // The meter value is recorded before the write, so a later unit switch
                        // redisplays this value whatever the write result.
                        _lengthValuesInMeters[paramName] = meters;
                        // Nozzle height is sent as a whole-centimetre byte; every other length is
                        // sent as a float in meters.
                        if (await _writeAsync(paramName, isNozzle ? (object)GetNozzleWriteValue(meters) : meters))
                        {
                            // The text is rewritten from the stored meters value, which shows any
                            // rounding and normalizes it to three decimals.
                            SetTextBox(txt, ConvertFromMeters(meters).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                            MessageBox.Show(labelText.TrimEnd(':') + " успешно записано", "Успех",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                        MessageBox.Show("Введите корректное числовое значение", "Ошибка",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { RefreshButtonStates(); }
            };

            // Same centimetre-to-meter rule as the read handler, so applied and read values are
            // stored the same way.
            RegisterParam(paramName, v =>
            {
                if (TryFloat(v, out float m))
                {
                    float metersValue = isNozzle ? m / 100f : m;
                    _lengthValuesInMeters[paramName] = metersValue;
                    SetTextBox(txt, ConvertFromMeters(metersValue).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                }
            }, primaryWriteBtn: btnW);

            // Dependent rows pass a list so the whole row, buttons included, can be enabled or
            // disabled together.
            if (rowControls != null)
                rowControls.AddRange(new Control[] { lbl, txt, lblUnit, btnR, btnW });

            tlp.Controls.Add(lbl,    0, r); tlp.Controls.Add(txt,  1, r);
            tlp.Controls.Add(lblUnit, 2, r);
            tlp.Controls.Add(btnR,  3, r); tlp.Controls.Add(btnW, 4, r);
            row++;
        }

        /// <summary>
        /// Adds one row (label | combo | Read | Write) whose device value is the item index, stored
        /// as one byte. skipRegistry leaves the row out of _paramRegistry. dropDownWidth &gt; 0
        /// widens only the open list.
        /// </summary>
        private void AddByteComboRow(TableLayoutPanel tlp, ref int row, string labelText, string paramName,
            string[] items, bool skipRegistry = false, List<Control>? rowControls = null, int dropDownWidth = 0)
        {
            tlp.RowCount++;
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            int r = row;
            Label lbl = MakeLabelForTlp(labelText);
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var combo = MakeComboBox(Point.Empty, DpiSize(130, 24), items);
            combo.Dock = DockStyle.Fill;
            combo.MinimumSize = DpiSize(80, 24);
            if (dropDownWidth > 0) combo.DropDownWidth = Dpi(dropDownWidth); // only the dropdown list is widened
            Button btnR = MakeReadButton(Point.Empty);
            Button btnW = MakeWriteButton(Point.Empty, false);
            btnR.Anchor = btnW.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ReadButtons.Add(btnR); WriteButtons.Add(btnW);

            btnR.Click += async (_, _) =>
            {
                btnR.Enabled = false;
                try
                {
                    var val = await _readAsync(paramName);
                    // Values outside 0..Items.Count-1 are ignored, and so are values that are not
                    // a byte or an int in 0..255.
                    if (val != null && TryByte(val, out byte c) && c < combo.Items.Count)
                        SetComboBox(combo, c);
                    UnlockWriteButton(btnW);
                }
                finally { RefreshButtonStates(); }
            };

            btnW.Click += async (_, _) =>
            {
                btnW.Enabled = false;
                try
                {
                    // With nothing selected the write is refused with a warning; the finally block
                    // still restores the buttons.
                    if (combo.SelectedIndex < 0)
                    { MessageBox.Show("Выберите значение из списка", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (await _writeAsync(paramName, (byte)combo.SelectedIndex))
                    {
                        combo.BackColor = Color.White;
                        MessageBox.Show(labelText.TrimEnd(':') + " успешно записано", "Успех",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                finally { RefreshButtonStates(); }
            };

            if (!skipRegistry)
            {
                RegisterParam(paramName, v =>
                {
                    if (TryByte(v, out byte c) && c < combo.Items.Count)
                        SetComboBox(combo, c);
                }, primaryWriteBtn: btnW);
            }

            if (rowControls != null)
                rowControls.AddRange(new Control[] { lbl, combo, btnR, btnW });

            tlp.Controls.Add(lbl,   0, r); tlp.Controls.Add(combo, 1, r);
            tlp.Controls.Add(btnR,  3, r); tlp.Controls.Add(btnW,  4, r);
            row++;
        }

        /// <summary>
        /// Adds one row for a plain float, shown with the given format string. It takes no part in
        /// unit conversion, and the unit label is only added when unitText is not empty.
        /// </summary>
        private void AddFloatRow(TableLayoutPanel tlp, ref int row, string labelText, string paramName,
            string unitText, string format)
        {
            tlp.RowCount++;
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            int r = row;
            Label lbl = MakeLabelForTlp(labelText);
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txt = MakeTextBox(Point.Empty); txt.Dock = DockStyle.Fill;
            Button btnR = MakeReadButton(Point.Empty);
            Button btnW = MakeWriteButton(Point.Empty, false);
            btnR.Anchor = btnW.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ReadButtons.Add(btnR); WriteButtons.Add(btnW);

            btnR.Click += async (_, _) =>
            {
                btnR.Enabled = false;
                try
                {
                    var val = await _readAsync(paramName);
                    if (val != null && TryFloat(val, out float f))
                        SetTextBox(txt, f.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
                    UnlockWriteButton(btnW);
                }
                finally { RefreshButtonStates(); }
            };

            btnW.Click += async (_, _) =>
            {
                btnW.Enabled = false;
                try
                {
                    if (float.TryParse(txt.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                    {
                        if (await _writeAsync(paramName, v))
                        {
                            txt.BackColor = Color.White;
                            MessageBox.Show(labelText.TrimEnd(':') + " успешно записано", "Успех",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                        MessageBox.Show("Введите корректное числовое значение", "Ошибка",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { RefreshButtonStates(); }
            };

            RegisterParam(paramName, v =>
            {
                if (TryFloat(v, out float f)) SetTextBox(txt, f.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
            }, primaryWriteBtn: btnW);

            tlp.Controls.Add(lbl, 0, r); tlp.Controls.Add(txt, 1, r);
            if (!string.IsNullOrEmpty(unitText))
            {
                var unitLbl = new Label { Text = unitText, Font = LabelFont, TextAlign = ContentAlignment.MiddleLeft,
                    Tag = "UnitLabel", Anchor = AnchorStyles.Left };
                tlp.Controls.Add(unitLbl, 2, r);
            }
            tlp.Controls.Add(btnR, 3, r); tlp.Controls.Add(btnW, 4, r);
            row++;
        }

        /// <summary>
        /// Adds one display-only row for the error current, with no write button. Which of the two
        /// device parameters is shown depends on the alarm selection read first.
        /// </summary>
        private void AddSingleAlarmRow(TableLayoutPanel tlp, ref int row)
        {
            tlp.RowCount++;
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            int r = row;
            Label lbl = MakeLabelForTlp("Ток ошибки:");
            lbl.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // The textbox is read-only and does not get the factory's change handlers or border.
            // Its text is set directly, without the ProgrammaticChange tag.
            _alarmCurrentTextBox = new TextBox { ReadOnly = true, BackColor = SystemColors.Control, Font = LabelFont, Text = "-", Dock = DockStyle.Fill };
            Label lblUnit = new Label { Text = "мА", Font = LabelFont, TextAlign = ContentAlignment.MiddleLeft, Tag = "UnitLabel", Anchor = AnchorStyles.Left };
            Button btnR = MakeReadButton(Point.Empty);
            btnR.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ReadButtons.Add(btnR);

            // Single read: first find out which alarm branch is selected, then read its current.
            btnR.Click += async (_, _) =>
            {
                btnR.Enabled = false;
                try
                {
                    // The selection is read first because GetAlarmParamName depends on it. A
                    // failed selection read yields null, which reads the high current.
                    _alarmSelectionCode = await ReadAlarmSelectionCodeAsync();
                    string alarmParam = GetAlarmParamName();
                    var val = await _readAsync(alarmParam);
                    if (val != null && TryFloat(val, out float f) && _alarmCurrentTextBox != null)
                        _alarmCurrentTextBox.Text = f.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                }
                finally { RefreshButtonStates(); }
            };

            // This name gets no write button, so applying a value only updates the text.
            RegisterParam("Ток сигнализации", v =>
            {
                if (TryFloat(v, out float f) && _alarmCurrentTextBox != null && !_alarmCurrentTextBox.IsDisposed)
                    _alarmCurrentTextBox.Text = f.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            });

            tlp.Controls.Add(lbl, 0, r); tlp.Controls.Add(_alarmCurrentTextBox, 1, r);
            tlp.Controls.Add(lblUnit, 2, r);
            tlp.Controls.Add(btnR, 3, r);
            row++;
        }

        /// <summary>Reads command 15 and returns the first response byte (selected alarm branch).</summary>
        private async Task<byte?> ReadAlarmSelectionCodeAsync()
        {
            // Returns null without sending anything when the driver is missing, not connected or
            // has no address.
            if (HartDriver == null || !HartDriver.IsConnected || DeviceAddress == null) return null;
            try
            {
                var resp = await HartDriver.SendCommandAsync(HartCommand.ReadAlarmAndRange, DeviceAddress);
                // An empty or missing data block also gives null.
                return resp != null && resp.Data != null && resp.Data.Length >= 1 ? resp.Data[0] : null;
            }
            catch { return null; }
        }

        /// <summary>Maps the selection code to the alarm current parameter name; defaults to HIGH unless the code is 1.</summary>
        private string GetAlarmParamName()
        {
            // Only code 1 picks the low current; null and every other code pick the high current.
            return _alarmSelectionCode == 1
                ? "Ток ошибки - низкий"
                : "Ток ошибки - высокий";
        }

        /// <summary>
        /// Reads the active alarm current after a full bulk read: asks for the selected branch,
        /// then reads the matching current silently when possible.
        /// </summary>
        public async Task<object?> ReadAlarmForBulkReadAsync()
        {
            // Updates _alarmSelectionCode as a side effect, so a later manual read starts from a
            // fresh selection anyway.
            _alarmSelectionCode = await ReadAlarmSelectionCodeAsync();
            string alarmParam = GetAlarmParamName();
            return await (_readSilentAsync ?? _readAsync)(alarmParam);
        }

        // Unit change handlers

        private void OnVolumeUnitChanged(object? sender, EventArgs e)
        {
            // GetUnitByIndex receives the raw index, which is -1 when nothing is selected.
            if (_comboBoxVolumeUnit == null) return;
            CurrentVolumeUnit = VolumeUnitConverter.GetUnitByIndex(_comboBoxVolumeUnit.SelectedIndex);
            VolumeUnitChanged?.Invoke(this, CurrentVolumeUnit);
        }

        private void OnTemperatureUnitChanged(object? sender, EventArgs e)
        {
            // Raises no event, unlike the length and volume handlers.
            if (_comboBoxTempUnit == null) return;
            CurrentTemperatureUnit = TemperatureUnitConverter.GetUnitByIndex(_comboBoxTempUnit.SelectedIndex);
        }

        /// <summary>
        /// Relabels every length unit label and rewrites each length field from its stored meters
        /// value rather than from the current text. That way repeated switches do not pile up
        /// rounding from the three-decimal display.
        /// </summary>
        private void OnLengthUnitChanged(object? sender, EventArgs e)
        {
            if (_comboBoxLengthUnit == null) return;
            CurrentLengthUnit = LengthUnitConverter.GetUnitByIndex(_comboBoxLengthUnit.SelectedIndex);
            string unitStr = LengthUnitConverter.GetUnitString(CurrentLengthUnit);

            foreach (Label lbl in _lengthUnitLabels.Values)
            {
                if (!lbl.IsDisposed) lbl.Text = unitStr;
            }

            foreach (var kvp in _lengthTextBoxes)
            {
                if (!_lengthValuesInMeters.TryGetValue(kvp.Key, out float metersValue)) continue;
                var tb = kvp.Value;
                if (tb.IsDisposed) continue;
                // The tag marks the text change as programmatic. BeginInvoke clears it on a later
                // message-loop turn, after the change events raised by the assignment have run.
                tb.Tag = "ProgrammaticChange";
                tb.Text = ConvertFromMeters(metersValue).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                tb.BackColor = Color.White;
                tb.BeginInvoke(new Action(() => { if (!tb.IsDisposed) tb.Tag = null; }));
            }

            // Subscribers are notified only after all fields have been converted.
            LengthUnitChanged?.Invoke(this, CurrentLengthUnit);
        }

        // Factories

        private TextBox MakeTextBox(Point location)
        {
            // New textboxes start with the empty-field background. SetTextBox and successful
            // writes turn them white.
            TextBox t = new TextBox { Location = location, Size = DpiSize(90, 24), BackColor = EmptyBg, Font = LabelFont };
            ParameterFieldHelper.AttachChangeHandlers(t);
            ParameterFieldHelper.ApplyInputBorder(t);
            return t;
        }

        /// <summary>
        /// Plain drop-down-list combos, so only listed items can be chosen and SelectedIndex is the
        /// only value.
        /// </summary>
        private static ComboBox MakeComboBox(Point location, Size size, string[] items)
        {
            var cb = new ComboBox { Location = location, Size = size,
                DropDownStyle = ComboBoxStyle.DropDownList, BackColor = EmptyBg, Font = LabelFont };
            cb.Items.AddRange(items);
            ParameterFieldHelper.AttachChangeHandlers(cb);
            return cb;
        }

        /// <summary>
        /// Like MakeComboBox, but owner-drawn so the items are painted with the combo's own
        /// BackColor and the selection colours. onManualChange is handed to the change-handler
        /// helper.
        /// </summary>
        private static ComboBox MakeComboBoxWithHighlight(Point location, Size size, string[] items, Action? onManualChange = null)
        {
            var cb = new ComboBox { Location = location, Size = size,
                DropDownStyle = ComboBoxStyle.DropDownList, BackColor = EmptyBg, Font = LabelFont,
                DrawMode = DrawMode.OwnerDrawFixed };
            cb.Items.AddRange(items);
            cb.DrawItem += (s, e) =>
            {
                // Skips the draw for index -1, which occurs when the edit area paints with no
                // selection.
                if (e.Index < 0 || s is not ComboBox c || e.Graphics == null) return;
                using var bgBrush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? SystemColors.Highlight : c.BackColor);
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
                TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.Left;
                TextRenderer.DrawText(e.Graphics, c.Items[e.Index]?.ToString() ?? "",
                    c.Font, e.Bounds,
                    (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : c.ForeColor, flags);
                e.DrawFocusRectangle();
            };
            ParameterFieldHelper.AttachChangeHandlers(cb, onManualChange);
            return cb;
        }

        private Button MakeReadButton(Point location)
        {
            // Read buttons start enabled according to the base class's IsInteractionAvailable;
            // write buttons take the value their caller passes.
            var btn = ParameterFieldHelper.CreateReadButton(IsInteractionAvailable(), location, font: ButtonFont);
            btn.AutoSize = true;
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            return btn;
        }

        private Button MakeWriteButton(Point location, bool enabled)
        {
            var btn = ParameterFieldHelper.CreateWriteButton(enabled, location, font: ButtonFont);
            btn.AutoSize = true;
            btn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            return btn;
        }

        /// <summary>
        /// The first registration stores the applier and button. Later ones with the same name
        /// chain after the existing applier, so both run in registration order. The newest non-null
        /// write button wins and the earlier one is kept otherwise.
        /// </summary>
        private void RegisterParam(string name, Action<object> apply, Button? primaryWriteBtn = null)
        {
            if (_paramRegistry.TryGetValue(name, out var existing))
            {
                // Several rows can share one parameter name: chain the appliers so every row is updated.
                var prev = existing.Apply;
                _paramRegistry[name] = (v => { prev(v); apply(v); }, primaryWriteBtn ?? existing.WriteBtn);
                return;
            }
            _paramRegistry[name] = (apply, primaryWriteBtn);
        }

        /// <summary>
        /// Sets the index under the ProgrammaticChange tag and turns the background white to mark a
        /// value that came from the device. The tag is cleared via BeginInvoke, after the
        /// synchronous change events.
        /// </summary>
        private static void SetComboBox(ComboBox cb, int index)
        {
            cb.Tag = "ProgrammaticChange";
            cb.SelectedIndex = index;
            cb.BackColor = Color.White;
            cb.BeginInvoke(new Action(() => cb.Tag = null));
        }

        /// <summary>
        /// Same tag-and-clear pattern as SetComboBox, for textboxes.
        /// </summary>
        private static void SetTextBox(TextBox tb, string text)
        {
            tb.Tag = "ProgrammaticChange";
            tb.Text = text;
            tb.BackColor = Color.White;
            tb.BeginInvoke(new Action(() => tb.Tag = null));
        }

        /// <summary>
        /// Leaves the combo unchanged when the read yields null, a non-byte value, or a code
        /// missing from the table.
        /// </summary>
        private async Task ReadAndApplyComboAsync(string paramName, ComboBox combo, Dictionary<byte, int> codeToIdx)
        {
            var val = await _readAsync(paramName);
            if (val != null && TryByte(val, out byte c) && codeToIdx.TryGetValue(c, out int idx))
                SetComboBox(combo, idx);
        }

        // Length unit conversion helpers

        private float ConvertFromMeters(float meters) => LengthUnitConverter.ConvertFromMeters(meters, CurrentLengthUnit);
        /// <summary>
        /// Both directions use CurrentLengthUnit at call time, so results change after the length
        /// combo changes.
        /// </summary>
        private float ConvertToMeters(float value)    => LengthUnitConverter.ConvertToMeters(value, CurrentLengthUnit);

        // Nozzle height is written as whole centimetres, clamped to 0..255.
        private static byte GetNozzleWriteValue(float meters)
            => (byte)Math.Clamp((int)Math.Round(meters * 100f), 0, 255);

        /// <summary>
        /// Returns 3.6..22.5 "мА" when no configuration is loaded or the parameter is unknown.
        /// Otherwise it parses Min and Max, swapping them if reversed ("22.5"/"3.6" gives
        /// 3.6..22.5). If both end up equal, for instance both unparsable and so 0, the defaults
        /// are used again.
        /// </summary>
        private (float min, float max, string unit) GetAlarmConfig(string paramName)
        {
            if (!ConfigurationManager.IsConfigurationLoaded)
                return (min: 3.6f, max: 22.5f, unit: "мА");

            var p = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(paramName);
            if (p == null)
                return (min: 3.6f, max: 22.5f, unit: "мА");

            float.TryParse(p.Min, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float min);
            float.TryParse(p.Max, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float max);
            if (min > max) { float tmp = max; max = min; min = tmp; }
            if (min == max) { min = 3.6f; max = 22.5f; }

            // A blank unit string falls back to "мА".
            return (min: min, max: max, unit: string.IsNullOrWhiteSpace(p.Units) ? "мА" : p.Units);
        }

        /// <summary>
        /// The lower bound is checked first, so if lo &gt; hi any value below lo returns lo.
        /// </summary>
        private static decimal Clamp(decimal v, decimal lo, decimal hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Accepts a boxed byte, or a boxed int in 0..255. For example, 300 and every other type,
        /// long included, return false with result 0.
        /// </summary>
        private static bool TryByte(object value, out byte result)
        {
            if (value is byte b)  { result = b; return true; }
            if (value is int i && i >= 0 && i <= 255) { result = (byte)i; return true; }
            result = 0; return false;
        }

        /// <summary>
        /// Accepts float, double (narrowed to float), byte and int. Any other boxed type, including
        /// strings, returns false.
        /// </summary>
        private static bool TryFloat(object value, out float result)
        {
            if (value is float f)  { result = f; return true; }
            if (value is double d) { result = (float)d; return true; }
            if (value is byte b)   { result = b; return true; }
            if (value is int i)    { result = i; return true; }
            result = 0; return false;
        }
    }
}
