/*
 * Builds a borderless removal window with its own title bar, a user-data option, a status line and
 * a progress bar. The remove button or Enter calls BeginRemoval, which locks the controls,
 * switches the bar to marquee and passes the checkbox state to InstallerEngine.BeginUninstall. The
 * three drag fields are shared by the title bar, its icon and its label through AttachWindowDrag,
 * so a drag begun on any of them moves the whole form. _removalStarted ties BeginRemoval's repeat
 * guard to its failure path, which resets it so a retry is possible.
 */
using QuataNo.Fonts;

namespace QuataNo.RealLauncher.Setup;

/// <summary>
/// Removal confirmation window. It hands the work to InstallerEngine.BeginUninstall and closes at
/// once, without waiting for the removal to finish.
/// </summary>
internal sealed class UninstallerForm : Form
{
    /// <summary>
    /// Its Checked value is read once, when removal begins, and is then locked unless starting the
    /// removal fails.
    /// </summary>
    private readonly CheckBox _deleteUserData;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _removeButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Screen position of the cursor at mouse-down; each move measures the cursor's offset from
    /// this point.
    /// </summary>
    private Point _dragCursor;
    /// <summary>
    /// Form location at mouse-down; the offset is added to this value, not to the current location.
    /// </summary>
    private Point _dragWindow;
    /// <summary>
    /// True only from a left-button mouse-down on a title-bar control until the next mouse-up on
    /// that control.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Set before BeginUninstall is called and cleared again only if that call throws.
    /// </summary>
    private bool _removalStarted;

