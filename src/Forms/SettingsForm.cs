/*
 * Shows a fixed dialog for editing scanner-agent settings, with labels and editors filled from a
 * shared AppSettings instance and the API key read from the secret store. Saving first copies the
 * settings through the loader and overwrites the copy with the control values. It then writes the
 * copy as local settings, reloads the merged settings and checks that the scanner fields match.
 * Only after that check passes does it copy the reload into the shared instance, apply the Windows
 * startup choice and store or delete the API key. Any exception on that path is shown in an error
 * box, and the dialog stays open so the user can try again.
 */
using SOLVOTRA.ScannerAgent.Tray.Common;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

/// <summary>
/// Modal settings editor whose only lasting effects come from SaveSettingsCore; closing with Cancel
/// or Escape leaves every setting and the secret unchanged.
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Shared settings object the form edits in place through ApplyTo, and only after a verified
    /// save; a failed save leaves it as it was.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AppSettingsLoader _settingsLoader;
    private readonly ProtectedSecretStore _secretStore;
    private readonly FileLogger _logger;
    private readonly TextBox _baseUrlTextBox;
    private readonly TextBox _agentIdTextBox;
    private readonly TextBox _scannerIdTextBox;
    private readonly TextBox _preferredDeviceNameTextBox;
    private readonly TextBox _siteCodeTextBox;
    private readonly TextBox _branchIdTextBox;
    private readonly TextBox _apiKeyTextBox;
    private readonly NumericUpDown _dpiNumericUpDown;
    private readonly ComboBox _scanModeComboBox;
    private readonly ComboBox _colorModeComboBox;
    private readonly ComboBox _fileFormatComboBox;
    private readonly CheckBox _feederEnabledCheckBox;
    private readonly CheckBox _showUiCheckBox;
    private readonly CheckBox _modalUiCheckBox;
    private readonly CheckBox _showSetupWindowCheckBox;
    private readonly CheckBox _simulateScanCheckBox;
    private readonly CheckBox _startWithWindowsCheckBox;
    /// <summary>
    /// A single tooltip component serves every control that gets hover help below.
    /// </summary>
    private readonly ToolTip _toolTip = new();

    public SettingsForm(
        AppSettings settings,
        AppSettingsLoader settingsLoader,
        ProtectedSecretStore secretStore,
        FileLogger logger)
    {
        _settings = settings;
        _settingsLoader = settingsLoader;
        _secretStore = secretStore;
        _logger = logger;

        Text = "설정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 750;
        Height = 720;

        // Sixteen rows: rows 0 to 14 hold the fields and row 15 holds the buttons; AutoScroll lets
        // the content scroll if it outgrows the fixed-size dialog.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 16,
            Padding = new Padding(12),
            AutoScroll = true
        };
        // Labels get a fixed 150-pixel column and the editors take all the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _baseUrlTextBox = AddTextRow(layout, 0, "API 주소", settings.Api.BaseUrl);
        _agentIdTextBox = AddTextRow(layout, 1, "Agent ID", settings.Identity.AgentId);
        _toolTip.SetToolTip(_agentIdTextBox, "관리자 인증키 생성 화면의 Agent ID와 동일해야 합니다. 비워두면 스캐너 제품명을 대신 전송합니다.");
        _scannerIdTextBox = AddTextRow(layout, 2, "스캐너 제품명", settings.Identity.ScannerId);
        _toolTip.SetToolTip(_scannerIdTextBox, "사용자가 식별하는 물리 스캐너 제품명입니다. 예: Brother ADS-1700W. SDK 연결에는 사용하지 않습니다.");
        _preferredDeviceNameTextBox = AddTextRow(layout, 3, "TWAIN 드라이버명", settings.Scanner.PreferredDeviceName);
        _toolTip.SetToolTip(_preferredDeviceNameTextBox, "실제 TWAIN SDK Open에 사용하는 드라이버 이름입니다. Brother ADS-1700W 예: TW-Brother ADS-1700W");
        _siteCodeTextBox = AddTextRow(layout, 4, "사이트 코드", settings.Identity.SiteCode);
        _branchIdTextBox = AddTextRow(layout, 5, "지점 코드", settings.Identity.BranchId);
        // Limits DPI to 75 to 1200; a stored value outside that range is clamped for display, so
        // 2400 shows as 1200 and saving writes 1200.
        _dpiNumericUpDown = AddNumericRow(layout, 6, "해상도(DPI)", settings.Scanner.DefaultDpi, 75, 1200);
        // If the stored value matches no option, the first option is preselected, so a stored scan
        // mode of "auto" would show as simplex and be saved as "simplex".
        _scanModeComboBox = AddOptionRow(layout, 7, "스캔 방식", GetScanModeOptions(), settings.Scanner.ScanMode);
        _colorModeComboBox = AddOptionRow(layout, 8, "컬러 모드", GetColorModeOptions(), settings.Scanner.ColorMode);
        _fileFormatComboBox = AddOptionRow(layout, 9, "저장 형식", GetFileFormatOptions(), settings.Scanner.PreferredFileFormat);

        layout.Controls.Add(new Label { Text = "급지 설정", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 10);
        _feederEnabledCheckBox = new CheckBox
        {
            Dock = DockStyle.Left,
            Text = "급지대(ADF) 사용",
            Checked = settings.Scanner.FeederEnabled
        };
        layout.Controls.Add(_feederEnabledCheckBox, 1, 10);

        layout.Controls.Add(new Label { Text = "스캐너 창", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 11);
        var scannerUiPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true
        };
        _showUiCheckBox = new CheckBox { Text = "스캔 시 드라이버 화면 표시", Checked = settings.Scanner.ShowUi, AutoSize = true };
        _modalUiCheckBox = new CheckBox { Text = "드라이버 화면을 모달로 표시", Checked = settings.Scanner.ModalUi, AutoSize = true };
        // Always unchecked and disabled, which matches SaveSettingsCore forcing
        // ShowSetupWindowBeforeScan to false.
        _showSetupWindowCheckBox = new CheckBox { Text = "장치 설정 열기(지원 시)", Checked = false, AutoSize = true, Enabled = false };
        _toolTip.SetToolTip(_showUiCheckBox, "TWAIN 스캔 과정에서 제조사 드라이버 화면을 표시합니다.");
        _toolTip.SetToolTip(_showSetupWindowCheckBox, "현재 실장비에서 별도 설정 창 동작이 검증되지 않아 비활성화했습니다.");
        scannerUiPanel.Controls.Add(_showUiCheckBox);
        scannerUiPanel.Controls.Add(_modalUiCheckBox);
        scannerUiPanel.Controls.Add(_showSetupWindowCheckBox);
        layout.Controls.Add(scannerUiPanel, 1, 11);

        // A missing secret yields an empty box, and saving with an empty box deletes the secret.
        _apiKeyTextBox = AddPasswordRevealRow(
            layout,
            12,
            "Agent API Key(운영 서버 접속 키)",
            secretStore.GetSecret(settings.Api.ApiKeySecretName) ?? string.Empty,
            out var apiKeyRevealCheckBox);
        _toolTip.SetToolTip(_apiKeyTextBox, "운영 Scanner Agent 업로드는 이 키를 X-SOLVOTRA-Agent-Key 헤더로 전송합니다. 원문은 DPAPI로 보호 저장되며 로그에 남기지 않습니다.");
        _toolTip.SetToolTip(apiKeyRevealCheckBox, "입력한 API Key 값을 잠시 확인합니다. 주변에 다른 사람이 있을 때는 끄고 사용하세요.");

        layout.Controls.Add(new Label { Text = "시작 설정", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 13);
        _startWithWindowsCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "Windows 시작 시 자동 실행",
            Checked = settings.Startup.StartWithWindows
        };
        _toolTip.SetToolTip(_startWithWindowsCheckBox, "PC 재부팅 후 SOLVOTRA Scanner Agent를 자동으로 실행합니다.");
        layout.Controls.Add(_startWithWindowsCheckBox, 1, 13);

        layout.Controls.Add(new Label { Text = "테스트 모드", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 14);
        _simulateScanCheckBox = new CheckBox { AutoSize = true, Text = "가상 스캐너 사용", Checked = settings.Scanner.SimulateScan };
        layout.Controls.Add(_simulateScanCheckBox, 1, 14);

        // RightToLeft flow puts the first-added Save button at the far right, with Cancel to its
        // left.
        var buttonPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, AutoSize = true };
        var saveButton = new Button { Text = "저장", AutoSize = true };
        // Save has no DialogResult, so a click does not close the form by itself; SaveSettingsCore
        // closes it only after everything has succeeded.
        saveButton.Click += (_, _) => SaveSettings();
        // Setting DialogResult to Cancel closes the dialog directly, without running any save
        // logic.
        var cancelButton = new Button { Text = "취소", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttonPanel.Controls.Add(saveButton);
        buttonPanel.Controls.Add(cancelButton);
        layout.Controls.Add(buttonPanel, 0, 15);
        layout.SetColumnSpan(buttonPanel, 2);

        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = saveButton;
        CancelButton = cancelButton;
        Controls.Add(layout);

        // The duplex flag here comes from the loaded settings rather than the combo box, and the
        // API key is left out of the log.
        _logger.Info("SettingsForm", $"Settings form initialized. LoadedSettings=[{AppSettingsLoader.DescribeSettingsForLog(settings)}], ControlValues=[agentId='{_agentIdTextBox.Text.Trim()}', scannerId='{_scannerIdTextBox.Text.Trim()}', preferredDeviceName='{_preferredDeviceNameTextBox.Text.Trim()}', duplex={string.Equals(settings.Scanner.ScanMode, "duplex", StringComparison.OrdinalIgnoreCase)}, feeder={_feederEnabledCheckBox.Checked}, dpi={_dpiNumericUpDown.Value}, fileFormat={GetSelectedValue(_fileFormatComboBox, settings.Scanner.PreferredFileFormat)}, showDriverUi={_showUiCheckBox.Checked}, modalDriverUi={_modalUiCheckBox.Checked}, showScannerSettingsUi={_showSetupWindowCheckBox.Checked}, simulateScan={_simulateScanCheckBox.Checked}].");
    }

    /// <summary>
    /// Turns any failure in the save sequence into a message box, so exceptions never escape the
    /// click handler.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            SaveSettingsCore();
        }
        catch (Exception exception)
        {
            // Appends the exception text to the permission hint; the form stays open with the
            // user's edits intact.
            MessageBox.Show(
                this,
                "설정을 저장하지 못했습니다. ProgramData 권한 또는 LocalAppData 쓰기 권한을 확인해 주세요." + Environment.NewLine + exception.Message,
                "설정 저장 실패",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void SaveSettingsCore()
    {
        _logger.Info("SettingsForm", $"Settings save button clicked. ControlValues=[{DescribeControlValuesForLog()}], Paths=[{_settingsLoader.DescribePathsForLog()}].");
        // Works on a copy, so a write or verification failure cannot leave the shared settings
        // half-updated.
        var clone = _settingsLoader.Clone(_settings);
        clone.Api.BaseUrl = _baseUrlTextBox.Text.Trim();
        clone.Identity.AgentId = _agentIdTextBox.Text.Trim();
        clone.Identity.ScannerId = _scannerIdTextBox.Text.Trim();
        clone.Identity.SiteCode = _siteCodeTextBox.Text.Trim();
        clone.Identity.BranchId = _branchIdTextBox.Text.Trim();
        // The control's Minimum and Maximum keep this within 75 to 1200.
        clone.Scanner.DefaultDpi = decimal.ToInt32(_dpiNumericUpDown.Value);
        clone.Scanner.PreferredDeviceName = _preferredDeviceNameTextBox.Text.Trim();
        // The current value is used as a fallback only when the selected item is not a
        // SelectionOption; AddOptionRow always preselects one.
        clone.Scanner.ScanMode = GetSelectedValue(_scanModeComboBox, clone.Scanner.ScanMode);
        clone.Scanner.ColorMode = GetSelectedValue(_colorModeComboBox, clone.Scanner.ColorMode);
        clone.Scanner.PreferredFileFormat = GetSelectedValue(_fileFormatComboBox, clone.Scanner.PreferredFileFormat);
        // Keeps DefaultFileFormat identical to the chosen preferred format.
        clone.Scanner.DefaultFileFormat = clone.Scanner.PreferredFileFormat;
        clone.Scanner.FeederEnabled = _feederEnabledCheckBox.Checked;
        clone.Scanner.ShowUi = _showUiCheckBox.Checked;
        clone.Scanner.ModalUi = _modalUiCheckBox.Checked;
        clone.Scanner.ShowSetupWindowBeforeScan = false;
        clone.Scanner.SimulateScan = _simulateScanCheckBox.Checked;
        clone.Startup.StartWithWindows = _startWithWindowsCheckBox.Checked;

        _logger.Info("SettingsForm", $"Settings object mapped from controls. SettingsObject=[{AppSettingsLoader.DescribeSettingsForLog(clone)}].");

        // The result carries the written path, the raw scanner JSON, an optional direct reload
        // (the clone is logged when it is null), and a verification flag and message.
        var result = _settingsLoader.SaveLocalSettings(clone);
        _logger.Info(
            "SettingsForm",
            $"Settings file write verified. SettingsSavedTo='{result.FilePath}', RawScannerJson={result.RawScannerJson}, DirectFileReload=[{AppSettingsLoader.DescribeSettingsForLog(result.ReloadedSettings ?? clone)}], Paths=[{_settingsLoader.DescribePathsForLog()}].");

        // Loads the merged settings again and compares their scanner fields with what was just
        // requested. A mismatch throws into SaveSettings' error box after the file has already
        // been written, but before the shared settings change.
        var reloaded = _settingsLoader.Load();
        if (!AppSettingsLoader.ScannerSettingsMatch(clone, reloaded, out var scannerMismatch))
        {
            throw new InvalidOperationException("Settings saved but merged reload does not match requested control values. " + scannerMismatch);
        }

        // Copies values into the existing object instead of replacing it, so any code holding the
        // same reference sees the new settings.
        _settingsLoader.ApplyTo(_settings, reloaded);
        // Startup registration follows the verified in-memory value, not the checkbox directly.
        WindowsStartupManager.Apply(_settings.Startup.StartWithWindows, _logger);
        _logger.Info(
            "SettingsForm",
            $"Settings saved, merged reload verified, and in-memory settings updated. SettingsSavedTo='{result.FilePath}', Verified={result.Verified}, Verification={result.VerificationMessage}, FormControlValues=[{DescribeControlValuesForLog()}], MergedReloadedSettings=[{AppSettingsLoader.DescribeSettingsForLog(reloaded)}], CurrentInMemorySettings=[{AppSettingsLoader.DescribeSettingsForLog(_settings)}].");

        // The secret is written last, so a secret-store failure here is reported as a failed save
        // even though the settings file and in-memory settings are already updated. A box holding
        // only whitespace counts as empty and removes the key.
        if (string.IsNullOrWhiteSpace(_apiKeyTextBox.Text))
        {
            _secretStore.DeleteSecret(_settings.Api.ApiKeySecretName);
        }
        else
        {
            _secretStore.SetSecret(_settings.Api.ApiKeySecretName, _apiKeyTextBox.Text.Trim());
        }

        MessageBox.Show(
            this,
            $"설정을 저장했습니다.{Environment.NewLine}저장 위치: {result.FilePath}{Environment.NewLine}API 주소를 변경한 경우 에이전트를 다시 시작해 주세요.",
            "설정 저장",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        // Sets OK before closing so the caller of ShowDialog can tell a successful save from a
        // cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Puts the label in column 0 and a fill-docked text box in column 1 of the given row, then
    /// returns the box so its value can be read on save.
    /// </summary>
    private static TextBox AddTextRow(TableLayoutPanel layout, int rowIndex, string label, string value)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, rowIndex);
        var textBox = new TextBox { Dock = DockStyle.Fill, Text = value };
        layout.Controls.Add(textBox, 1, rowIndex);
        return textBox;
    }

    /// <summary>
    /// Builds a masked text box with a "show" checkbox beside it, placed in a nested one-row table
    /// inside column 1. The label fills its cell and is centered vertically so it lines up with the
    /// nested row.
    /// </summary>
    private static TextBox AddPasswordRevealRow(
        TableLayoutPanel layout,
        int rowIndex,
        string label,
        string value,
        out CheckBox revealCheckBox)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, rowIndex);

        var rowLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The text box column takes all spare width, while the checkbox column shrinks to fit its
        // text.
        rowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rowLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rowLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var textBox = new TextBox
        {
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = Padding.Empty,
            Text = value,
            UseSystemPasswordChar = true
        };
        var checkBox = new CheckBox
        {
            Text = "표시",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(8, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Checking the box shows the plain text and unchecking masks it again; the mask starts on.
        checkBox.CheckedChanged += (_, _) => textBox.UseSystemPasswordChar = !checkBox.Checked;

        // Passed out so the constructor can attach a tooltip to the checkbox.
        revealCheckBox = checkBox;
        rowLayout.Controls.Add(textBox, 0, 0);
        rowLayout.Controls.Add(checkBox, 1, 0);
        layout.Controls.Add(rowLayout, 1, rowIndex);
        return textBox;
    }

    private static NumericUpDown AddNumericRow(TableLayoutPanel layout, int rowIndex, string label, int value, int minimum, int maximum)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, rowIndex);
        // Minimum and Maximum are set before Value, and Value is clamped, because NumericUpDown
        // rejects a Value outside its range.
        var numericUpDown = new NumericUpDown
        {
            Dock = DockStyle.Left,
            Width = 120,
            Minimum = minimum,
            Maximum = maximum,
            Value = Math.Clamp(value, minimum, maximum)
        };
        layout.Controls.Add(numericUpDown, 1, rowIndex);
        return numericUpDown;
    }

    private static ComboBox AddOptionRow(
        TableLayoutPanel layout,
        int rowIndex,
        string label,
        IReadOnlyList<SelectionOption> items,
        string selectedValue)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, rowIndex);
        var comboBox = new ComboBox
        {
            Dock = DockStyle.Left,
            Width = 160,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(SelectionOption.Label),
            ValueMember = nameof(SelectionOption.Value)
        };

        // Items are added as objects, and SelectionOption.ToString returns Label, so the list
        // shows labels while the code reads Value.
        foreach (var item in items)
        {
            comboBox.Items.Add(item);
        }

        // Matches the stored value ignoring case, so "Duplex" selects the duplex entry; every
        // option list here is non-empty, so items[0] is always available.
        comboBox.SelectedItem = items.FirstOrDefault(item => item.Value.Equals(selectedValue, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        layout.Controls.Add(comboBox, 1, rowIndex);
        return comboBox;
    }

    /// <summary>
    /// Returns the selected option's stored value, or the fallback when the selection is not a
    /// SelectionOption.
    /// </summary>
    private static string GetSelectedValue(ComboBox comboBox, string fallback)
        => comboBox.SelectedItem is SelectionOption option ? option.Value : fallback;

    /// <summary>
    /// Builds the log summary from the current control values, leaving the API key out; blank-page
    /// detection comes from the settings because the form has no control for it.
    /// </summary>
    private string DescribeControlValuesForLog()
    {
        return
            $"agentId='{_agentIdTextBox.Text.Trim()}', " +
            $"scannerId='{_scannerIdTextBox.Text.Trim()}', " +
            $"siteCode='{_siteCodeTextBox.Text.Trim()}', " +
            $"branchId='{_branchIdTextBox.Text.Trim()}', " +
            $"duplex={GetSelectedValue(_scanModeComboBox, _settings.Scanner.ScanMode).Equals("duplex", StringComparison.OrdinalIgnoreCase)}, " +
            $"preferredDeviceName='{_preferredDeviceNameTextBox.Text.Trim()}', " +
            $"feeder={_feederEnabledCheckBox.Checked}, " +
            $"dpi={decimal.ToInt32(_dpiNumericUpDown.Value)}, " +
            $"fileFormat={GetSelectedValue(_fileFormatComboBox, _settings.Scanner.PreferredFileFormat)}, " +
            $"showUi={_showUiCheckBox.Checked}, " +
            $"startWithWindows={_startWithWindowsCheckBox.Checked}, " +
            $"blankPageDetection.enabled={_settings.Scanner.BlankPageDetection.Enabled}, " +
            $"apiBaseUrl='{_baseUrlTextBox.Text.Trim()}'";
    }

    /// <summary>
    /// Value is the string saved in settings and Label is the text the user sees.
    /// </summary>
    private static SelectionOption[] GetScanModeOptions()
        =>
        [
            new SelectionOption("simplex", "단면"),
            new SelectionOption("duplex", "양면")
        ];

    private static SelectionOption[] GetColorModeOptions()
        =>
        [
            new SelectionOption("color", "컬러"),
            new SelectionOption("gray", "회색조"),
            new SelectionOption("bw", "흑백")
        ];

    private static SelectionOption[] GetFileFormatOptions()
        =>
        [
            new SelectionOption("tif", "TIF"),
            new SelectionOption("png", "PNG"),
            new SelectionOption("bmp", "BMP"),
            new SelectionOption("pdf", "PDF"),
            new SelectionOption("jpg", "JPG")
        ];

    /// <summary>
    /// Pairs a stored setting value with its display text; record equality compares both fields.
    /// </summary>
    private sealed record SelectionOption(string Value, string Label)
    {
        /// <summary>
        /// Lets the combo box render Label even when it falls back to ToString for display.
        /// </summary>
        public override string ToString() => Label;
    }
}
