/*
 * Shows a fixed-size dialog that offers either an update or a repair of application files. When
 * the user confirms, it runs the supplied install delegate and reports the outcome through
 * UpdateInstalled and RestartNow. The constructor builds every control up front. During
 * installation the same body area is reused by hiding the description box and showing a progress
 * list in its place. InstallUpdateAsync drives the state changes: it locks the dialog while the
 * delegate runs and feeds progress reports into ShowProgress. It then relabels the buttons as
 * Retry/Close on failure or Restart now/Restart later on success. FinishDialog turns the final
 * button press into a DialogResult and closes the form.
 */
using cybeVo.Services;
using System.Reflection;

namespace cybeVo.Tray;

public sealed class CalroriaUpdatePromptForm : Form
{
    /// <summary>
    /// Chooses between update and repair wording here and again in InstallUpdateAsync when the
    /// status texts change.
    /// </summary>
    private readonly CalroriaUpdatePromptKind _promptKind;
    /// <summary>
    /// Called once per install attempt, so a Retry after a failure invokes it again with a fresh
    /// progress sink.
    /// </summary>
    private readonly Func<IProgress<PKIUpdateProgress>, Task<CalroriaUpdateInstallResult>> _installUpdateAsync;
    private readonly Label _updateTitleLabel;
    private readonly Label _detailsTitleLabel;
    private readonly TextBox _descriptionBox;
    private readonly ListBox _progressList;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Label _restartLabel;
    private readonly Button _installButton;
    private readonly Button _laterButton;
    /// <summary>
    /// True only while the install delegate is being awaited; it blocks both closing the form and
    /// starting a second attempt.
    /// </summary>
    private bool _isInstalling;

    public CalroriaUpdatePromptForm(
        CalroriaUpdatePromptKind promptKind,
        string currentVersion,
        string version,
        string description,
        IReadOnlyList<string> fileNames,
        Func<IProgress<PKIUpdateProgress>, Task<CalroriaUpdateInstallResult>> installUpdateAsync)
    {
        _promptKind = promptKind;
        _installUpdateAsync = installUpdateAsync;

        Text = "Calroria Update";
        Width = 600;
        Height = 710;
        // Setting the minimum and maximum to the same size as Width/Height pins the window so it
        // cannot be resized.
        MinimumSize = new Size(600, 710);
        MaximumSize = new Size(600, 710);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Font;

        var banner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 104,
            BackColor = CalroriaTheme.Primary
        };

        var logoPictureBox = new PictureBox
        {
            Left = 24,
            Top = 20,
            Width = 64,
            Height = 64,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = LoadLogoImage(),
            BackColor = Color.Transparent
        };

        var titleLabel = new Label
        {
            Left = 108,
            Top = 22,
            Width = 450,
            Height = 34,
            Text = "Calroria",
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent
        };

        var subLabel = new Label
        {
            Left = 111,
            Top = 59,
            Width = 440,
            Height = 24,
            Text = "Contoso Trust Systems",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Color.FromArgb(220, 232, 244),
            BackColor = Color.Transparent
        };

