/*
 * Builds the dark context menu for the tray icon and paints it with a custom renderer, a palette
 * and icons drawn at runtime. The menu only raises open, hide, settings and exit events. The owner
 * subscribes to them and calls UpdateWindowState whenever the launcher window is shown or hidden;
 * that call rewrites the header subtitle, the open item's label and whether hide is enabled. Item
 * names act as keys: the renderer recognises the header and exit items by "TrayHeader" and
 * "TrayExit", so renaming them drops their special styling. Images are drawn during the text pass,
 * and the menu disposes every item image when it is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuataNo.RealLauncher.Presentation
{
    /// <summary>
    /// Fixed layout of header, separator, three actions, separator and exit; the three fields hold
    /// the items that UpdateWindowState changes after construction.
    /// </summary>
    public sealed class LauncherTrayContextMenu : ContextMenuStrip
    {
        /// <summary>
        /// Disabled so it cannot be clicked; its Tag holds the subtitle string that the renderer
        /// draws under the title.
        /// </summary>
        private readonly ToolStripMenuItem _headerItem;
        private readonly ToolStripMenuItem _openItem;
        private readonly ToolStripMenuItem _hideItem;

        /// <summary>
        /// Each event is raised from an item's click delegate with this menu as sender and empty
        /// args; with no handler attached a click does nothing.
        /// </summary>
        public event EventHandler? OpenLauncherRequested;
        public event EventHandler? HideLauncherRequested;
        public event EventHandler? SettingsRequested;
        public event EventHandler? ExitLauncherRequested;

        public LauncherTrayContextMenu(Icon launcherIcon)
        {
            AutoSize = true;
            BackColor = TrayPalette.Surface;
            ForeColor = TrayPalette.Text;
            Font = Fonts.AppFont.Create(12.5F);
            ImageScalingSize = new Size(20, 20);
            // The minimum width matches the 320-pixel width given to each item, so the menu is
            // never narrower than its items.
            MinimumSize = new Size(320, 0);
            Padding = new Padding(0, 8, 0, 8);
            // Check and image margins are turned off because the renderer places images itself at
            // x 11 and text at x 44.
            ShowCheckMargin = false;
            ShowImageMargin = false;
            DropShadowEnabled = true;
            // The renderer paints the background, border, item backgrounds, text and images.
            Renderer = new LauncherTrayMenuRenderer();

            // The header is 74 pixels tall to fit a title line and a subtitle line, and AutoSize
            // is off so these fixed sizes hold. ToBitmap gives a new bitmap that Dispose releases
            // with the other item images.
            _headerItem = new ToolStripMenuItem("리얼게임즈 런처")
            {
                Name = "TrayHeader",
                AutoSize = false,
                Width = 320,
                Enabled = false,
                Height = 74,
                Image = launcherIcon.ToBitmap(),
                ImageScaling = ToolStripItemImageScaling.SizeToFit,
                Margin = new Padding(0, 2, 0, 5),
                Padding = new Padding(14, 4, 18, 4),
            };
            _openItem = CreateItem("런처 열기", TrayGlyphs.CreateOpenIcon(), delegate
            {
                OpenLauncherRequested?.Invoke(this, EventArgs.Empty);
            });
            _hideItem = CreateItem("트레이로 숨기기", TrayGlyphs.CreateHideIcon(), delegate
            {
                HideLauncherRequested?.Invoke(this, EventArgs.Empty);
            });
            var settingsItem = CreateItem("설정", TrayGlyphs.CreateSettingsIcon(),
                delegate { SettingsRequested?.Invoke(this, EventArgs.Empty); });
            var exitItem = CreateItem("런처 종료", TrayGlyphs.CreateExitIcon(), delegate
            {
                ExitLauncherRequested?.Invoke(this, EventArgs.Empty);
            });
            // Exit needs its own name because the renderer keys its danger colours off it.
            exitItem.Name = "TrayExit";

            // Items are added in display order.
            Items.Add(_headerItem);
            Items.Add(new ToolStripSeparator());
            Items.Add(_openItem);
            Items.Add(_hideItem);
            Items.Add(settingsItem);
            Items.Add(new ToolStripSeparator());
            Items.Add(exitItem);
        }

        /// <summary>
        /// When true, the subtitle reads as running, the open item reads as view and hide is
        /// enabled; when false, the subtitle reads as running in the background, the label reads as
        /// open and hide is disabled (greyed, no hover). The Tag is read only while painting, so
        /// Invalidate is needed to show the new subtitle.
        /// </summary>
        public void UpdateWindowState(bool windowVisible)
        {
            _headerItem.Tag = windowVisible ? "실행 중" : "백그라운드 실행 중";
            _openItem.Text = windowVisible ? "런처 보기" : "런처 열기";
            _hideItem.Enabled = windowVisible;
            Invalidate();
        }

        /// <summary>
        /// Clips the whole menu window to a rounded rectangle of radius 4, disposing the previous
        /// Region before replacing it on each resize.
        /// </summary>
        protected override void OnSizeChanged(EventArgs eventArgs)
        {
            base.OnSizeChanged(eventArgs);
            // A zero-size strip has nothing to clip, so no path is built for it.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            using var path = RoundedRectangle(new Rectangle(0, 0, Width, Height), 4);
            Region?.Dispose();
            Region = new Region(path);
        }

        protected override void OnLayout(LayoutEventArgs eventArgs)
        {
            base.OnLayout(eventArgs);
            // Stretches every item, separators included, to the client width minus horizontal
            // padding. The horizontal padding is zero, so a 320-wide menu gives 320-pixel items.
            // Math.Max keeps the width at least 1 while the client area is still empty.
            var itemWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            foreach (ToolStripItem item in Items)
            {
                // Width is assigned only on change, so items that already match are left
                // untouched.
                if (item.Width != itemWidth)
                {
                    item.Width = itemWidth;
                }
            }
        }

        /// <summary>
        /// Disposes the item images because the header bitmap and the glyph bitmaps were created
        /// for this menu; separators have no image and the null check skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (ToolStripItem item in Items)
                {
                    item.Image?.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared sizing for the action items: 42 pixels tall with the shortcut column hidden.
        /// Width 320 is only a starting value that OnLayout overwrites.
        /// </summary>
        private static ToolStripMenuItem CreateItem(string text, Image image, EventHandler onClick)
        {
            return new ToolStripMenuItem(text, image, onClick)
            {
                AutoSize = false,
                Width = 320,
                Height = 42,
                ShowShortcutKeys = false,
                ImageScaling = ToolStripItemImageScaling.SizeToFit,
                Margin = new Padding(0, 1, 0, 1),
                Padding = new Padding(18, 5, 20, 5),
            };
        }

        /// <summary>
        /// Traces four quarter arcs clockwise from the top-left corner. The right and bottom arcs
        /// are pulled in by one pixel so they fall on the last pixel column and row; for a 320-wide
        /// menu with radius 4, the top-right arc box starts at x 320 - 8 - 1 = 311.
        /// </summary>
        private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Paints the tray menu entirely in TrayPalette colours. Text and image drawing are overridden
    /// so images always sit at x 11 and text at x 44.
    /// </summary>
    internal sealed class LauncherTrayMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Shared static fonts for the header title and subtitle.
        /// </summary>
        private static readonly Font HeaderFont = Fonts.AppFont.Create(13F, FontStyle.Bold);
        private static readonly Font SubtitleFont = Fonts.AppFont.Create(11.5F);

        public LauncherTrayMenuRenderer() : base(new LauncherTrayColorTable())
        {
            // Rounded edges are off here because the rounding comes from the menu's Region.
            RoundedEdges = false;
        }

        /// <summary>
        /// Vertical gradient from SurfaceRaised at the top to Surface at the bottom across the
        /// painted area.
        /// </summary>
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs)
        {
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new LinearGradientBrush(
                eventArgs.AffectedBounds,
                TrayPalette.SurfaceRaised,
                TrayPalette.Surface,
                LinearGradientMode.Vertical);
            eventArgs.Graphics.FillRectangle(brush, eventArgs.AffectedBounds);
        }

        /// <summary>
        /// Width - 1 and Height - 1 keep the one-pixel border inside the strip, since DrawRectangle
        /// covers one extra pixel on the right and bottom.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
        {
            using var pen = new Pen(TrayPalette.Border);
            eventArgs.Graphics.DrawRectangle(
                pen,
                0,
                0,
                eventArgs.ToolStrip.Width - 1,
                eventArgs.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs eventArgs)
        {
            // The header always gets a flat fill, whatever its state, and never receives the hover
            // treatment.
            if (eventArgs.Item.Name == "TrayHeader")
            {
                using var headerBrush = new SolidBrush(TrayPalette.Header);
                eventArgs.Graphics.FillRectangle(
                    headerBrush,
                    new Rectangle(0, 0, eventArgs.Item.Width, eventArgs.Item.Height));
                return;
            }

            // Other items are painted only while hovered and enabled, so the disabled hide item
            // never shows a highlight.
            if (!eventArgs.Item.Selected || !eventArgs.Item.Enabled)
            {
                return;
            }

            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The hover background is a radius-4 rounded rectangle covering the whole item.
            using var path = RoundedRectangle(
                new Rectangle(0, 0, eventArgs.Item.Width, eventArgs.Item.Height),
                4);
            using var background = new SolidBrush(
                eventArgs.Item.Name == "TrayExit" ? TrayPalette.ExitHover : TrayPalette.Hover);
            eventArgs.Graphics.FillPath(background, path);

            // Thin bar at the left edge, 3 pixels wide and inset 9 pixels top and bottom, so a
            // 42-pixel item gets a 24-pixel bar. Exit uses the danger colour instead of the
            // accent.
            using var accent = new SolidBrush(
                eventArgs.Item.Name == "TrayExit" ? TrayPalette.Danger : TrayPalette.Accent);
            eventArgs.Graphics.FillRoundedRectangle(
                accent,
                new Rectangle(3, 9, 3, eventArgs.Item.Height - 18),
                new Size(2, 2));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs eventArgs)
        {
            // The image is drawn here, before the text, because OnRenderItemImage draws nothing.
            DrawItemImage(eventArgs.Graphics, eventArgs.Item);
            if (eventArgs.Item.Name == "TrayHeader")
            {
                // Header text starts at x 44 beside the icon and keeps an 18-pixel right margin,
                // so a 320-wide header leaves 258 pixels; longer text is cut with an ellipsis.
                var headerTextWidth = Math.Max(1, eventArgs.Item.Width - 44 - 18);
                using var titleBrush = new SolidBrush(TrayPalette.Text);
                using var subtitleBrush = new SolidBrush(TrayPalette.Muted);
                using var format = new StringFormat
                {
                    FormatFlags = StringFormatFlags.NoWrap,
                    Trimming = StringTrimming.EllipsisCharacter,
                };
                eventArgs.Graphics.DrawString(
                    eventArgs.Text,
                    HeaderFont,
                    titleBrush,
                    new RectangleF(44, 8, headerTextWidth, 28),
                    format);
                // The subtitle comes from the Tag set by UpdateWindowState. Before the first call,
                // or when Tag is not a string, the default running text is shown.
                eventArgs.Graphics.DrawString(
                    eventArgs.Item.Tag as string ?? "실행 중",
                    SubtitleFont,
                    subtitleBrush,
                    new RectangleF(44, 35, headerTextWidth, 28),
                    format);
                return;
            }

            // Enabled exit text uses the danger text colour, other enabled items the normal text
            // colour, and disabled items the disabled colour.
            eventArgs.TextColor = eventArgs.Item.Enabled
                ? eventArgs.Item.Name == "TrayExit" ? TrayPalette.DangerText : TrayPalette.Text
                : TrayPalette.Disabled;
            // Same text column at x 44 with a 20-pixel right margin, so a 320-wide item leaves 256
            // pixels; the text is centred vertically in the item height.
            var textWidth = Math.Max(1, eventArgs.Item.Width - 44 - 20);
            using var textBrush = new SolidBrush(eventArgs.TextColor);
            using var textFormat = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter,
            };
            // TextFont can be null, so the item's own font is the fallback.
            eventArgs.Graphics.DrawString(
                eventArgs.Text,
                eventArgs.TextFont ?? eventArgs.Item.Font,
                textBrush,
                new RectangleF(44, 0, textWidth, eventArgs.Item.Height),
                textFormat);
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs eventArgs)
        {
            // 이미지는 텍스트 그리기 단계에서 그려 팔레트 색을 완전히 통제합니다.
        }

        private static void DrawItemImage(Graphics graphics, ToolStripItem item)
        {
            if (item.Image is null)
            {
                return;
            }

            // A 20 by 20 icon box at x 11, centred vertically: (42 - 20) / 2 = 11 for action items
            // and (74 - 20) / 2 = 27 for the header.
            var imageBounds = new Rectangle(11, (item.Height - 20) / 2, 20, 20);
            // The header is disabled only to block clicks, so it is exempted and drawn in full
            // colour.
            if (item.Enabled || item.Name == "TrayHeader")
            {
                graphics.DrawImage(item.Image, imageBounds);
                return;
            }

            // Other disabled items, such as hide while the window is hidden, get a greyed image
            // against the Surface colour.
            ControlPaint.DrawImageDisabled(
                graphics,
                item.Image,
                imageBounds.X,
                imageBounds.Y,
                TrayPalette.Surface);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs eventArgs)
        {
            using var pen = new Pen(TrayPalette.Separator);
            var y = eventArgs.Item.Height / 2;
            // The separator line runs at mid-height from x 42, near the text column, to 10 pixels
            // short of the right edge.
            eventArgs.Graphics.DrawLine(pen, 42, y, eventArgs.Item.Width - 10, y);
        }

        /// <summary>
        /// Same shape as the menu's helper but without the one-pixel pull-in; for a 320 by 42 item
        /// with radius 4, the top-right arc box starts at x 312.
        /// </summary>
        private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(
                bounds.Right - diameter,
                bounds.Bottom - diameter,
                diameter,
                diameter,
                0,
                90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Colours the base professional renderer still uses for the parts not overridden above. Item
    /// borders are transparent, so hovering shows no outline.
    /// </summary>
    internal sealed class LauncherTrayColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => TrayPalette.Surface;
        public override Color ImageMarginGradientBegin => TrayPalette.Surface;
        public override Color ImageMarginGradientMiddle => TrayPalette.Surface;
        public override Color ImageMarginGradientEnd => TrayPalette.Surface;
        public override Color MenuBorder => TrayPalette.Border;
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => TrayPalette.Hover;
        public override Color SeparatorDark => TrayPalette.Separator;
        public override Color SeparatorLight => TrayPalette.Separator;
    }

    /// <summary>
    /// Single set of colours shared by the menu, the renderer, the colour table and the glyphs.
    /// </summary>
    internal static class TrayPalette
    {
        public static readonly Color Surface = Color.FromArgb(15, 23, 30);
        public static readonly Color SurfaceRaised = Color.FromArgb(21, 32, 41);
        public static readonly Color Header = Color.FromArgb(18, 29, 37);
        public static readonly Color Hover = Color.FromArgb(25, 57, 59);
        public static readonly Color ExitHover = Color.FromArgb(55, 30, 32);
        public static readonly Color Border = Color.FromArgb(55, 74, 84);
        public static readonly Color Separator = Color.FromArgb(36, 53, 62);
        public static readonly Color Text = Color.FromArgb(232, 241, 242);
        public static readonly Color Muted = Color.FromArgb(118, 139, 149);
        public static readonly Color Disabled = Color.FromArgb(83, 100, 109);
        public static readonly Color Accent = Color.FromArgb(98, 231, 214);
        public static readonly Color Danger = Color.FromArgb(255, 122, 118);
        public static readonly Color DangerText = Color.FromArgb(244, 174, 171);
    }

    /// <summary>
    /// Draws the menu icons as 20 by 20 bitmaps at runtime. Each call returns a new bitmap that the
    /// caller owns; the menu disposes these with its items.
    /// </summary>
    internal static class TrayGlyphs
    {
        /// <summary>
        /// A rounded frame with an arrow whose head points right at (15, 10).
        /// </summary>
        public static Bitmap CreateOpenIcon() => Draw(graphics =>
        {
            using var pen = AccentPen();
            graphics.DrawRoundedRectangle(pen, new Rectangle(3, 4, 15, 12), new Size(6, 6));
            graphics.DrawLine(pen, 9, 10, 15, 10);
            graphics.DrawLine(pen, 12, 7, 15, 10);
            graphics.DrawLine(pen, 12, 13, 15, 10);
        });

        /// <summary>
        /// The same rounded frame as the open icon, with one horizontal line near its bottom edge.
        /// </summary>
        public static Bitmap CreateHideIcon() => Draw(graphics =>
        {
            using var pen = AccentPen();
            graphics.DrawRoundedRectangle(pen, new Rectangle(3, 4, 15, 12), new Size(6, 6));
            graphics.DrawLine(pen, 6, 13, 14, 13);
        });

        /// <summary>
        /// A power symbol on a circle centred at (10, 10). The arc starts at -55 degrees and sweeps
        /// 290, leaving a 70-degree gap centred on the top, where the vertical line from y 1.5 to 9
        /// sits.
        /// </summary>
        public static Bitmap CreateExitIcon() => Draw(graphics =>
        {
            using var pen = new Pen(TrayPalette.Danger, 1.8F)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            graphics.DrawArc(pen, 3, 3, 14, 14, -55, 290);
            graphics.DrawLine(pen, 10, 1.5F, 10, 9);
        });

        public static Bitmap CreateSettingsIcon() => Draw(graphics =>
        {
            using var pen = AccentPen();
            graphics.DrawEllipse(pen, 6, 6, 8, 8);
            graphics.DrawEllipse(pen, 8.5F, 8.5F, 3, 3);
            // Eight spokes, one every 45 degrees around (10, 10), from radius 5.5 to 8. Index 2 is
            // 90 degrees, which points down in screen coordinates and gives a spoke from (10,
            // 15.5) to (10, 18).
            for (var index = 0; index < 8; index++)
            {
                var angle = index * MathF.PI / 4F;
                var startX = 10 + MathF.Cos(angle) * 5.5F;
                var startY = 10 + MathF.Sin(angle) * 5.5F;
                var endX = 10 + MathF.Cos(angle) * 8;
                var endY = 10 + MathF.Sin(angle) * 8;
                graphics.DrawLine(pen, startX, startY, endX, endY);
            }
        });

        /// <summary>
        /// Clears to transparent and turns on anti-aliasing before running the drawing delegate;
        /// the Graphics is disposed before the bitmap is returned.
        /// </summary>
        private static Bitmap Draw(Action<Graphics> draw)
        {
            var bitmap = new Bitmap(20, 20);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            draw(graphics);
            return bitmap;
        }

        /// <summary>
        /// Returns a new pen on each call; callers dispose it with using.
        /// </summary>
        private static Pen AccentPen() => new(TrayPalette.Accent, 1.7F)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
    }
}
