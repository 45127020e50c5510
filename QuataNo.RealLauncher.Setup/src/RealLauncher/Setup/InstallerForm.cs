/*
 * Shows a borderless window that runs the install through InstallerEngine and then offers to start
 * the installed launcher. The constructor builds a custom title bar with drag, minimize and close,
 * then lays out the options, status line, progress bar and buttons in a content panel. It
 * re-centres the visible controls vertically whenever that panel resizes or the form is first
 * shown. The install button drives InstallAsync, which locks the options and feeds progress
 * reports into the bar and status line. On success the same button becomes a launch button, and
 * _installationInProgress blocks closing while the engine runs.
 */
using QuataNo.Fonts;

namespace QuataNo.RealLauncher.Setup;

internal sealed class InstallerForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _installButton;
    private readonly Button _closeButton;
    private readonly CheckBox _desktopShortcut;
    private readonly CheckBox _launchAfterInstall;
    /// <summary>
    /// _dragCursor and _dragWindow hold the screen cursor position and window location captured at
    /// mouse-down. Every move is computed from both, so the window follows the cursor without
    /// drift.
    /// </summary>
    private Point _dragCursor;
    private Point _dragWindow;
    private bool _dragging;
    /// <summary>
    /// Set while the engine call runs; the FormClosing handler cancels every close attempt while it
    /// is true, including the title-bar close button and Escape.
    /// </summary>
    private bool _installationInProgress;
    /// <summary>
    /// Once true, the install button launches instead of installing, and ShowError words its status
    /// as a launch failure.
    /// </summary>
    private bool _installed;

    public InstallerForm()
    {
        Text = "bravara 런처 설치";
        ClientSize = new Size(680, 512);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(28, 37, 45);
        ForeColor = Color.FromArgb(232, 241, 242);
        Font = AppFont.Create(11.5f, FontStyle.Regular);
        // Takes the icon associated with the running executable, so the window and its title bar
        // show the setup program's own icon.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        // One pixel of padding leaves the form's BackColor visible around the docked shell, which
        // draws a thin border around the borderless window.
        Padding = new Padding(1);
        DoubleBuffered = true;

        Color accent = Color.FromArgb(98, 231, 214);
        Color muted = Color.FromArgb(148, 166, 174);
        Panel shell = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 16, 22)
        };
        Controls.Add(shell);

        Panel titleBar = new()
        {
            Dock = DockStyle.Top,
            Height = 42,
            BackColor = Color.FromArgb(7, 12, 17),
            Cursor = Cursors.SizeAll
        };
        // Draws a one-pixel line along the bottom edge, in the form's background colour, to
        // separate the title bar from the content.
        titleBar.Paint += (_, paint) =>
        {
            using Pen border = new(Color.FromArgb(28, 37, 45));
            paint.Graphics.DrawLine(
                border,
                0,
                titleBar.Height - 1,
                titleBar.Width,
                titleBar.Height - 1);
        };
        PictureBox titleIcon = new()
        {
            Image = (Icon ?? SystemIcons.Application).ToBitmap(),
            Size = new Size(20, 20),
            Location = new Point(13, 11),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeAll
        };
        Label titleLabel = new()
        {
            Text = Text,
            AutoSize = true,
            Location = new Point(42, 10),
            Font = AppFont.Create(11f, FontStyle.Regular),
            ForeColor = Color.FromArgb(218, 227, 230),
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeAll
        };
        Button titleMinimizeButton = CreateWindowButton("—");
        titleMinimizeButton.AccessibleName = "최소화";
        // Positions come from the 680-pixel client width: 680 - 92 = 588 and 680 - 46 = 634 put
        // the two 46-wide buttons flush against the right edge.
        titleMinimizeButton.Location = new Point(ClientSize.Width - 92, 0);
        titleMinimizeButton.Click += (_, _) =>
        {
            WindowState = FormWindowState.Minimized;
        };
        Button titleCloseButton = CreateWindowButton("×");
        titleCloseButton.AccessibleName = "닫기";
        titleCloseButton.Location = new Point(ClientSize.Width - 46, 0);
        titleCloseButton.MouseEnter += (_, _) =>
        {
            titleCloseButton.BackColor = Color.FromArgb(191, 52, 60);
        };
        titleCloseButton.MouseLeave += (_, _) =>
        {
            titleCloseButton.BackColor = Color.Transparent;
        };
        titleCloseButton.Click += (_, _) => Close();
        // The icon and label cover parts of the title bar, so they get the drag handlers too;
        // otherwise pressing on them would not move the window.
        AttachWindowDrag(titleBar);
        AttachWindowDrag(titleIcon);
        AttachWindowDrag(titleLabel);
        titleBar.Controls.AddRange(
            [titleIcon, titleLabel, titleMinimizeButton, titleCloseButton]);
        shell.Controls.Add(titleBar);

        // Placed below the title bar rather than docked, and anchored on all four sides so it
        // grows and shrinks with the shell.
        Panel panel = new()
        {
            Location = new Point(0, titleBar.Height),
            Size = new Size(
                shell.ClientSize.Width,
                shell.ClientSize.Height - titleBar.Height),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Padding(48, 36, 48, 34),
            BackColor = Color.FromArgb(8, 16, 22)
        };
        shell.Controls.Add(panel);
        // Puts the title bar above the content panel in z-order, so the panel cannot paint over
        // it.
        titleBar.BringToFront();
        Label eyebrow = new()
        {
            Text = "QUATANO",
            ForeColor = accent,
            Font = AppFont.Create(11.5f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(48, 38)
        };
        Label title = new()
        {
            Text = "bravara 런처 설치",
            Font = AppFont.Create(24, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(45, 68)
        };
        Label installPathLabel = new()
        {
            Text = "설치 위치",
            Font = AppFont.Create(11.5f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(49, 172)
        };
        Label installPath = new()
        {
            Text = InstallerEngine.DefaultInstallRoot,
            ForeColor = muted,
            AutoEllipsis = true,
            Size = new Size(578, 28),
            Location = new Point(49, 199)
        };

        _desktopShortcut = new CheckBox
        {
            Text = "바탕 화면 바로가기 만들기",
            Checked = true,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(49, 244)
        };
        _desktopShortcut.FlatAppearance.CheckedBackColor = accent;

        _launchAfterInstall = new CheckBox
        {
            Text = "설치 후 bravara 런처 실행",
            Checked = true,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(49, 278)
        };

        _statusLabel = new Label
        {
            Text = "설치를 시작할 준비가 되었습니다.",
            ForeColor = muted,
            AutoEllipsis = true,
            Size = new Size(578, 30),
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(49, 318)
        };

        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous,
            Size = new Size(578, 9),
            Location = new Point(49, 362)
        };

        _closeButton = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(196, 210, 215),
            BackColor = Color.FromArgb(19, 29, 36),
            Size = new Size(118, 46),
            Location = new Point(380, 394)
        };
        _closeButton.FlatAppearance.BorderColor = Color.FromArgb(55, 74, 84);

        // The caption is chosen once, at construction: "reinstall" if the default install folder
        // already exists, otherwise "install".
        _installButton = new Button
        {
            Text = Directory.Exists(InstallerEngine.DefaultInstallRoot)
                ? "다시 설치" : "설치",
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(6, 20, 23),
            BackColor = accent,
            Font = AppFont.Create(12f, FontStyle.Bold),
            Size = new Size(128, 46),
            Location = new Point(507, 394)
        };
        _installButton.FlatAppearance.BorderSize = 0;
        // Failures from the engine or from launching are caught inside InstallAsync and shown
        // through ShowError.
        _installButton.Click += async (_, _) => await InstallAsync();
        _closeButton.Click += (_, _) => Close();

        panel.Controls.AddRange(
            [
                eyebrow,
                title,
                installPathLabel,
                installPath,
                _desktopShortcut,
                _launchAfterInstall,
                _statusLabel,
                _progressBar,
                _closeButton,
                _installButton
            ]);
        panel.Resize += (_, _) => CenterPanelContent();
        Shown += (_, _) => CenterPanelContent();
        // Enter presses the install button and Escape the cancel button; the cancel button's
        // DialogResult and its Click handler both close the form.
        AcceptButton = _installButton;
        CancelButton = _closeButton;
        FormClosing += (_, eventArgs) =>
        {
            if (_installationInProgress)
                eventArgs.Cancel = true;
        };

        // Measures the combined vertical extent of the visible controls and aims for equal space
        // above and below, with at least 18 pixels at the top, then shifts every control by the
        // same offset. Example: with a 468-pixel panel and content running from 38 to 440 (height
        // 402), offset = max(18, 33) - 38 = -5, so everything moves up 5 pixels.
        void CenterPanelContent()
        {
            Control[] visibleControls = panel.Controls
                .Cast<Control>()
                .Where((control) => control.Visible)
                .ToArray();
            if (visibleControls.Length == 0)
                return;
            int contentTop = visibleControls.Min((control) => control.Top);
            int contentHeight = visibleControls.Max((control) => control.Bottom) - contentTop;
            int offset = Math.Max(18, (panel.ClientSize.Height - contentHeight) / 2)
                - contentTop;
            // A zero offset means the content is already centred, so repeated Resize events leave
            // the layout untouched.
            if (offset == 0)
                return;
            foreach (Control control in visibleControls)
                control.Top += offset;
        }
    }

    /// <summary>
    /// Builds a flat, borderless caption button that is skipped by Tab; the caller sets its
    /// position and click behaviour.
    /// </summary>
    private static Button CreateWindowButton(string text)
    {
        return new Button
        {
            Text = text,
            Size = new Size(46, 41),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(147, 160, 170),
            BackColor = Color.Transparent,
            Font = AppFont.Create(13, FontStyle.Regular),
            TabStop = false,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            FlatAppearance =
            {
                BorderSize = 0,
                MouseOverBackColor = Color.FromArgb(25, 35, 44),
                MouseDownBackColor = Color.FromArgb(32, 44, 54)
            }
        };
    }

    /// <summary>
    /// Lets a left-button drag on the given control move the whole form. Capture keeps mouse
    /// messages going to the control after the cursor leaves it, so MouseMove and MouseUp still
    /// arrive during a fast drag.
    /// </summary>
    private void AttachWindowDrag(Control control)
    {
        control.MouseDown += (_, eventArgs) =>
        {
            if (eventArgs.Button != MouseButtons.Left)
                return;
            _dragging = true;
            _dragCursor = Cursor.Position;
            _dragWindow = Location;
            control.Capture = true;
        };
        control.MouseMove += (_, _) =>
        {
            if (!_dragging)
                return;
            Size delta = new(
                Cursor.Position.X - _dragCursor.X,
                Cursor.Position.Y - _dragCursor.Y);
            // New location = location at press + cursor travel since press; a window at (100,100)
            // with the cursor moved by (30,-10) lands at (130,90).
            Location = Point.Add(_dragWindow, delta);
        };
        control.MouseUp += (_, _) =>
        {
            _dragging = false;
            control.Capture = false;
        };
    }

    /// <summary>
    /// Serves both roles of the one button: before a successful install it runs the install,
    /// afterwards it starts the launcher and closes the form.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_installed)
        {
            try
            {
                InstallerEngine.Launch();
                Close();
            }
            catch (Exception exception)
            {
                ShowError(exception);
            }
            return;
        }
        // The options and both buttons are disabled so the choices cannot change and the form
        // cannot be closed mid-install.
        _installButton.Enabled = false;
        _closeButton.Enabled = false;
        _desktopShortcut.Enabled = false;
        _launchAfterInstall.Enabled = false;
        _installationInProgress = true;
        // Progress<T> captures the UI synchronization context when it is created here, so the
        // engine's reports update the bar and label on the UI thread. Percent is clamped because
        // ProgressBar.Value throws outside Minimum..Maximum.
        Progress<InstallProgress> progress = new((value) =>
        {
            _progressBar.Value = Math.Clamp(value.Percent, 0, 100);
            _statusLabel.Text = value.Message;
        });
        try
        {
            await InstallerEngine.InstallAsync(
                _desktopShortcut.Checked,
                progress, CancellationToken.None);
            // Cleared before the optional launch; otherwise the FormClosing handler would cancel
            // the Close() below.
            _installationInProgress = false;
            _installed = true;
            _installButton.Text = "런처 실행";
            _installButton.Enabled = true;
            _closeButton.Text = "닫기";
            _closeButton.Enabled = true;
            _statusLabel.ForeColor = Color.FromArgb(98, 231, 214);
            // If launching throws here, the catch below runs with _installed already true, so the
            // status reads as a launch failure.
            if (_launchAfterInstall.Checked)
            {
                InstallerEngine.Launch();
                Close();
            }
        }
        catch (Exception exception)
        {
            // Re-enables every control so the user can retry with the same or changed options.
            _installationInProgress = false;
            _installButton.Enabled = true;
            _closeButton.Enabled = true;
            _desktopShortcut.Enabled = true;
            _launchAfterInstall.Enabled = true;
            ShowError(exception);
        }
    }

    /// <summary>
    /// The message box shows the exception text; the status line says whether the install or, once
    /// installed, the launch failed.
    /// </summary>
    private void ShowError(Exception exception)
    {
        // The error colour replaces the accent colour set after a successful install, so the
        // status line reads as a failure.
        _statusLabel.ForeColor = Color.FromArgb(255, 148, 143);
        _statusLabel.Text = _installed ? "런처를 실행하지 못했습니다." : "설치를 완료하지 못했습니다.";
        MessageBox.Show(
            exception.Message,
            Text,
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