        banner.Controls.Add(logoPictureBox);
        banner.Controls.Add(titleLabel);
        banner.Controls.Add(subLabel);

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White
        };

        _updateTitleLabel = new Label
        {
            Left = 28,
            Top = 22,
            Width = 520,
            Height = 30,
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? "A new update is available"
                : "Some files are missing or damaged",
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 42, 52)
        };

        var versionLabel = new Label
        {
            Left = 28,
            Top = 58,
            Width = 520,
            Height = 24,
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? $"Current version: {currentVersion}   ->   New version: {version}"
                : "The installed version is current, but some application files need repair.",
            ForeColor = Color.FromArgb(74, 84, 94)
        };

        // The count comes straight from fileNames; for example, three names give "Files to update
        // (3)".
        var filesLabel = new Label
        {
            Left = 28,
            Top = 96,
            Width = 520,
            Height = 22,
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? $"Files to update ({fileNames.Count})"
                : $"Files to repair ({fileNames.Count})",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(48, 58, 68)
        };

        var filesBox = new ListBox
        {
            Left = 28,
            Top = 122,
            Width = 520,
            Height = 128,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            Font = new Font("Consolas", 9F),
            BackColor = Color.FromArgb(248, 250, 252),
            ForeColor = Color.FromArgb(35, 45, 55)
        };
        // ListBox.Items.AddRange takes an object array, hence the Cast before ToArray.
        filesBox.Items.AddRange(fileNames.Cast<object>().ToArray());

        _detailsTitleLabel = new Label
        {
            Left = 28,
            Top = 264,
            Width = 520,
            Height = 22,
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? "Update details"
                : "Repair details",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(48, 58, 68)
        };

        // Repair always shows fixed text; an update shows the supplied description, or a generic
        // sentence when that is null, empty or whitespace.
        _descriptionBox = new TextBox
        {
            Left = 28,
            Top = 290,
            Width = 520,
            Height = 104,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(248, 250, 252),
            ForeColor = Color.FromArgb(45, 55, 65),
            Text = promptKind == CalroriaUpdatePromptKind.Repair
                ? "One or more required files are missing or do not match the expected version. Repair will restore only those files."
                : (string.IsNullOrWhiteSpace(description) ? "This update contains new or changed Calroria files." : description)
        };

        // Occupies exactly the same bounds as _descriptionBox, so the code keeps only one of the
        // two visible at a time.
        _progressList = new ListBox
        {
            Left = 28,
            Top = 290,
            Width = 520,
            Height = 104,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            Font = new Font("Consolas", 8.5F),
            BackColor = Color.FromArgb(248, 250, 252),
            ForeColor = Color.FromArgb(35, 45, 55),
            Visible = false
        };

        _restartLabel = new Label
        {
            Left = 28,
            Top = 406,
            Width = 520,
            Height = 28,
            Text = "Windows must be restarted after the update is installed.",
            ForeColor = Color.FromArgb(153, 84, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };

        _statusLabel = new Label
        {
            Left = 28,
            Top = 440,
            Width = 520,
            Height = 24,
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? "Ready to install"
                : "Ready to repair",
            ForeColor = Color.FromArgb(74, 84, 94)
        };

        // The range is 0–100, but the code sets only Minimum on failure or Maximum on success;
        // during installation the bar runs as a marquee instead.
        _progressBar = new ProgressBar
        {
            Left = 28,
            Top = 468,
            Width = 520,
            Height = 18,
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };

        _laterButton = new Button
        {
            Text = "Later",
            Left = 336,
            Top = 506,
            Width = 100,
            Height = 36
        };

        // The same button starts the install, then serves as Retry after a failure and as Restart
        // now after a success; InstallUpdateAsync decides which applies.
        _installButton = new Button
        {
            Text = promptKind == CalroriaUpdatePromptKind.Update
                ? "Install update"
                : "Repair files",
            Left = 446,
            Top = 506,
            Width = 102,
            Height = 36,
            BackColor = CalroriaTheme.Primary,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _installButton.FlatAppearance.BorderSize = 0;
        _installButton.Click += async (_, _) => await InstallUpdateAsync();
        // After a success this reports "restart later" with an OK result; before any success it
        // cancels the dialog.
        _laterButton.Click += (_, _) => FinishDialog(false);

        body.Controls.Add(_updateTitleLabel);
        body.Controls.Add(versionLabel);
        body.Controls.Add(filesLabel);
        body.Controls.Add(filesBox);
        body.Controls.Add(_detailsTitleLabel);
        body.Controls.Add(_descriptionBox);
        body.Controls.Add(_progressList);
        body.Controls.Add(_restartLabel);
        body.Controls.Add(_statusLabel);
        body.Controls.Add(_progressBar);
        body.Controls.Add(_laterButton);
        body.Controls.Add(_installButton);

        // Adding the Fill panel before the Top banner makes WinForms dock the banner first, so the
        // body fills only the space below it.
        Controls.Add(body);
        Controls.Add(banner);

        // Pressing Enter goes through the same handler as a click, which is why InstallUpdateAsync
        // guards against re-entry.
        AcceptButton = _installButton;
    }

    /// <summary>
    /// Set only after the delegate reports success; FinishDialog maps it to DialogResult.OK.
    /// </summary>
    public bool UpdateInstalled { get; private set; }

    /// <summary>
    /// True only when an install succeeded and the user chose Restart now; the form performs no
    /// restart itself.
    /// </summary>
    public bool RestartNow { get; private set; }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling here stops the form from closing mid-install by any route, on top of the
        // hidden ControlBox.
        if (_isInstalling)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    private async Task InstallUpdateAsync()
    {
        // Once an install has succeeded the button reads "Restart now", so a further click ends
        // the dialog instead of installing again.
        if (UpdateInstalled)
        {
            FinishDialog(true);
            return;
        }

        if (_isInstalling)
            return;

        _isInstalling = true;
        _installButton.Enabled = false;
        _laterButton.Enabled = false;
        // Hides the title-bar close button while the delegate runs; it is restored before the
        // result is handled.
        ControlBox = false;

        _updateTitleLabel.Text = _promptKind == CalroriaUpdatePromptKind.Update
            ? "Installing Calroria update"
            : "Repairing Calroria files";
        _detailsTitleLabel.Text = "Update progress";
        _descriptionBox.Visible = false;
        _progressList.Visible = true;
        // Clears entries left over from an earlier failed attempt when Retry is pressed.
        _progressList.Items.Clear();

        _statusLabel.Text = "Preparing update...";
        _statusLabel.ForeColor = Color.FromArgb(74, 84, 94);
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 25;

        // Because Progress is created on the UI thread, reports raised from background work are
        // posted back to it, so ShowProgress can touch controls directly.
        var progress = new Progress<PKIUpdateProgress>(ShowProgress);

        CalroriaUpdateInstallResult result;

        try
        {
            result = await _installUpdateAsync(progress);
        }
        catch (Exception ex)
        {
            result = new CalroriaUpdateInstallResult(false, ex.Message);
        }

        // Reset before branching so that both the failure and success paths leave the form
        // closable.
        _isInstalling = false;
        ControlBox = true;

        _progressBar.Style = ProgressBarStyle.Blocks;
        _progressBar.MarqueeAnimationSpeed = 0;

        if (!result.Success)
        {
            _updateTitleLabel.Text = _promptKind == CalroriaUpdatePromptKind.Update
                ? "Calroria update failed"
                : "Calroria repair failed";
            _detailsTitleLabel.Text = "Error details";
            // On failure the description box is reused to show the error text, replacing the
            // progress list.
            _descriptionBox.Text = result.ErrorMessage;
            _descriptionBox.Visible = true;
            _progressList.Visible = false;
            _statusLabel.Text = _promptKind == CalroriaUpdatePromptKind.Update
                ? "The update could not be installed."
                : "The files could not be repaired.";
            _statusLabel.ForeColor = Color.Firebrick;
            // Resets the bar to its minimum, since the marquee style never advanced Value.
            _progressBar.Value = _progressBar.Minimum;
            _installButton.Text = "Retry";
            _installButton.Enabled = true;
            _laterButton.Text = "Close";
            _laterButton.Enabled = true;
            return;
        }

        // Must be set before the user can press Restart now, because InstallUpdateAsync and
        // FinishDialog both read it.
        UpdateInstalled = true;
        _updateTitleLabel.Text = _promptKind == CalroriaUpdatePromptKind.Update
            ? "Calroria update completed"
            : "Calroria repair completed";
        _statusLabel.Text = _promptKind == CalroriaUpdatePromptKind.Update
            ? "Update installed successfully. Please restart Windows."
            : "Files repaired successfully. Please restart Windows.";
        _statusLabel.ForeColor = Color.FromArgb(22, 120, 70);
        _progressBar.Value = _progressBar.Maximum;
        _restartLabel.Text = "Choose when Windows should restart.";
        _installButton.Text = "Restart now";
        _installButton.Enabled = true;
        _laterButton.Text = "Restart later";
        _laterButton.Enabled = true;
    }

    /// <summary>
    /// Appends one log line per report and mirrors the latest message in the status label.
    /// </summary>
    private void ShowProgress(PKIUpdateProgress progress)
    {
        _statusLabel.Text = progress.Message;

        // Stages not listed here fall back to the generic "UPDATE" tag.
        var stageText = progress.Stage switch
        {
            PKIUpdateStage.Downloading => "DOWNLOAD",
            PKIUpdateStage.Validating => "VERIFY",
            PKIUpdateStage.Installing => "INSTALL",
            PKIUpdateStage.Completed => "DONE",
            _ => "UPDATE"
        };

        // Adds a file counter only when a total is known and the stage is not Completed; for
        // example, Downloading file 2 of 5 with message "x" gives "DOWNLOAD [2/5]: x".
        var fileText = progress.TotalFiles > 0 && progress.Stage != PKIUpdateStage.Completed
            ? $" [{progress.FileNumber}/{progress.TotalFiles}]"
            : string.Empty;

        _progressList.Items.Add($"{stageText}{fileText}: {progress.Message}");
        // Selecting the newest entry scrolls the list so the latest line stays in view.
        _progressList.SelectedIndex = _progressList.Items.Count - 1;
    }

    /// <summary>
    /// After a success, Restart now gives OK with RestartNow true and Restart later gives OK with
    /// RestartNow false; without a success the result is Cancel and RestartNow is always false.
    /// </summary>
    private void FinishDialog(bool restartNow)
    {
        RestartNow = UpdateInstalled && restartNow;
        DialogResult = UpdateInstalled
            ? DialogResult.OK
            : DialogResult.Cancel;

        Close();
    }

    /// <summary>
    /// Returns null when the embedded logo resource is absent, which leaves the picture box empty.
    /// </summary>
    private static Image? LoadLogoImage()
    {
        var assembly = Assembly.GetExecutingAssembly();

        using var stream = assembly.GetManifestResourceStream("cybeVo.resource.logo.png");
        if (stream == null)
            return null;

        // Image.FromStream needs its stream to stay open, so the image is copied into a new Bitmap
        // before both are disposed.
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
