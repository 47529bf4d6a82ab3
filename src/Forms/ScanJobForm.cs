/*
 * Builds a dialog for the settings of a single scan, whose initial values come from AppSettings,
 * and turns the user's choices into a ScanRequest. Stored values are normalized or clamped before
 * they are shown, so they always map to a listed option or a legal number. After the dialog closes
 * with OK, the caller calls GetScanRequest. That method reads the controls again and, for the
 * combo boxes, falls back to "pdf" and "color" if no option is selected.
 */
using System.Windows.Forms;
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Integration;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed class ScanJobForm : Form
{
    private readonly TextBox _jobIdTextBox;
    private readonly TextBox _scannerIdTextBox;
    private readonly NumericUpDown _dpiNumericUpDown;
    private readonly ComboBox _fileFormatComboBox;
    private readonly ComboBox _colorModeComboBox;
    private readonly CheckBox _duplexCheckBox;
    private readonly CheckBox _feederCheckBox;

    /// <summary>
    /// All defaults come from settings.Scanner and settings.Identity; the form keeps no reference
    /// to settings after construction.
    /// </summary>
    public ScanJobForm(AppSettings settings)
    {
        Text = "문서 스캔 및 업로드";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 460;
        Height = 360;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new Padding(12)
        };
        // A 140 pixel label column, with the input column filling the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var guideLabel = new Label
        {
            AutoSize = true,
            Text = "이미 생성된 작업 ID로 스캔 결과를 업로드합니다.",
            ForeColor = SystemColors.GrayText,
            Dock = DockStyle.Fill
        };
        layout.Controls.Add(guideLabel, 0, 0);
        layout.SetColumnSpan(guideLabel, 2);

        var jobIdLabel = new Label
        {
            Text = "작업 ID",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        _jobIdTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "예: job_1741759200000"
        };
        layout.Controls.Add(jobIdLabel, 0, 1);
        layout.Controls.Add(_jobIdTextBox, 1, 1);

        var fileFormatLabel = new Label
        {
            Text = "저장 형식",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // The stored preferred format is normalized with "pdf" as the default. CreateComboBox then
        // matches it without regard to case and selects the first option, PDF, if nothing matches.
        _fileFormatComboBox = CreateComboBox(
            [
                new SelectionOption("pdf", "PDF"),
                new SelectionOption("tif", "TIF"),
                new SelectionOption("png", "PNG"),
                new SelectionOption("bmp", "BMP"),
                new SelectionOption("jpg", "JPG")
            ],
            UserDisplayText.NormalizeSinglePageFileFormat(settings.Scanner.PreferredFileFormat, "pdf"));
        layout.Controls.Add(fileFormatLabel, 0, 2);
        layout.Controls.Add(_fileFormatComboBox, 1, 2);

        var dpiLabel = new Label
        {
            Text = "해상도(DPI)",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // Math.Clamp keeps the start value inside the control's 1 to 1200 range, so a stored 0
        // shows as 1 and 2400 shows as 1200.
        _dpiNumericUpDown = new NumericUpDown
        {
            Dock = DockStyle.Left,
            Width = 120,
            Minimum = 1,
            Maximum = 1200,
            Value = Math.Clamp(settings.Scanner.DefaultDpi, 1, 1200)
        };
        layout.Controls.Add(dpiLabel, 0, 3);
        layout.Controls.Add(_dpiNumericUpDown, 1, 3);

        var colorModeLabel = new Label
        {
            Text = "컬러 모드",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        _colorModeComboBox = CreateComboBox(
            [
                new SelectionOption("color", "컬러"),
                new SelectionOption("gray", "회색조"),
                new SelectionOption("bw", "흑백")
            ],
            UserDisplayText.NormalizeColorMode(settings.Scanner.ColorMode, "color"));
        layout.Controls.Add(colorModeLabel, 0, 4);
        layout.Controls.Add(_colorModeComboBox, 1, 4);

        var scannerIdLabel = new Label
        {
            Text = "스캐너 제품명",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // Starts with the configured scanner ID. GetScanRequest turns a blank box into null rather
        // than an empty string.
        _scannerIdTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = settings.Identity.ScannerId,
            PlaceholderText = "선택 입력"
        };
        layout.Controls.Add(scannerIdLabel, 0, 5);
        layout.Controls.Add(_scannerIdTextBox, 1, 5);

        var optionLabel = new Label
        {
            Text = "옵션",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        var optionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true
        };
        // Checked only when the stored scan mode equals "duplex" without regard to case; any other
        // mode leaves it unchecked.
        _duplexCheckBox = new CheckBox
        {
            Text = "양면 스캔",
            Checked = string.Equals(settings.Scanner.ScanMode, "duplex", StringComparison.OrdinalIgnoreCase),
            AutoSize = true
        };
        _feederCheckBox = new CheckBox
        {
            Text = "급지대(ADF) 사용",
            Checked = settings.Scanner.FeederEnabled,
            AutoSize = true
        };
        optionPanel.Controls.Add(_duplexCheckBox);
        optionPanel.Controls.Add(_feederCheckBox);
        layout.Controls.Add(optionLabel, 0, 6);
        layout.Controls.Add(optionPanel, 1, 6);

        var buttonPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill
        };
        var acceptButton = new Button
        {
            Text = "스캔 후 업로드",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        var cancelButton = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };
        buttonPanel.Controls.Add(acceptButton);
        buttonPanel.Controls.Add(cancelButton);
        // The buttons sit in row 8 and row 7 holds no control, so there is a gap above them;
        // RightToLeft flow puts the accept button at the far right with cancel to its left.
        layout.Controls.Add(buttonPanel, 0, 8);
        layout.SetColumnSpan(buttonPanel, 2);

        AcceptButton = acceptButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
    }

    public ScanRequest GetScanRequest()
    {
        // Reads the controls fresh on each call. Text is trimmed, the DPI decimal is converted to
        // an int that lies in the 1 to 1200 range, and Source is always "tray_manual". The job ID
        // is not checked here and may be empty.
        return new ScanRequest
        {
            JobId = _jobIdTextBox.Text.Trim(),
            FileFormat = GetSelectedValue(_fileFormatComboBox, "pdf"),
            Dpi = decimal.ToInt32(_dpiNumericUpDown.Value),
            ColorMode = GetSelectedValue(_colorModeComboBox, "color"),
            DuplexEnabled = _duplexCheckBox.Checked,
            FeederEnabled = _feederCheckBox.Checked,
            ScannerId = string.IsNullOrWhiteSpace(_scannerIdTextBox.Text) ? null : _scannerIdTextBox.Text.Trim(),
            Source = "tray_manual"
        };
    }

    /// <summary>
    /// Requires at least one option, because options[0] is the fallback selection. DropDownList
    /// stops free text, so SelectedItem is always one of the SelectionOption entries added here.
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

        // Selects the option whose Value matches without regard to case, so "PNG" selects the
        // "png" option; with no match it selects the first option.
        comboBox.SelectedItem = options.FirstOrDefault(option => option.Value.Equals(selectedValue, StringComparison.OrdinalIgnoreCase)) ?? options[0];
        return comboBox;
    }

    /// <summary>
    /// The fallback is returned only when SelectedItem is not a SelectionOption, for example when
    /// it is null.
    /// </summary>
    private static string GetSelectedValue(ComboBox comboBox, string fallback)
    {
        return comboBox.SelectedItem is SelectionOption option
            ? option.Value
            : fallback;
    }

    /// <summary>
    /// Value is the lowercase code sent in the request and Label is the text shown to the user.
    /// ToString returns Label, so the combo box shows the label even without DisplayMember.
    /// </summary>
    private sealed record SelectionOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }
}
