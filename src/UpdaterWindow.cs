/*
 * Runs one update or repair pass behind a small fixed dialog. The constructor builds the form and
 * shows starting text chosen from the request; with no request, the window is in repair mode. A
 * click on the primary button runs RunAsync, which resolves a request, opens a log, reports a
 * start event and runs the engine on a pool thread. It then switches the footer to a finished,
 * canceled or failed state. Engine progress comes back through ReportProgress, and
 * _runCancellation is shared with CancelOrClose, which cancels while a run is live and otherwise
 * closes the window.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace NeoMate.Updater;

public sealed class UpdaterWindow : Form
{
    /// <summary>
    /// Null means repair mode, and RunAsync then builds a request from the updater's own executable
    /// path.
    /// </summary>
    private readonly InstallRequest? _initialRequest;
    private readonly Panel _contentPanel = new();
    private readonly Panel _footerPanel = new();
    private readonly Label _headingLabel = new();
    private readonly Label _descriptionLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Label _percentLabel = new();
    private readonly SlimProgressBar _progressBar = new();
    private readonly Button _primaryButton = new();
    private readonly Button _cancelButton = new();
    private readonly Button _logButton = new();
    /// <summary>
    /// Non-null only while a run is in progress, which is how CancelOrClose tells cancel from
    /// close.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Kept after a run ends so the log button can still open its folder.
    /// </summary>
    private string? _logPath;

    public UpdaterWindow(InstallRequest? request)
    {
        _initialRequest = request;

        ConfigureWindow();
        ConfigureLayout();
        ApplyModeText();
    }

    private void ConfigureWindow()
    {
        Text = "NeoMate更新修复工具";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 240);
        Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = Color.FromArgb(244, 244, 244);

        // The icon is optional; without the file the form keeps its default icon.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "NeoMateUpdater.ico");
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }
    }

    private void ConfigureLayout()
    {
        _contentPanel.Dock = DockStyle.Fill;
        _contentPanel.BackColor = Color.White;

        _headingLabel.AutoSize = false;
        _headingLabel.Location = new Point(28, 33);
        _headingLabel.Size = new Size(500, 28);
        _headingLabel.Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold, GraphicsUnit.Point);
        _headingLabel.ForeColor = Color.FromArgb(17, 24, 39);

        _descriptionLabel.AutoSize = false;
        _descriptionLabel.Location = new Point(28, 63);
        _descriptionLabel.Size = new Size(500, 24);
        _descriptionLabel.ForeColor = Color.FromArgb(55, 65, 81);

        _statusLabel.AutoSize = false;
        _statusLabel.Location = new Point(28, 107);
        _statusLabel.Size = new Size(380, 20);
        _statusLabel.ForeColor = Color.FromArgb(55, 65, 81);

        _percentLabel.AutoSize = false;
        _percentLabel.Location = new Point(470, 107);
        _percentLabel.Size = new Size(50, 20);
        _percentLabel.TextAlign = ContentAlignment.MiddleRight;
        _percentLabel.ForeColor = Color.FromArgb(55, 65, 81);

        _progressBar.Location = new Point(28, 132);
        _progressBar.Size = new Size(502, 8);

        _footerPanel.Dock = DockStyle.Bottom;
        _footerPanel.Height = 72;
        _footerPanel.BackColor = Color.FromArgb(250, 250, 250);
        // Draws a one-pixel line along the footer's top edge to separate it from the white content
        // panel.
        _footerPanel.Paint += (_, e) => DrawTopBorder(e.Graphics, _footerPanel.ClientRectangle);

        _primaryButton.Location = new Point(425, 19);
        _primaryButton.Size = new Size(106, 34);
        _primaryButton.FlatStyle = FlatStyle.Flat;
        _primaryButton.FlatAppearance.BorderSize = 0;
        _primaryButton.BackColor = Color.FromArgb(0, 120, 212);
        _primaryButton.ForeColor = Color.White;
        // A second concurrent run cannot start because the Running state disables this button
        // until RunAsync reaches an outcome.
        _primaryButton.Click += async (_, _) => await RunAsync();

        _cancelButton.Location = new Point(335, 19);
        _cancelButton.Size = new Size(78, 34);
        _cancelButton.Text = "取消";
        _cancelButton.FlatStyle = FlatStyle.Flat;
        _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(128, 128, 128);
        _cancelButton.BackColor = Color.White;
        _cancelButton.ForeColor = Color.FromArgb(17, 24, 39);
        _cancelButton.Click += (_, _) => CancelOrClose();

        _logButton.Location = new Point(28, 19);
        _logButton.Size = new Size(112, 32);
        _logButton.Text = "打开日志目录";
        _logButton.Visible = false;
        _logButton.Click += (_, _) => OpenLogDirectory();

        _contentPanel.Controls.AddRange([
            _headingLabel,
            _descriptionLabel,
            _statusLabel,
            _percentLabel,
            _progressBar
        ]);

        _footerPanel.Controls.AddRange([_logButton, _cancelButton, _primaryButton]);
        Controls.AddRange([_contentPanel, _footerPanel]);
    }

    private void ApplyModeText()
    {
        // An empty version makes Initial fall back to the generic update text.
        ApplyViewState(UpdaterWindowViewState.Initial(IsRepairMode, _initialRequest?.TargetVersion ?? ""));
    }

    private async Task RunAsync()
    {
        // The log button is hidden again so a link left from an earlier failed run is not shown
        // during a retry.
        ApplyViewState(UpdaterWindowViewState.Running());
        _logButton.Visible = false;
        _runCancellation?.Dispose();
        _runCancellation = new CancellationTokenSource();
        UpdateEventReporter? eventReporter = null;

        try
        {
            var request = _initialRequest ?? RepairRequestFactory.CreateFromUpdaterPath(Application.ExecutablePath);
            // With no log path in the request, the log goes to installer.log under UpdatesDir.
            _logPath = string.IsNullOrWhiteSpace(request.LogPath)
                ? Path.Combine(request.UpdatesDir, "installer.log")
                : request.LogPath;
            var logger = new UpdaterLogger(_logPath);
            logger.Info("Updater started mode=" + request.Mode + " installRoot=" + request.InstallRoot);
            eventReporter = new UpdateEventReporter(request, logger);
            // Only the start event gets the token; the success and failure reports are sent
            // without it, so they still go out after a cancel.
            await eventReporter.ReportAsync(
                "install_started",
                "started",
                cancellationToken: _runCancellation.Token);

            var engine = new UpdaterEngine(request, logger);
            // Task.Run keeps the engine off the UI thread; ReportProgress is handed over as the
            // callback and marshals itself back.
            await Task.Run(() => engine.ApplyAsync(ReportProgress, _runCancellation.Token));

            logger.Info("Updater completed.");
            // The finished state leaves a single button, and once the finally block has cleared
            // _runCancellation a click on it closes the window.
            await eventReporter.ReportAsync("install_succeeded", "succeeded");
            ApplyCompletedState();
        }
        catch (OperationCanceledException)
        {
            // The reporter is null when the request, log path or logger failed before it was
            // built, so no event can be sent.
            if (eventReporter is not null)
            {
                await eventReporter.ReportAsync(
                    "install_failed",
                    "failed",
                    "Updater canceled by user.");
            }

            if (!string.IsNullOrWhiteSpace(_logPath))
            {
                try
                {
                    // A new logger is opened here because the one from the try block is out of
                    // scope.
                    new UpdaterLogger(_logPath).Info("Updater canceled by user.");
                }
                catch
                {
                    // Do not hide cancellation because log writing failed.
                }
            }

            // Keeping at least 1% leaves a visible rounded stub on the bar rather than an empty
            // track.
            ReportProgress("已取消更新修复。", Math.Max(_progressBar.Value, 1));
            _primaryButton.Enabled = true;
            // The primary button stays enabled for a retry, and the cancel button now closes the
            // window.
            _cancelButton.Text = "关闭";
            _cancelButton.Enabled = true;
            return;
        }
        catch (Exception ex)
        {
            if (eventReporter is not null)
            {
                await eventReporter.ReportAsync(
                    "install_failed",
                    "failed",
                    ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(_logPath))
            {
                try
                {
                    // The log gets the full exception with stack trace, while the event above
                    // carries only the message.
                    new UpdaterLogger(_logPath).Error(ex.ToString());
                }
                catch
                {
                    // Preserve the original updater failure when log writing also fails.
                }
            }

            ReportProgress("更新失败，请重试或重新下载完整安装包。", Math.Max(_progressBar.Value, 1));
            _primaryButton.Enabled = true;
            _cancelButton.Text = "关闭";
            _cancelButton.Enabled = true;
            // The log folder link appears only after a failure, and only when a log path was set.
            _logButton.Visible = !string.IsNullOrWhiteSpace(_logPath);
            return;
        }
        finally
        {
            // This also runs after the returns in both catch blocks, so every outcome leaves the
            // source null for CancelOrClose.
            _runCancellation?.Dispose();
            _runCancellation = null;
        }
    }

    private void ReportProgress(string message, int progress)
    {
        // Engine calls arrive from a worker thread; BeginInvoke posts the update without waiting,
        // and the re-entered call on the UI thread takes the direct path.
        if (InvokeRequired)
        {
            BeginInvoke(() => ReportProgress(message, progress));
            return;
        }

        _statusLabel.Text = message;
        // The percent label reads back the clamped value, so a report of 130 shows 100%.
        _progressBar.Value = Math.Max(0, Math.Min(100, progress));
        _percentLabel.Text = $"{_progressBar.Value}%";
    }

    /// <summary>
    /// Visibility and the cancel button's text are not part of the view state; the outcome paths in
    /// RunAsync set those directly.
    /// </summary>
    private void ApplyViewState(UpdaterWindowViewState state)
    {
        _headingLabel.Text = state.Heading;
        _descriptionLabel.Text = state.Description;
        _statusLabel.Text = state.Status;
        _progressBar.Value = Math.Max(0, Math.Min(100, state.Progress));
        _percentLabel.Text = $"{_progressBar.Value}%";
        _primaryButton.Text = state.PrimaryButtonText;
        _primaryButton.Enabled = state.PrimaryButtonEnabled;
        _cancelButton.Enabled = state.CancelButtonEnabled;
    }

    private void ApplyCompletedState()
    {
        // The cancel button moves into the primary button's slot so the lone button sits at the
        // right edge.
        _primaryButton.Visible = false;
        _cancelButton.Text = "完成";
        _cancelButton.Enabled = true;
        _cancelButton.Location = _primaryButton.Location;
        _cancelButton.Size = _primaryButton.Size;
    }

    private static void DrawTopBorder(Graphics graphics, Rectangle bounds)
    {
        using var borderPen = new Pen(Color.FromArgb(232, 234, 237));
        graphics.DrawLine(borderPen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
    }

    private void OpenLogDirectory()
    {
        if (string.IsNullOrWhiteSpace(_logPath))
        {
            return;
        }

        var directory = Path.GetDirectoryName(_logPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        // With UseShellExecute the folder path opens in the shell's file browser instead of being
        // run as a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }

    private void CancelOrClose()
    {
        if (_runCancellation is not null)
        {
            // Disabling stops repeated cancel requests; the outcome paths in RunAsync and
            // ApplyCompletedState enable it again.
            _cancelButton.Enabled = false;
            _statusLabel.Text = "正在取消...";
            _runCancellation.Cancel();
            return;
        }

        Close();
    }

    /// <summary>
    /// Mode is matched ignoring case, so "Repair" counts as repair; any other mode gets the update
    /// text and a different button label.
    /// </summary>
    private bool IsRepairMode =>
        _initialRequest is null ||
        string.Equals(_initialRequest.Mode, "repair", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Paints a thin progress bar itself, double-buffered so the repaint on every Value change does not
/// flicker.
/// </summary>
public sealed class SlimProgressBar : Control
{
    private int _value;

    public SlimProgressBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    public int Value
    {
        get => _value;
        set
        {
            // Each assignment invalidates, even when the value is unchanged, so every set triggers
            // a repaint.
            _value = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var trackBrush = new SolidBrush(Color.FromArgb(232, 231, 228));
        using var fillBrush = new SolidBrush(Color.FromArgb(0, 120, 212));

        // Shrinking by one keeps the right and bottom edges of the path inside the control; the
        // 502×8 bar gives a 501×7 rectangle.
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        // A corner diameter equal to the height makes both ends full semicircles.
        var cornerDiameter = bounds.Height;
        using var trackPath = RoundedRect(bounds, cornerDiameter);
        e.Graphics.FillPath(trackBrush, trackPath);

        // At zero only the grey track is drawn.
        if (Value <= 0)
        {
            return;
        }

        // Fill width is at least one bar height, so even small values draw a full rounded cap. For
        // example, on a 501-wide, 7-high bounds, 1% rounds to 5 and is raised to 7, while 50%
        // gives 250 (Math.Round rounds 250.5 to even).
        var fillWidth = Math.Min(bounds.Width, Math.Max(bounds.Height, (int)Math.Round(bounds.Width * (Value / 100.0))));
        // The fill uses the same corner diameter, so its left end lines up with the track's
        // rounded end.
        using var fillPath = RoundedRect(new Rectangle(bounds.Left, bounds.Top, fillWidth, bounds.Height), cornerDiameter);
        e.Graphics.FillPath(fillBrush, fillPath);
    }

    private static GraphicsPath RoundedRect(Rectangle bounds, int cornerDiameter)
    {
        var path = new GraphicsPath();
        // The diameter is at least 1 so a zero-height control still gives valid arc sizes.
        var diameter = Math.Max(1, cornerDiameter);
        // The four arcs go clockwise from the top-left corner at 180, 270, 0 and 90 degrees, and
        // CloseFigure joins the last arc back to the first.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// The text, progress and button-enabled flags for one screen, as applied by ApplyViewState.
/// </summary>
public sealed record UpdaterWindowViewState(
    string Heading,
    string Description,
    string Status,
    int Progress,
    string PrimaryButtonText,
    bool PrimaryButtonEnabled,
    bool CancelButtonEnabled)
{
    /// <summary>
    /// Repair mode gets fixed repair text; update mode names the target version when one is given
    /// and otherwise uses a generic line.
    /// </summary>
    public static UpdaterWindowViewState Initial(bool isRepairMode, string? targetVersion)
    {
        return new UpdaterWindowViewState(
            "NeoMate更新与修复中心",
            isRepairMode
                ? "准备就绪。点击下方按钮开始诊断并修复 NeoMate 组件。"
                : string.IsNullOrWhiteSpace(targetVersion)
                    ? "准备就绪。点击下方按钮开始安装 NeoMate 更新。"
                    : "准备就绪。点击下方按钮开始安装 NeoMate " + targetVersion + "。",
            "等待开始...",
            0,
            isRepairMode ? "更新修复" : "下一步",
            true,
            true);
    }

    /// <summary>
    /// Progress resets to 0 with the primary button disabled and cancel still enabled, whatever the
    /// mode.
    /// </summary>
    public static UpdaterWindowViewState Running()
    {
        return new UpdaterWindowViewState(
            "NeoMate更新与修复中心",
            "正在执行修复操作，请勿关闭程序或断开电源。",
            "等待开始...",
            0,
            "更新修复",
            false,
            true);
    }
}
