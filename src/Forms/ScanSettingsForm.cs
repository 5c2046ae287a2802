/*
 * The dialog behind View > スキャン設定. MainForm hands it the current values, and it lets the user
 * edit them within the ranges that AppSettings defines: numbers in NumericUpDown boxes, the two
 * interpolation choices and the two metadata modes in drop-down lists, and the startup and
 * single-instance switches as check boxes. OK closes with DialogResult.OK and the edited values in
 * the read-only properties; Cancel closes with DialogResult.Cancel, and the caller then reads
 * nothing, so no setting changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miruka.Models;

namespace Miruka.Forms
{
    /// <summary>
    /// Lays out every control in the constructor, stacking rows from the top with a running y
    /// offset. The public properties read straight from the controls, so they give whatever the
    /// user left in them when the dialog closed.
    /// </summary>
    public sealed class ScanSettingsForm : Form
    {
        /// <summary>
        /// Labels start at x = 14 and inputs start 26 px after this width, at x = 256. With an
        /// input width of 170 px, the right edge lands at 426, which is 14 px inside the 440 px
        /// client width.
        /// </summary>
        private const int LabelWidth = 230;
        /// <summary>
        /// Vertical step after each label-and-input row. Check-box rows use a smaller step of 28,
        /// and the interpolation description takes 48.
        /// </summary>
        private const int RowHeight = 32;

        /// <summary>
        /// One NumericUpDown per integer setting. Each is created with its AppSettings bounds, and
        /// NumericUpDown keeps a typed value inside Minimum..Maximum.
        /// </summary>
        private readonly NumericUpDown _depthNumeric;
        private readonly NumericUpDown _imageCountNumeric;
        private readonly NumericUpDown _preloadNumeric;
        private readonly NumericUpDown _pageCacheNumeric;
        private readonly NumericUpDown _thumbnailCacheNumeric;
        private readonly NumericUpDown _animConcurrentNumeric;
        /// <summary>
        /// Drop-down list whose item order matches InterpolationChoices, so SelectedIndex indexes
        /// that array directly.
        /// </summary>
        private readonly ComboBox _interpolationComboBox;
        /// <summary>
        /// Read-only text under the interpolation list that shows the description of the current
        /// choice.
        /// </summary>
        private readonly TextBox _interpolationDescriptionTextBox;
        private readonly ComboBox _metadataModeComboBox;
        private readonly CheckBox _restoreLastViewCheckBox;
        private readonly CheckBox _preventNormalCheckBox;
        private readonly CheckBox _preventStandaloneCheckBox;

        /// <summary>
        /// The interpolation and metadata lists hold only the values that the AppSettings clamps
        /// keep, in enum order, so a list index maps back to its value through these arrays.
        /// </summary>
        private static readonly ImageInterpolationMode[] InterpolationChoices = { ImageInterpolationMode.None, ImageInterpolationMode.Medium };
        private static readonly MetadataDetailMode[] MetadataChoices = { MetadataDetailMode.Normal, MetadataDetailMode.Detailed };

        /// <summary>
        /// Takes the current values one by one rather than an AppSettings object. Each number and
        /// enum passes through its AppSettings clamp before it reaches a control, so a saved value
        /// outside the allowed range opens as its clamped value. The three switches go in
        /// unchanged.
        /// </summary>
        public ScanSettingsForm(
            int maxSubfolderDepth,
            int maxImageCount,
            int pagePreloadRadius,
            int pageCacheMemoryLimitMB,
            int thumbnailCacheMemoryLimitMB,
            int thumbnailAnimMaxConcurrent,
            ImageInterpolationMode interpolationMode,
            MetadataDetailMode metadataMode,
            bool restoreLastViewOnStartup,
            bool preventMultipleNormalInstances,
            bool preventMultipleStandaloneInstances)
        {
            Text = "スキャン設定";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(37, 37, 38);
            ForeColor = Color.White;
            Font = new Font("Yu Gothic UI", 9f, FontStyle.Regular);

            // Running top offset shared by the row helpers through ref. Six numeric rows of 32
            // take it from 14 to 206. The interpolation list takes it to 238, the description to
            // 286, the metadata list to 318, and the three check boxes to 402.
            int y = 14;
            // The value is clamped before it becomes the box's Value because NumericUpDown throws
            // ArgumentOutOfRangeException for a Value outside Minimum..Maximum. The arguments
            // after ref y are minimum, maximum, step and start value.
            _depthNumeric = AddNumericRow("サブフォルダ探索の上限階層数", ref y, AppSettings.MinSubfolderDepth, AppSettings.MaxAllowedSubfolderDepth, 1, AppSettings.ClampSubfolderDepth(maxSubfolderDepth));
            // Steps by 100 rather than 1, so each arrow click moves the file limit by a hundred.
            _imageCountNumeric = AddNumericRow("表示する最大ファイル件数", ref y, AppSettings.MinImageCountLimit, AppSettings.MaxAllowedImageCountLimit, 100, AppSettings.ClampImageCountLimit(maxImageCount));
            _preloadNumeric = AddNumericRow("先読みする枚数 (前後)", ref y, AppSettings.MinPagePreloadRadius, AppSettings.MaxPagePreloadRadius, 1, AppSettings.ClampPagePreloadRadius(pagePreloadRadius));
            // Both cache limits share one range and step by 64 MB per click.
            _pageCacheNumeric = AddNumericRow("ページキャッシュ上限 (MB)", ref y, AppSettings.MinCacheMemoryMB, AppSettings.MaxCacheMemoryMB, 64, AppSettings.ClampCacheMemoryMB(pageCacheMemoryLimitMB));
            _thumbnailCacheNumeric = AddNumericRow("サムネイルキャッシュ上限 (MB)", ref y, AppSettings.MinCacheMemoryMB, AppSettings.MaxCacheMemoryMB, 64, AppSettings.ClampCacheMemoryMB(thumbnailCacheMemoryLimitMB));
            _animConcurrentNumeric = AddNumericRow("アニメーションサムネイルの同時再生数", ref y, AppSettings.MinThumbnailAnimConcurrent, AppSettings.MaxThumbnailAnimConcurrent, 1, AppSettings.ClampThumbnailAnimConcurrent(thumbnailAnimMaxConcurrent));

            _interpolationComboBox = AddComboRow("画像の補間", ref y);
            foreach (ImageInterpolationMode mode in InterpolationChoices)
            {
                // Items are display labels only; the enum values stay in InterpolationChoices and
                // are found again by index.
                _interpolationComboBox.Items.Add(AppSettings.GetInterpolationLabel(mode));
            }
            // If the clamped mode is not in InterpolationChoices, Array.IndexOf gives -1, which
            // leaves the list with no selection, and InterpolationMode then falls back to the
            // first choice. The selection is set before the change handler is attached, so no
            // event fires here.
            _interpolationComboBox.SelectedIndex = Array.IndexOf(InterpolationChoices, AppSettings.ClampInterpolationMode(interpolationMode));

            // The description under the list follows the selected interpolation choice.
            _interpolationDescriptionTextBox = CreateLabelTextBox(string.Empty, Color.Silver);
            _interpolationDescriptionTextBox.Multiline = true;
            // Placed directly under the list at x = 14 and 412 wide, the same span as a row. The
            // 48 px step clears its 40 px height with 8 px to spare.
            _interpolationDescriptionTextBox.Location = new Point(14, y);
            _interpolationDescriptionTextBox.Size = new Size(412, 40);
            Controls.Add(_interpolationDescriptionTextBox);
            y += 48;
            // Attached only after the initial selection, so the first fill comes once, from the
            // explicit call that follows.
            _interpolationComboBox.SelectedIndexChanged += delegate { UpdateInterpolationDescription(); };
            UpdateInterpolationDescription();

            _metadataModeComboBox = AddComboRow("メタ情報の表示モード", ref y);
            foreach (MetadataDetailMode mode in MetadataChoices)
            {
                _metadataModeComboBox.Items.Add(AppSettings.GetMetadataModeLabel(mode));
            }
            // Uses the same -1 fallback as the interpolation list: MetadataMode reads index 0 when
            // nothing is selected.
            _metadataModeComboBox.SelectedIndex = Array.IndexOf(MetadataChoices, AppSettings.ClampMetadataMode(metadataMode));

            // Check rows carry their own text, so they span the full 412 px width instead of using
            // the label column.
            _restoreLastViewCheckBox = AddCheckRow("起動時に前回のブックマークとページを復元する", ref y, restoreLastViewOnStartup);
            _preventNormalCheckBox = AddCheckRow("通常起動の多重起動を防止する", ref y, preventMultipleNormalInstances);
            _preventStandaloneCheckBox = AddCheckRow("単体起動 (パス指定) の多重起動を防止する", ref y, preventMultipleStandaloneInstances);

            // Buttons sit 12 px below the last row. OK spans x 240 to 330 and Cancel 336 to 426,
            // so Cancel ends on the same right edge as the inputs.
            Button okButton = CreateDialogButton("OK", DialogResult.OK, 240, y + 12);
            Button cancelButton = CreateDialogButton("キャンセル", DialogResult.Cancel, 336, y + 12);
            // Enter triggers OK and Esc triggers Cancel, and each button's DialogResult closes the
            // dialog with that value.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // The height leaves 14 px under the 30 px buttons. With y at 402, the buttons run from
            // 414 to 444 and the client area is 458 tall.
            ClientSize = new Size(440, y + 56);
        }

        /// <summary>
        /// Value is a decimal held inside the box's int-based range, so the cast to int cannot
        /// overflow.
        /// </summary>
        public int MaxSubfolderDepth { get { return (int)_depthNumeric.Value; } }
        public int MaxImageCount { get { return (int)_imageCountNumeric.Value; } }
        public int PagePreloadRadius { get { return (int)_preloadNumeric.Value; } }
        public int PageCacheMemoryLimitMB { get { return (int)_pageCacheNumeric.Value; } }
        public int ThumbnailCacheMemoryLimitMB { get { return (int)_thumbnailCacheNumeric.Value; } }
        public int ThumbnailAnimMaxConcurrent { get { return (int)_animConcurrentNumeric.Value; } }
        /// <summary>
        /// Math.Max turns a missing selection (-1) into index 0, so the property yields the first
        /// choice instead of throwing IndexOutOfRangeException.
        /// </summary>
        public ImageInterpolationMode InterpolationMode { get { return InterpolationChoices[Math.Max(0, _interpolationComboBox.SelectedIndex)]; } }
        public MetadataDetailMode MetadataMode { get { return MetadataChoices[Math.Max(0, _metadataModeComboBox.SelectedIndex)]; } }
        /// <summary>
        /// The switches are returned exactly as checked, with no clamping.
        /// </summary>
        public bool RestoreLastViewOnStartup { get { return _restoreLastViewCheckBox.Checked; } }
        public bool PreventMultipleNormalInstances { get { return _preventNormalCheckBox.Checked; } }
        public bool PreventMultipleStandaloneInstances { get { return _preventStandaloneCheckBox.Checked; } }

        /// <summary>
        /// Reads through InterpolationMode, so with no selection it shows the description of the
        /// first choice.
        /// </summary>
        private void UpdateInterpolationDescription()
        {
            _interpolationDescriptionTextBox.Text = AppSettings.GetInterpolationDescription(InterpolationMode);
        }

        /// <summary>
        /// Read-only borderless TextBox used as a label, as MainForm does in its right pane.
        /// </summary>
        private static TextBox CreateLabelTextBox(string text, Color foreColor)
        {
            // Used both for row labels and for the interpolation description. TabStop false keeps
            // Tab moving between the inputs only, and the background repeats the form's own colour
            // so the box does not stand out.
            return new TextBox
            {
                Text = text,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(37, 37, 38),
                ForeColor = foreColor,
                TabStop = false
            };
        }

        /// <summary>
        /// Puts a label and its input control on one row, in the dark input colours, and moves y
        /// to the next row.
        /// </summary>
        private T AddRow<T>(string text, ref int y, T control) where T : Control
        {
            TextBox label = CreateLabelTextBox(text, Color.Gainsboro);
            // Shifted 3 px down so the 20 px label text lines up with the 24 px input beside it.
            label.Location = new Point(14, y + 3);
            label.Size = new Size(LabelWidth, 20);
            Controls.Add(label);

            // Each input starts at LabelWidth + 26, which is x = 256.
            control.Location = new Point(LabelWidth + 26, y);
            control.Size = new Size(170, 24);
            control.BackColor = Color.FromArgb(28, 28, 30);
            control.ForeColor = Color.White;
            Controls.Add(control);
            y += RowHeight;
            return control;
        }

        /// <summary>
        /// Minimum and Maximum come before Value in the initializer, which assigns in written
        /// order. If Value came first, any start value above NumericUpDown's default Maximum of 100
        /// would throw.
        /// </summary>
        private NumericUpDown AddNumericRow(string text, ref int y, int minimum, int maximum, int increment, int value)
        {
            return AddRow(text, ref y, new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Increment = increment,
                Value = value,
                BorderStyle = BorderStyle.FixedSingle
            });
        }

        /// <summary>
        /// DropDownList keeps the user to the listed items, so SelectedIndex stays a valid array
        /// index or -1. The caller fills Items itself after the row is added.
        /// </summary>
        private ComboBox AddComboRow(string text, ref int y)
        {
            return AddRow(text, ref y, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat
            });
        }

        /// <summary>
        /// Adds the check box directly rather than through AddRow, since the box shows its own
        /// text. It moves y by 28, which is 4 less than a label row.
        /// </summary>
        private CheckBox AddCheckRow(string text, ref int y, bool isChecked)
        {
            CheckBox checkBox = new CheckBox
            {
                Text = text,
                Checked = isChecked,
                Location = new Point(14, y),
                Size = new Size(412, 24),
                ForeColor = Color.White
            };
            Controls.Add(checkBox);
            y += 28;
            return checkBox;
        }

        private Button CreateDialogButton(string text, DialogResult result, int x, int y)
        {
            // The nested FlatAppearance initializer sets BorderColor on the button's existing
            // FlatAppearance object rather than assigning a new one. The caller assigns
            // AcceptButton and CancelButton.
            Button button = new Button
            {
                Text = text,
                DialogResult = result,
                Location = new Point(x, y),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(75, 75, 75) },
                BackColor = Color.FromArgb(56, 56, 56),
                ForeColor = Color.White
            };
            Controls.Add(button);
            return button;
        }
    }
}