    public UninstallerForm()
    {
        Text = "bravara 런처 제거";
        ClientSize = new Size(680, 512);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(28, 37, 45);
        ForeColor = Color.FromArgb(232, 241, 242);
        Font = AppFont.Create(11.5f, FontStyle.Regular);
        // The title-bar picture below reuses this icon, falling back to the stock application icon
        // when Icon is null.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        // The one-pixel padding keeps the filled shell off the form's edges, so the form's lighter
        // BackColor shows as a 1 px frame around the window.
        Padding = new Padding(1);
        DoubleBuffered = true;

        Color accent = Color.FromArgb(98, 231, 214);
        Color muted = Color.FromArgb(148, 166, 174);
        Color danger = Color.FromArgb(211, 77, 78);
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
        // Draws a 1 px line along the bar's last row, y = 41 for the 42 px bar, separating it from
        // the content.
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
        // Copies the form caption set above, so the drawn title matches the taskbar text.
        Label titleLabel = new()
        {
            Text = Text,
            AutoSize = true,
            Location = new Point(42, 10),
            Font = AppFont.Create(11f, FontStyle.Regular),
            ForeColor = Color.FromArgb(213, 224, 228),
            BackColor = Color.Transparent,
            Cursor = Cursors.SizeAll
        };
        Button minimizeButton = CreateWindowButton("—");
        // Fixed positions side by side. The close button ends at 632 + 46 = 678, the title bar's
        // right edge.
        minimizeButton.Location = new Point(586, 0);
        minimizeButton.Click += (_, _) =>
        {
            WindowState = FormWindowState.Minimized;
        };
        Button titleCloseButton = CreateWindowButton("×");
        titleCloseButton.Location = new Point(632, 0);
        titleCloseButton.Click += (_, _) => Close();
        titleBar.Controls.AddRange(
            [titleIcon, titleLabel, minimizeButton, titleCloseButton]);
        shell.Controls.Add(titleBar);
        // Only the bar, icon and label start a drag; the two buttons aren't attached, so clicking
        // them doesn't move the window.
        AttachWindowDrag(titleBar);
        AttachWindowDrag(titleIcon);
        AttachWindowDrag(titleLabel);

        // Fixed size with no anchor. 678 × 468 equals the shell's client area (680 - 2, 512 - 2)
        // minus the 42 px title bar.
        Panel panel = new()
        {
            Location = new Point(1, 43),
            Size = new Size(678, 468),
            BackColor = Color.FromArgb(8, 16, 22)
        };
        shell.Controls.Add(panel);

        Label eyebrow = new()
        {
            Text = "QUATANO",
            AutoSize = true,
            Font = AppFont.Create(11f, FontStyle.Bold),
            ForeColor = accent,
            Location = new Point(49, 38)
        };
        Label title = new()
        {
            Text = "bravara 런처 제거",
            AutoSize = true,
            Font = AppFont.Create(27, FontStyle.Bold),
            ForeColor = Color.FromArgb(242, 247, 248),
            Location = new Point(49, 71)
        };
        Label installLabel = new()
        {
            Text = "설치 위치",
            AutoSize = true,
            Font = AppFont.Create(11f, FontStyle.Bold),
            Location = new Point(49, 147)
        };
        Label installPath = new()
        {
            Text = InstallerEngine.DefaultInstallRoot,
            ForeColor = muted,
            AutoEllipsis = true,
            Size = new Size(578, 28),
            Location = new Point(49, 174)
        };
        // Unchecked by default, so user data is kept unless the user opts in.
        _deleteUserData = new CheckBox
        {
            Text = "런처 설정, 로그인 정보 및 캐시도 함께 삭제",
            Checked = false,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(49, 222)
        };
        // In the flat style, a checked box fills with the danger red used by the remove button.
        _deleteUserData.FlatAppearance.CheckedBackColor = danger;
        Label guide = new()
        {
            Text = "체크하지 않으면 재설치를 위해 사용자 데이터가 유지됩니다.",
            ForeColor = muted,
            AutoSize = true,
            Location = new Point(70, 252)
        };
        _statusLabel = new Label
        {
            Text = "제거를 시작할 준비가 되었습니다.",
            ForeColor = muted,
            AutoEllipsis = true,
            Size = new Size(578, 30),
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(49, 302)
        };
        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous,
            Size = new Size(578, 9),
            Location = new Point(49, 346)
        };
        // The Click handler below also calls Close, so the button closes the window whether it was
        // shown modally or not.
        _cancelButton = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(196, 210, 215),
            BackColor = Color.FromArgb(19, 29, 36),
            Size = new Size(118, 46),
            Location = new Point(380, 378)
        };
        _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(55, 74, 84);
        _cancelButton.Click += (_, _) => Close();
        _removeButton = new Button
        {
            Text = "제거",
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = danger,
            Font = AppFont.Create(12f, FontStyle.Bold),
            Size = new Size(128, 46),
            Location = new Point(507, 378)
        };
        _removeButton.FlatAppearance.BorderSize = 0;
        _removeButton.FlatAppearance.MouseOverBackColor =
            Color.FromArgb(225, 88, 88);
        _removeButton.FlatAppearance.MouseDownBackColor =
            Color.FromArgb(183, 61, 62);
        // Enter reaches the same method through AcceptButton, so both paths share the repeat guard
        // inside BeginRemoval.
        _removeButton.Click += (_, _) => BeginRemoval();
        panel.Controls.AddRange(
            [
                eyebrow,
                title,
                installLabel,
                installPath,
                _deleteUserData,
                guide,
                _statusLabel,
                _progressBar,
                _cancelButton,
                _removeButton
            ]);
        // Enter starts removal; Esc clicks the cancel button.
        AcceptButton = _removeButton;
        CancelButton = _cancelButton;
        FormClosing += (_, eventArgs) =>
        {
            if (!_removalStarted)
                eventArgs.Cancel = false;
        };
    }

    /// <summary>
    /// The flag blocks repeat clicks or Enter presses from starting a second removal. Marquee is
    /// used because no progress is reported back to this window.
    /// </summary>
    private void BeginRemoval()
    {
        if (_removalStarted)
            return;
        // Set before any control changes or engine call, so a second click arriving during this
        // method returns at the guard above.
        _removalStarted = true;
        _removeButton.Enabled = false;
        _cancelButton.Enabled = false;
        _deleteUserData.Enabled = false;
        // Marquee animates regardless of Value, which stays at 0 throughout.
        _progressBar.Style = ProgressBarStyle.Marquee;
        _statusLabel.Text = "bravara 런처를 제거하고 있습니다.";
        try
        {
            // The form closes as soon as this call returns, so only a failure to start the removal
            // can be shown here.
            InstallerEngine.BeginUninstall(_deleteUserData.Checked);
            // Reached only if BeginUninstall returned without throwing; the window then closes
            // without waiting for any result.
            Close();
        }
        catch (Exception exception)
        {
            // Restores the flag and controls so the user can try again or cancel.
            _removalStarted = false;
            _removeButton.Enabled = true;
            _cancelButton.Enabled = true;
            _deleteUserData.Enabled = true;
            // Back to Continuous, so the bar again shows its unchanged Value of 0 as an empty bar.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _statusLabel.ForeColor = Color.FromArgb(255, 148, 143);
            _statusLabel.Text = "제거를 시작하지 못했습니다.";
            MessageBox.Show(
                exception.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static Button CreateWindowButton(string text)
    {
        // The 41 px height on a 42 px bar leaves row 41 uncovered, so the bar's bottom line stays
        // visible under both buttons.
        return new Button
        {
            Text = text,
            Size = new Size(46, 41),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(147, 160, 170),
            BackColor = Color.Transparent,
            Font = AppFont.Create(13f, FontStyle.Regular),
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
    /// Same drag logic as the installer: screen offset from the drag start, with capture held until
    /// mouse-up.
    /// </summary>
    private void AttachWindowDrag(Control control)
    {
        // Right and middle clicks are ignored, so only a left-button press starts a drag.
        control.MouseDown += (_, eventArgs) =>
        {
            if (eventArgs.Button != MouseButtons.Left)
                return;
            _dragging = true;
            // Cursor.Position and Location are both screen coordinates, so their offsets can be
            // combined directly.
            _dragCursor = Cursor.Position;
            _dragWindow = Location;
            // Capture keeps MouseMove and MouseUp coming to this control even after the cursor
            // leaves it during a fast drag.
            control.Capture = true;
        };
        control.MouseMove += (_, _) =>
        {
            if (!_dragging)
                return;
            // Example: mouse-down with the cursor at (500, 300) and the window at (200, 100); a
            // cursor at (530, 290) gives a delta of (30, -10), so the window moves to (230, 90).
            Size delta = new(
                Cursor.Position.X - _dragCursor.X,
                Cursor.Position.Y - _dragCursor.Y);
            Location = Point.Add(_dragWindow, delta);
        };
        // Not filtered by button, so releasing any mouse button ends the drag and frees the
        // capture.
        control.MouseUp += (_, _) =>
        {
            _dragging = false;
            control.Capture = false;
        };
    }
}
