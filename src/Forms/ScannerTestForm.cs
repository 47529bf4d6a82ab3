/*
 * Shows a fixed-size dialog for testing a scanner on its own and turns the user's choices into a
 * ScanRequest. The constructor lays out labeled inputs in a two-column table and pre-fills each
 * one from AppSettings. The stored format and color mode are normalized through UserDisplayText
 * before they are selected. The run button closes the dialog with OK and the cancel button closes
 * it with Cancel. GetScanRequest reads the controls when it is called, and its combo-box fallbacks
 * match the defaults used at construction.
 */
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Integration;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed class ScannerTestForm : Form
{
    private readonly TextBox _scannerIdTextBox;
    private readonly NumericUpDown _dpiNumericUpDown;
    private readonly ComboBox _fileFormatComboBox;
    private readonly ComboBox _colorModeComboBox;
    private readonly CheckBox _duplexCheckBox;
    private readonly CheckBox _feederCheckBox;

    public ScannerTestForm(AppSettings settings)
    {
        Text = "스캐너 테스트";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 460;
        Height = 320;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 8,
            Padding = new Padding(12)
        };
        // The first column is fixed at 140 pixels for the labels, and the second column takes the
        // remaining width.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var descriptionLabel = new Label { AutoSize = true, Text = "서버/API 없이 Scanner SDK와 장비 동작만 확인합니다.", ForeColor = SystemColors.GrayText, Dock = DockStyle.Fill };
        root.Controls.Add(descriptionLabel, 0, 0);
        // The description occupies row 0 across both columns.
        root.SetColumnSpan(descriptionLabel, 2);

        root.Controls.Add(new Label { Text = "저장 형식", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        // The stored format is normalized with "tif" as its fallback. CreateComboBox then selects
        // the option whose value matches it, ignoring case.
        _fileFormatComboBox = CreateComboBox(
            new[]
            {
                new SelectionOption("tif", "TIF"),
                new SelectionOption("jpg", "JPG")
            },
            UserDisplayText.NormalizeSinglePageFileFormat(settings.Scanner.PreferredFileFormat, "tif"));
        root.Controls.Add(_fileFormatComboBox, 1, 1);

        root.Controls.Add(new Label { Text = "해상도(DPI)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        // DefaultDpi is clamped to 1..1200 before assignment because NumericUpDown throws when
        // Value falls outside Minimum..Maximum. For example, a stored 0 becomes 1 and a stored
        // 2400 becomes 1200.
        _dpiNumericUpDown = new NumericUpDown
        {
            Dock = DockStyle.Left,
            Width = 120,
            Minimum = 1,
            Maximum = 1200,
            Value = Math.Clamp(settings.Scanner.DefaultDpi, 1, 1200)
        };
        root.Controls.Add(_dpiNumericUpDown, 1, 2);

        root.Controls.Add(new Label { Text = "컬러 모드", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        _colorModeComboBox = CreateComboBox(
            new[]
            {
                new SelectionOption("color", "Color"),
                new SelectionOption("gray", "Gray"),
                new SelectionOption("bw", "B/W")
            },
            UserDisplayText.NormalizeColorMode(settings.Scanner.ColorMode, "color"));
        root.Controls.Add(_colorModeComboBox, 1, 3);

        root.Controls.Add(new Label { Text = "스캐너 제품명", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
        _scannerIdTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = settings.Identity.ScannerId,
            PlaceholderText = "선택 입력"
        };
        root.Controls.Add(_scannerIdTextBox, 1, 4);

        root.Controls.Add(new Label { Text = "옵션", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 5);
        var optionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true
        };
        // Duplex starts checked only when ScanMode equals "duplex" ignoring case. Any other value,
        // including null, leaves the box unchecked.
        _duplexCheckBox = new CheckBox
        {
            Text = "양면 스캔",
            Checked = string.Equals(settings.Scanner.ScanMode, "duplex", StringComparison.OrdinalIgnoreCase),
            AutoSize = true
        };
        _feederCheckBox = new CheckBox
        {
            Text = "ADF 사용",
            Checked = settings.Scanner.FeederEnabled,
            AutoSize = true
        };
        optionsPanel.Controls.Add(_duplexCheckBox);
        optionsPanel.Controls.Add(_feederCheckBox);
        root.Controls.Add(optionsPanel, 1, 5);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill
        };
        var runButton = new Button { Text = "테스트 실행", DialogResult = DialogResult.OK, AutoSize = true };
        var cancelButton = new Button { Text = "취소", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(runButton);
        buttons.Controls.Add(cancelButton);
        // Row 6 is left empty, so the buttons sit in row 7 across both columns. The right-to-left
        // flow puts runButton at the right edge and cancelButton to its left.
        root.Controls.Add(buttons, 0, 7);
        root.SetColumnSpan(buttons, 2);

        // Enter presses the run button and Esc presses cancel, so each key closes the dialog with
        // the matching DialogResult.
        AcceptButton = runButton;
        CancelButton = cancelButton;
        Controls.Add(root);
    }

    public ScanRequest GetScanRequest()
    {
        // A blank or whitespace-only scanner field becomes a null ScannerId; otherwise the text is
        // trimmed, so "  A1 " becomes "A1". decimal.ToInt32 truncates any fractional DPI toward
        // zero.
        return new ScanRequest
        {
            JobId = string.Empty,
            FileFormat = GetSelectedValue(_fileFormatComboBox, "tif"),
            Dpi = decimal.ToInt32(_dpiNumericUpDown.Value),
            ColorMode = GetSelectedValue(_colorModeComboBox, "color"),
            DuplexEnabled = _duplexCheckBox.Checked,
            FeederEnabled = _feederCheckBox.Checked,
            ScannerId = string.IsNullOrWhiteSpace(_scannerIdTextBox.Text) ? null : _scannerIdTextBox.Text.Trim(),
            Source = "tray_scanner_test"
        };
    }

    /// <summary>
    /// The options list must be non-empty, because options[0] is the selection when no value
    /// matches. DropDownList blocks typed text, so the selected item stays one of the added
    /// options.
    /// </summary>
    private static ComboBox CreateComboBox(IReadOnlyList<SelectionOption> options, string selectedValue)
    {
        var comboBox = new ComboBox
        {
            Dock = DockStyle.Left,
            Width = 160,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(SelectionOption.Label),
            ValueMember = nameof(SelectionOption.Value)
        };
        foreach (var option in options)
        {
            comboBox.Items.Add(option);
        }

        comboBox.SelectedItem = options.FirstOrDefault(option => option.Value.Equals(selectedValue, StringComparison.OrdinalIgnoreCase))
            ?? options[0];
        return comboBox;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the selected item is not a SelectionOption.
    /// </summary>
    private static string GetSelectedValue(ComboBox comboBox, string fallback)
    {
        if (comboBox.SelectedItem is SelectionOption option)
        {
            return option.Value;
        }

        return fallback;
    }

    /// <summary>
    /// ToString returns Label, so the list shows the label text even when DisplayMember is not
    /// applied.
    /// </summary>
    private sealed record SelectionOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
