/*
 * Shows a fixed-size dialog that collects an existing job ID and one local file path, which the
 * caller reads through JobId and FilePath after the dialog closes. The path can only be filled by
 * the browse button's file picker, because its text box is read-only. The form does not validate
 * either value, so the caller must check for empty strings itself.
 */
using System.Windows.Forms;

namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed class FileUploadTestForm : Form
{
    private readonly TextBox _jobIdTextBox;
    private readonly TextBox _filePathTextBox;

    public FileUploadTestForm()
    {
        Text = "파일 업로드";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 560;
        Height = 220;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 5,
            Padding = new Padding(12)
        };
        // The fixed 120 and 90 pixel columns hold labels and the browse button, and the middle
        // column takes all remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

        var guideLabel = new Label
        {
            AutoSize = true,
            Text = "이미 생성된 작업 ID로 로컬 파일을 업로드합니다.",
            ForeColor = SystemColors.GrayText,
            Dock = DockStyle.Fill
        };
        layout.Controls.Add(guideLabel, 0, 0);
        layout.SetColumnSpan(guideLabel, 3);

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
        // Spanning two columns lets the job ID box stretch under the browse button column, since
        // that row has no button.
        layout.SetColumnSpan(_jobIdTextBox, 2);

        var filePathLabel = new Label
        {
            Text = "파일",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        // Read-only so that the path comes only from BrowseFile, where CheckFileExists has already
        // confirmed the file.
        _filePathTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true
        };
        var browseButton = new Button
        {
            Text = "선택",
            AutoSize = true
        };
        browseButton.Click += (_, _) => BrowseFile();

        layout.Controls.Add(filePathLabel, 0, 2);
        layout.Controls.Add(_filePathTextBox, 1, 2);
        layout.Controls.Add(browseButton, 2, 2);

        var buttonPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill
        };
        // Because DialogResult is OK, clicking closes the dialog and ShowDialog returns OK without
        // any handler.
        var acceptButton = new Button
        {
            Text = "업로드",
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
        layout.Controls.Add(buttonPanel, 0, 4);
        layout.SetColumnSpan(buttonPanel, 3);

        // Enter triggers upload and Escape triggers cancel, through the form's AcceptButton and
        // CancelButton.
        AcceptButton = acceptButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
    }

    /// <summary>
    /// Trimmed on each read, so "  job_1  " comes back as "job_1"; an empty box yields an empty
    /// string.
    /// </summary>
    public string JobId => _jobIdTextBox.Text.Trim();

    public string FilePath => _filePathTextBox.Text.Trim();

    private void BrowseFile()
    {
        // Disposed when BrowseFile returns; the first filter entry is selected by default, and the
        // second allows any extension.
        using var dialog = new OpenFileDialog
        {
            Title = "업로드 테스트 파일 선택",
            Filter = "Document/Image Files|*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling the picker keeps whatever path was chosen before.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _filePathTextBox.Text = dialog.FileName;
        }
    }
}
