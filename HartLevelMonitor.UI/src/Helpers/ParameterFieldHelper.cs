/*
 * Builds the WinForms pieces of a parameter editor: bordered section panels, a four-column grid
 * (label, value, Read button, Write button), labels, value fields and buttons, with sizes
 * multiplied by a DPI scale factor. Value fields start with the unread background. SetControlValue
 * writes a device value into a field, gives it the read background and sets Tag to a marker
 * string, so the handlers from AttachChangeHandlers skip that change; the Tag is cleared later
 * through BeginInvoke. A manual edit makes those handlers restore the unread background, and
 * TryGetControlValue parses the entered text by the requested value type.
 */
using HartLevelMonitor.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Every member is static. The font, size and colour fields are read from AppTheme once, when
    /// the class is first initialised, so later changes to AppTheme do not reach them.
    /// </summary>
    public static class ParameterFieldHelper
    {
        // ✅ ЕДИНЫЙ ШРИФТ для всех элементов
        public static readonly Font DefaultLabelFont = AppTheme.Label;
        public static readonly Font DefaultButtonFont = AppTheme.Button;
        
        // ✅ СТАНДАРТНЫЙ РАЗМЕР ДЛЯ ВСЕХ КНОПОК (компактный)
        public static readonly Size DefaultButtonSize = new Size(80, 26);
        
        // ✅ КОНСТАНТЫ для внутреннего использования (ссылаются на стандартные)
        private static readonly Font LabelFont = DefaultLabelFont;
        private static readonly Font ButtonFont = DefaultButtonFont;
        private static readonly Size ButtonSize = DefaultButtonSize;

        // ✅ КОНСТАНТЫ ДЛЯ КОМПОНОВКИ
        private static readonly int ValueControlWidth = 250;      // Ширина TextBox/ComboBox
        /// <summary>
        /// Wider than the 250 px field, so list entries longer than the closed box stay readable;
        /// at scale 1.5 these become 375 and 525.
        /// </summary>
        private static readonly int DropDownWidth = 350;          // Ширина выпадающего списка ComboBox
        private static readonly Padding ControlMargin = new Padding(3, 3, 3, 3);
        private static readonly Padding LabelMargin = new Padding(3, 6, 3, 6);
        private static readonly Color SectionBorderColor = AppTheme.SectionBorderColor;
        private static readonly Padding SectionPadding = new Padding(12);
        private static readonly Padding SectionMargin = new Padding(0, 0, 0, 10);

        public static readonly Color EmptyFieldBackgroundColor = AppTheme.EmptyFieldBackground;

        // ✅ НЕМАСШТАБИРОВАННЫЕ размеры колонок сетки
        private static readonly float LabelColumnPercent = 55f;
        /// <summary>
        /// These widths are multiplied by dpiScale in CreateParametersLayout without rounding,
        /// while the label column's percent share is not scaled. The 95 px button columns fit the
        /// default 80 px button plus its 3 px left and right margins (86 px).
        /// </summary>
        private static readonly float ValueColumnWidthF = 260f;
        private static readonly float ReadButtonWidthF = 95f;
        private static readonly float WriteButtonWidthF = 95f;

        // ✅ вспомогательные масштабирующие функции
        private static int Scale(int value, float dpiScale) => (int)Math.Round(value * dpiScale);
        /// <summary>
        /// Each side is scaled and rounded on its own, and Math.Round rounds midpoints to even:
        /// SectionMargin (0,0,0,10) at 1.25 gives a bottom of 12.5, which becomes 12, and
        /// LabelMargin (3,6,3,6) gives (4,8,4,8).
        /// </summary>
        public static Padding ScalePadding(Padding p, float dpiScale) => new Padding(Scale(p.Left, dpiScale), Scale(p.Top, dpiScale), Scale(p.Right, dpiScale), Scale(p.Bottom, dpiScale));

        // ✅ единый отступ, масштабированный на DPI
        public static Padding GetScaledControlMargin(float dpiScale) => ScalePadding(ControlMargin, dpiScale);

        /// <summary>
        /// Создаёт секцию-панель с тонкой рамкой (как группа без заголовка)
        /// и помещает в неё переданное содержимое.
        /// </summary>
        public static Panel CreateParametersSection(Control content, float dpiScale = 1.0f)
        {
            // AutoSize with GrowAndShrink makes the panel's height follow its content plus the
            // scaled inner padding, which keeps the content 12 px (at scale 1) away from the drawn
            // border.
            Panel section = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = ScalePadding(SectionPadding, dpiScale),
                Margin = ScalePadding(SectionMargin, dpiScale),
                BackColor = SystemColors.Control
            };
            // The border is painted by hand so that it uses SectionBorderColor; Panel's own
            // BorderStyle has no colour setting.
            section.Paint += OnSectionPanelPaint;

            // Overwrites any Dock the caller set, so the content spans the panel's width inside
            // the padding and the auto-sized panel grows to the content's height.
            content.Dock = DockStyle.Top;
            section.Controls.Add(content);
            return section;
        }

        /// <summary>
        /// Создаёт TableLayoutPanel для группы параметров с правильной компоновкой
        /// </summary>
        public static TableLayoutPanel CreateParametersLayout(int rowCount, float dpiScale = 1.0f)
        {
            // The caller fills rows in the column order label, value, Read, Write; rowCount only
            // sets RowCount and adds no row styles.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = rowCount
            };

            // Начальные ширины колонок
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, LabelColumnPercent));  // Подписи
            // At dpiScale 1.5 the value column is 390 and each button column 142.5; ColumnStyle
            // accepts the fractional width as is.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueColumnWidthF * dpiScale)); // Поля ввода
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ReadButtonWidthF * dpiScale));  // Кнопка "Читать"
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, WriteButtonWidthF * dpiScale)); // Кнопка "Записать"

            // A zero margin keeps the grid flush against the section panel's padding.
            table.Margin = new Padding(0);
            return table;
        }

        /// <summary>
        /// Настраивает подпись параметра так, чтобы длинный текст не обрезался,
        /// а переносился на следующие строки (высота подписи подстраивается под текст).
        /// </summary>
        public static void ConfigureWordWrapLabel(Label label)
        {
            // With AutoSize off, the label keeps the width the layout gives it and its text can
            // wrap; the height is then set by UpdateWrappedLabelHeight instead.
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.TopLeft;
            // Setting Height inside UpdateWrappedLabelHeight raises SizeChanged again; the second
            // pass measures the same height and stops at the 1 px tolerance check.
            label.SizeChanged += (_, _) => UpdateWrappedLabelHeight(label);
            label.TextChanged += (_, _) => UpdateWrappedLabelHeight(label);
            label.FontChanged += (_, _) => UpdateWrappedLabelHeight(label);
            // Подписываемся на перелайаут контейнера
            label.ParentChanged += (_, _) =>
            {
                // ParentChanged also fires when the label is removed from its container; that case
                // has no parent to subscribe to.
                if (label.Parent == null)
                    return;

                // These re-measure the label whenever its new container lays out or resizes. The
                // PerformLayout call in UpdateWrappedLabelHeight raises Layout again, which ends
                // at the same tolerance check.
                label.Parent.Layout += (_, _) => UpdateWrappedLabelHeight(label);
                label.Parent.Resize += (_, _) => UpdateWrappedLabelHeight(label);
            };
        }

        private static void UpdateWrappedLabelHeight(Label label)
        {
            // Skips disposed labels, labels not yet given a width and empty text, leaving the
            // current height unchanged.
            if (label.IsDisposed || label.Width <= 0 || string.IsNullOrEmpty(label.Text))
                return;

            // ClientSize excludes the border, so the text is measured against the width it can
            // actually use.
            int width = label.ClientSize.Width;
            if (width <= 0)
                return;

            // WordBreak makes the measurement wrap at word boundaries inside the given width
            // instead of returning one long line.
            TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            // The height limit is int.MaxValue, so only the width constrains the result; for
            // example, text that wraps to two 15 px lines measures about 30 px, and the label's
            // vertical padding is added on top.
            Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, int.MaxValue), flags);
            int desiredHeight = measured.Height + label.Padding.Vertical;
            // The 1 px tolerance ends the loop of size and layout events this method triggers
            // itself.
            if (Math.Abs(label.Height - desiredHeight) > 1)
            {
                label.Height = desiredHeight;
                // Re-lays out the container so the grid row grows or shrinks with the new label
                // height.
                label.Parent?.PerformLayout();
            }
        }

        /// <summary>
        /// Создаёт подпись параметра
        /// </summary>
        public static Label CreateParameterLabel(string displayName, float dpiScale = 1.0f)
        {
            // AutoSize stays on here, so the label does not wrap; ConfigureWordWrapLabel switches
            // AutoSize off when wrapping is wanted.
            return new Label
            {
                Text = displayName,
                Anchor = AnchorStyles.Left,
                AutoSize = true,
                Font = LabelFont,
                Margin = ScalePadding(LabelMargin, dpiScale)
            };
        }

        /// <summary>
        /// Создаёт Label для единиц измерения
        /// </summary>
        public static Label CreateUnitLabel(string unitText, Point? location = null, Size? size = null, float dpiScale = 1.0f)
        {
            // Without a size, the default 35×20 is scaled; at 1.5 it becomes 52×30, because 52.5
            // rounds to the even 52.
            return new Label
            {
                Text = unitText,
                Location = location ?? Point.Empty,
                Size = size ?? new Size(Scale(35, dpiScale), Scale(20, dpiScale)),
                AutoSize = false,
                Font = DefaultLabelFont
            };
        }

        /// <summary>
        /// Создаёт поле ввода для параметра:
        /// - TextBox для числовых/строковых параметров
        /// - ComboBox для параметров с опциями
        /// </summary>
        public static Control CreateValueControl(bool isComboBox, 
            IReadOnlyList<object>? options = null, 
            int? maxLength = null,
            float dpiScale = 1.0f)
        {
            // Set by one of the two branches below before the shared handler and border setup.
            Control control;
            
            // A ComboBox is made only when isComboBox is true and options is not null; isComboBox
            // with null options falls through to a TextBox.
            if (isComboBox && options != null)
            {
                // DropDownList stops the user from typing free text, so any value the box holds is
                // one of the added items.
                ComboBox comboBox = new ComboBox
                {
                    Font = LabelFont,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Anchor = AnchorStyles.Left,
                    Width = Scale(ValueControlWidth, dpiScale),              // Ширина поля ввода
                    DropDownWidth = Scale(DropDownWidth, dpiScale),          // Ширина выпадающего списка
                    Margin = ScalePadding(ControlMargin, dpiScale),
                    FlatStyle = FlatStyle.Standard,
                };
                // Fields start in the unread colour until SetControlValue marks them as read.
                comboBox.BackColor = EmptyFieldBackgroundColor;
                foreach (var option in options)
                {
                    // Items are added as given; TryGetControlValue and TrySelectOptionByValue only
                    // recognise items that implement IParameterOption.
                    comboBox.Items.Add(option);
                }
                control = comboBox;
              }
            else
            {
                TextBox textBox = new TextBox
                {
                    Font = LabelFont,
                    Anchor = AnchorStyles.Left,
                    Width = Scale(ValueControlWidth, dpiScale),                  // Ширина поля ввода
                    Margin = ScalePadding(ControlMargin, dpiScale)
                };
                textBox.BackColor = EmptyFieldBackgroundColor;
                // maxLength applies only to the TextBox branch and is ignored for combo boxes.
                if (maxLength.HasValue)
                {
                    textBox.MaxLength = maxLength.Value;
                }
                control = textBox;
            }

			// При ручном вводе фон поля возвращается к цвету непрочитанного значения,
			// чтобы пользователь видел, что значение ещё не прочитано с устройства.
			AttachChangeHandlers(control);
			// Gives a single-line TextBox the 3D border; the ComboBox here already uses
			// FlatStyle.Standard, so it is left unchanged.
			ApplyInputBorder(control);
			// The returned control already has a change handler with no callback. A caller that
			// needs onManualChange calls AttachChangeHandlers again, which adds a second handler
			// next to this one.
			return control;
		}

        /// <summary>
        /// Создаёт кнопку "Читать" в стандартном стиле
        /// </summary>
        public static Button CreateReadButton(bool enabled = true, Point? location = null, Size? size = null, Font? font = null, AnchorStyles? anchor = null, float dpiScale = 1.0f)
        {
            // Each argument left null falls back to the shared style; the default size at scale
            // 1.25 is 100×32, because 32.5 rounds to the even 32.
            Button button = new Button
            {
                Text = "Читать",
                Location = location ?? Point.Empty,
                Size = size ?? new Size(Scale(ButtonSize.Width, dpiScale), Scale(ButtonSize.Height, dpiScale)),
                Font = font ?? ButtonFont,
                Anchor = anchor ?? (AnchorStyles.Left | AnchorStyles.Top),
                
                Margin = ScalePadding(ControlMargin, dpiScale),
                TextAlign = ContentAlignment.MiddleCenter,
                Enabled = enabled,
                FlatStyle = FlatStyle.Standard,
                UseVisualStyleBackColor = true
            };
			// Без обработчиков — привязываются снаружи
			return button;
		}

        /// <summary>
        /// Создаёт кнопку "Записать" в стандартном стиле
        /// </summary>
        public static Button CreateWriteButton(bool enabled = true, Point? location = null, Size? size = null, Font? font = null, AnchorStyles? anchor = null, float dpiScale = 1.0f)
        {
            // Built with the same defaults as the Read button and differs only in its text; Click
            // handlers are added by the caller.
            Button button = new Button
            {
                Text = "Записать",
                Location = location ?? Point.Empty,
                Size = size ?? new Size(Scale(ButtonSize.Width, dpiScale), Scale(ButtonSize.Height, dpiScale)),
                Font = font ?? ButtonFont,
                Anchor = anchor ?? (AnchorStyles.Left | AnchorStyles.Top),
                
                Margin = ScalePadding(ControlMargin, dpiScale),
                TextAlign = ContentAlignment.MiddleCenter,
                Enabled = enabled,
                FlatStyle = FlatStyle.Standard,
                UseVisualStyleBackColor = true
            };
			// Без обработчиков — привязываются снаружи
			return button;
		}

        // ================================================================
        // ЕДИНЫЙ ИНСТРУМЕНТ РЕДАКТИРОВАНИЯ ПАРАМЕТРОВ
        // ================================================================

        /// <summary>
        /// Добавляет tooltip с допустимым диапазоном значений к контролам параметра
        /// (если диапазон задан).
        /// </summary>
        public static void AddRangeHintTooltip(ToolTip toolTip, string? rangeHint, params Control[] controls)
        {
            // A null or blank hint leaves any existing tooltips on the controls untouched.
            if (string.IsNullOrWhiteSpace(rangeHint))
                return;

            // Every passed control gets the same text, and SetToolTip replaces a tip that control
            // already had.
            string tip = $"Диапазон: {rangeHint}";
            foreach (Control control in controls)
            {
                toolTip.SetToolTip(control, tip);
            }
        }

        /// <summary>
        /// Программно устанавливает значение в контрол параметра, не вызывая
        /// обработчики ручного ввода, и помечает поле как прочитанное.
        /// </summary>
        public static bool SetControlValue(Control control, object? value, IReadOnlyList<object>? options = null, string? format = null)
        {
            // AttachChangeHandlers compares Tag's text with this exact string. Any other object
            // the caller stored in Tag is overwritten and then set to null.
            control.Tag = "ProgrammaticChange"; // Блокируем события (TextChanged/SelectedIndexChanged)
            
            // Stays false for a ComboBox with no matching option or usable index and for control
            // types other than TextBox and ComboBox; those cases keep their background colour.
            bool success = false;
            
            // Matching by IParameterOption.Value comes first. Equals on boxed values also compares
            // their types, so a stored byte 3 does not match an int 3 and the index fallback is
            // used instead.
            if (control is ComboBox comboBox)
            {
                if (TrySelectOptionByValue(comboBox, value))
                {
                    comboBox.BackColor = AppTheme.ReadValueBackground;
                    success = true;
                }
                else
                {
                    // Fallback: индексный выбор для опций, не реализующих IParameterOption
                    int? index = value switch
                    {
                        int idx => idx,
                        byte b => b,
                        _ => null
                    };
                    // Only int or byte values that are in range select an item: value (byte)2 with
                    // five items picks index 2, while 7 or a float value leaves the selection
                    // unchanged and returns false.
                    if (index.HasValue && index.Value >= 0 && index.Value < comboBox.Items.Count)
                    {
                        comboBox.SelectedIndex = index.Value;
                        comboBox.BackColor = AppTheme.ReadValueBackground;
                        success = true;
                    }
                }
            }
            else if (control is TextBox textBox)
            {
                // A TextBox always succeeds. A null value becomes an empty field that is still
                // marked as read.
                textBox.Text = FormatValue(value, format);
                textBox.BackColor = AppTheme.ReadValueBackground;
                success = true;
            }
            
            // Восстанавливаем обработку событий асинхронно (чтобы TextChanged не успел отреагировать)
            control.BeginInvoke(new Action(() =>
            {
                // The clear runs on a later pass of the message loop, after the TextChanged or
                // SelectedIndexChanged raised synchronously by the assignments above has already
                // seen the marker. BeginInvoke needs the control's window handle to exist, and
                // throws if it has not been created yet.
                control.Tag = null;
            }));
            
            // True means an item was selected or text was written; the caller decides what to do
            // when it is false.
            return success;
        }

        /// <summary>
        /// Ищет в ComboBox элемент с совпадающим значением (IParameterOption.Value).
        /// </summary>
        private static bool TrySelectOptionByValue(ComboBox comboBox, object? value)
        {
            // Linear scan; when several items have equal values, the first one is selected.
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (comboBox.Items[i] is IParameterOption option && Equals(option.Value, value))
                {
                    comboBox.SelectedIndex = i;
                    return true;
                }
            }
            // False lets SetControlValue try its index fallback.
            return false;
        }
        
        /// <summary>
        /// Собирает введённое значение по нужному типу.
        /// Возвращает false + строку ошибки при невалидном вводе (пустое поле,
        /// некорректное число и т.п.).
        /// </summary>
        public static bool TryGetControlValue(Control control, ParameterValueType valueType, out object? newValue, out string? error)
        {
            // Both out values are reset first, so on success error is null and on failure newValue
            // is null.
            newValue = null;
            error = null;
            
            if (control is ComboBox comboBox)
            {
                // A null selection or an item that does not implement IParameterOption counts as
                // nothing selected, even if SetControlValue chose it by index.
                if (comboBox.SelectedItem is IParameterOption option)
                {
                    newValue = option.Value;
                    return true;
                }
                error = "Не выбрано значение";
                return false;
            }
            else if (control is TextBox textBox)
            {
                // Surrounding spaces are removed before parsing, so an input of " 12 " reads as
                // 12.
                string strVal = textBox.Text.Trim();
                
                switch (valueType)
                {
                    case ParameterValueType.Float:
                        // Parsed with the invariant culture: "1.5" and "1e3" are accepted, while
                        // "1,5", an empty field and thousands separators fail.
                        if (float.TryParse(strVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
                        {
                            newValue = f;
                            return true;
                        }
                        error = "Некорректное число с плавающей точкой";
                        return false;

                    case ParameterValueType.Byte:
                        // Uses the current culture and integer style: "255" is accepted, while
                        // "256", "-1" and "" fail.
                        if (byte.TryParse(strVal, out byte b))
                        {
                            newValue = b;
                            return true;
                        }
                        error = "Некорректное значение (ожидается 0…255)";
                        return false;

                    case ParameterValueType.SByte:
                        // Same rules as Byte, but the range is -128 to 127, so "128" fails.
                        if (sbyte.TryParse(strVal, out sbyte sb))
                        {
                            newValue = sb;
                            return true;
                        }
                        error = "Некорректное значение (ожидается -128…127)";
                        return false;
                        
                    case ParameterValueType.String:
                        // Only the String type accepts an empty field; the trimmed text is
                        // returned as is.
                        newValue = strVal;
                        return true;
                    
                    default:
                        // Any other ParameterValueType value is rejected with its name in the
                        // message.
                        error = $"Неподдерживаемый тип: {valueType}";
                        return false;
                }
            }
            
            // Reached for controls that are neither ComboBox nor TextBox.
            error = "Неподдерживаемый тип контрола";
            return false;
        }

        /// <summary>
        /// Форматирует значение для отображения в TextBox
        /// </summary>
        public static string FormatValue(object? value, string? format)
        {
            // Only floats use the format, and always with the invariant culture, which matches the
            // parsing in TryGetControlValue: 12.5f with "F2" gives "12.50", and a null format
            // gives "12.5".
            if (value is float f)
            {
                return f.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Other values use their own ToString, for example byte 7 gives "7"; null gives an
            // empty string.
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Устанавливает обработчики событий для контрола: при ручном изменении
        /// значения фон поля сбрасывается и вызывается onManualChange.
        /// Программные изменения (Tag = "ProgrammaticChange") игнорируются.
        /// </summary>
        public static void AttachChangeHandlers(Control control, Action? onManualChange = null)
        {
            // Other control types get no handler and are left as they are.
            if (control is TextBox textBox)
            {
                textBox.TextChanged += (s, e) =>
                {
                    // Если это программное изменение, выходим
                    if (textBox.Tag?.ToString() == "ProgrammaticChange")
                        return;
                    
                    // A manual edit turns the field back to the unread colour before the callback
                    // runs, marking the text as not yet confirmed by the device.
                    textBox.BackColor = EmptyFieldBackgroundColor;
                    onManualChange?.Invoke();
                };
            }
            else if (control is ComboBox comboBox)
            {
                // SelectedIndexChanged also fires when SetControlValue selects an item; the Tag
                // check above it filters that out.
                comboBox.SelectedIndexChanged += (s, e) =>
                {
                    // Если это программное изменение, выходим
                    if (comboBox.Tag?.ToString() == "ProgrammaticChange")
                        return;
                    
                    comboBox.BackColor = EmptyFieldBackgroundColor;
                    onManualChange?.Invoke();
                };
            }
        }

        /// <summary>
        /// Задаёт рамки полей ввода: объёмная рамка у однострочного TextBox,
        /// стандартный стиль вместо плоского у ComboBox.
        /// </summary>
		public static void ApplyInputBorder(Control control)
		{
			// Multiline text boxes keep their border; a single-line one gets Fixed3D and returns
			// early.
			if (control is TextBox textBox && !textBox.Multiline)
			{
				textBox.BorderStyle = BorderStyle.Fixed3D;
				return;
			}
			// Only a Flat combo box is switched to Standard; the combo boxes from
			// CreateValueControl are already Standard.
			if (control is ComboBox comboBox && comboBox.FlatStyle == FlatStyle.Flat)
			{
				comboBox.FlatStyle = FlatStyle.Standard;
			}
		}

        /// <summary>
        /// Рисует тонкую рамку по краям секции-панели.
        /// </summary>
        private static void OnSectionPanelPaint(object? sender, PaintEventArgs e)
        {
            // The handler is only attached to section panels, but any other sender is ignored.
            if (sender is not Panel panel)
                return;

            Rectangle bounds = panel.ClientRectangle;
            // A collapsed panel has nothing to draw.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            // DrawRectangle with a 1 px pen covers width + 1 pixels, so without shrinking, the
            // right and bottom edges would fall outside the client area.
            bounds.Width -= 1;
            bounds.Height -= 1;

            using Pen borderPen = new Pen(SectionBorderColor);
            // Draws over the panel's background on each repaint; the pen is disposed when the
            // method returns.
            e.Graphics.DrawRectangle(borderPen, bounds);
        }
    }
}
