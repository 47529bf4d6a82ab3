/*
 * A modal dialog that collects a test job name and one file path for an upload test. The upload
 * and cancel buttons carry DialogResult values, so clicking either closes the form without any
 * handler code. The caller then reads JobName and FilePath. The form itself makes no server call.
 * The file path can only be filled through the browse dialog.
 */
namespace SOLVOTRA.ScannerAgent.Tray.Forms;

internal sealed class TestJobFileUploadForm : Form
{
    private readonly TextBox _jobNameTextBox;
    private readonly TextBox _filePathTextBox;

    public TestJobFileUploadForm()
    {
        Text = "업로드 테스트";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 600;
        Height = 240;

        // Three columns hold a fixed 140-pixel label column, a stretching input column and a fixed
        // 90-pixel button column.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 5,
            Padding = new Padding(12)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

        var infoLabel = new Label
        {
            AutoSize = true,
            Text = "서버 API로 테스트 작업을 생성한 뒤 선택 파일을 업로드합니다.",
            ForeColor = SystemColors.GrayText,
            Dock = DockStyle.Fill
        };
        layout.Controls.Add(infoLabel, 0, 0);
        // The info text spans all three columns so it is not squeezed into the label column.
        layout.SetColumnSpan(infoLabel, 3);

        layout.Controls.Add(new Label
        {
            Text = "테스트 작업 이름",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        }, 0, 1);
        // The default name carries the local time when the form was built, so each opening
        // suggests a different name.
        _jobNameTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = $"Scanner Agent Test Upload {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}"
        };
        layout.Controls.Add(_jobNameTextBox, 1, 1);
        // This row has no button, so the name box also takes over the button column.
        layout.SetColumnSpan(_jobNameTextBox, 2);

        layout.Controls.Add(new Label
        {
            Text = "파일",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        }, 0, 2);
        // Read-only, so the path can only be set by BrowseFile.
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
        layout.Controls.Add(_filePathTextBox, 1, 2);
        layout.Controls.Add(browseButton, 2, 2);

        // Right-to-left flow puts the first control added, the upload button, at the right edge,
        // with cancel to its left.
        var actions = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill
        };
        // Clicking closes the dialog with OK even when no file was chosen, so FilePath can be
        // empty on OK.
        var uploadButton = new Button
        {
            Text = "생성 후 업로드",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        var cancelButton = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };
        actions.Controls.Add(uploadButton);
        actions.Controls.Add(cancelButton);
        layout.Controls.Add(actions, 0, 4);
        layout.SetColumnSpan(actions, 3);

        // Enter acts as upload and Esc as cancel.
        AcceptButton = uploadButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
    }

    /// <summary>
    /// Both values are trimmed when read, not when typed.
    /// </summary>
    public string JobName => _jobNameTextBox.Text.Trim();

    public string FilePath => _filePathTextBox.Text.Trim();

    private void BrowseFile()
    {
        // The filter lists the document and image types first, with All Files as a second choice.
        // The using declaration disposes the dialog when the method returns.
        using var dialog = new OpenFileDialog
        {
            Title = "업로드 테스트 파일 선택",
            Filter = "Document/Image Files|*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp|All Files|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        // Cancelling the picker keeps the previously chosen path.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _filePathTextBox.Text = dialog.FileName;
        }
    }
}
