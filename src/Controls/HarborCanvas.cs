/*
 * Draws the whole patcher window on one control and turns mouse input into named actions for the
 * owning form. A single Draw routine scales the fixed design space to whatever size it is given,
 * so OnPaint and RenderPreview produce the same picture. Each paint reads the form's live state:
 * status text, progress, download figures, music and world status. Mouse positions go the other
 * way through Design, so hit testing compares against the same theme rectangles used for drawing.
 * A press on empty space or a disabled action starts a window drag, and moves while the slider is
 * armed set the volume.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Patcher.Source_files;

namespace Patcher.Controls
{
    /// <summary>
    /// The form's only control. Everything is drawn in the 1672×941 design space scaled to the
    /// control, so the screen and RenderPreview share one drawing routine. A left press arms the
    /// action under it, and the release over the same action activates it on the form.
    /// </summary>
    internal sealed class HarborCanvas : Control
    {
        /// <summary>
        /// The tab equal to Page is drawn gold, bold and underlined. Any page other than settings
        /// and support, news included, shows the release-notes body.
        /// </summary>
        private static readonly string[] Tabs = { "home", "news", "settings", "support" };
        /// <summary>
        /// Clickable on every page. The settings and support pages add their own buttons.
        /// </summary>
        private static readonly string[] Always = { "home", "news", "settings", "support", "music_toggle", "music_down", "music_slider", "music_up",
            "hu", "en", "minimize", "close", "pause", "bottom_settings", "start" };
        /// <summary>
        /// Added to Actions after Always, so where two rectangles overlap, the key from Always is
        /// found first.
        /// </summary>
        private static readonly string[] SettingsButtons = { "config", "verify", "folder", "back" };
        /// <summary>
        /// Hit-tested only while Page is support, after every key in Always.
        /// </summary>
        private static readonly string[] SupportButtons = { "help", "discord", "account", "register", "support_back" };
        /// <summary>
        /// Ink is the normal text colour and Gold the highlight colour. Failure is used only for
        /// the music toggle once the music has failed.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(236, 241, 247), Gold = Color.FromArgb(226, 184, 92), Failure = Color.FromArgb(224, 96, 80);

        /// <summary>
        /// Supplies every value drawn and receives activated actions and window drag calls.
        /// </summary>
        private readonly pForm form;
        /// <summary>
        /// The action pressed and not yet released, or null.
        /// </summary>
        private string armed;

        /// <summary>
        /// Owns the images and layout rectangles, and is disposed together with the control.
        /// </summary>
        public HarborTheme Theme { get; private set; }
        public string Page { get; private set; }

        public HarborCanvas(pForm form)
        {
            this.form = form;
            Theme = new HarborTheme();
            Page = "home";
            // UserPaint with AllPaintingInWmPaint and double buffering makes OnPaint the only
            // painter without flicker. ResizeRedraw repaints everything on resize, which the
            // scaled drawing needs because every element moves with the size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public void ChangePage(string page)
        {
            // The value is not checked. An unknown page draws the home body and leaves only the
            // keys in Always clickable.
            Page = page;
            Invalidate();
        }

        /// <summary>
        /// The music strip in control pixels, rounded outwards.
        /// </summary>
        public Rectangle MusicRectangle
        {
            get
            {
                // Left and top are truncated, while right and bottom are rounded up, so the region
                // covers every pixel the strip touches. For example, at scale 0.5 a design right
                // edge of 101 becomes ceil(50.5) = 51.
                Rectangle r = Theme.R("music");
                float x = Width / (float)HarborTheme.DesignWidth, y = Height / (float)HarborTheme.DesignHeight;
                return Rectangle.FromLTRB((int)(r.Left * x), (int)(r.Top * y), (int)Math.Ceiling(r.Right * x), (int)Math.Ceiling(r.Bottom * y));
            }
        }

        public bool EnabledAction(string key)
        {
            // Start, config and verify follow the Enabled state of the form's matching controls.
            // In preview mode pause counts as enabled whatever the downloader says; every other
            // key is always enabled.
            switch (key)
            {
                case "start": return form.Start.Enabled;
                case "config": return form.Config.Enabled;
                case "verify": return form.Verify.Enabled;
                case "pause": return form.PreviewMode || FileDownloader.CanTogglePause;
                default: return true;
            }
        }

        /// <summary>
        /// The keys that can be clicked on the current page, in hit-test order.
        /// </summary>
        public IEnumerable<string> Actions()
        {
            // A new list is built on each call, so the static arrays are never changed by callers.
            var keys = new List<string>(Always);
            if (Page == "settings") keys.AddRange(SettingsButtons);
            else if (Page == "support") keys.AddRange(SupportButtons);
            return keys;
        }

        /// <summary>
        /// The height keeps the 1672:941 ratio, e.g. width 1280 gives 720.
        /// </summary>
        public Bitmap RenderPreview(int width)
        {
            // Width 800 gives 800 × 941 / 1672 = 450.24, rounded to 450. The returned bitmap
            // belongs to the caller.
            var image = new Bitmap(width, (int)Math.Round(width * (double)HarborTheme.DesignHeight / HarborTheme.DesignWidth));
            // The Graphics is disposed before returning, so the bitmap holds the finished drawing.
            using (var g = Graphics.FromImage(image)) Draw(g, image.Size);
            return image;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics, ClientSize);
        }

        private void Draw(Graphics g, Size size)
        {
            // From here on, every coordinate, pen width and pixel font size is in design units. On
            // an 836-wide control a 20-pixel font shows 10 screen pixels high.
            g.ScaleTransform(size.Width / (float)HarborTheme.DesignWidth, size.Height / (float)HarborTheme.DesignHeight);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // The background is stretched over the full design space, so it covers everything the
            // previous frame left.
            g.DrawImage(Theme.Background, 0, 0, HarborTheme.DesignWidth, HarborTheme.DesignHeight);
            g.DrawImage(Theme.Logo, Theme.R("logo"));
            Write(g, Theme.T("motto"), Theme.R("motto"), 22, Gold, StringAlignment.Near, true);
            foreach (string tab in Tabs)
            {
                Rectangle r = Theme.R(tab);
                Write(g, Theme.T(tab), r, 20, tab == Page ? Gold : Ink, StringAlignment.Center, tab == Page);
                // The underline sits 4 units above the tab's bottom and is inset 16 units on each
                // side.
                if (tab == Page) using (var pen = new Pen(Gold, 3)) g.DrawLine(pen, r.Left + 16, r.Bottom - 4, r.Right - 16, r.Bottom - 4);
            }
            DrawMusic(g);
            Flag(g, "hu", Theme.HungarianFlag, !Theme.English);
            Flag(g, "en", Theme.EnglishFlag, Theme.English);
            Button(g, "minimize", "−", 24);
            Button(g, "close", "×", 26);

            // The translucent panel (alpha 170) is painted before the page content so that text
            // lands on top of it.
            using (var shade = new SolidBrush(Color.FromArgb(170, 8, 16, 28))) g.FillRectangle(shade, Theme.R("panel"));
            if (Page == "settings")
            {
                Write(g, Theme.T("options_title"), Theme.R("options_title"), 34, Gold, StringAlignment.Near, true);
                Write(g, Theme.T("options_subtitle"), Theme.R("options_subtitle"), 18, Ink);
                foreach (string key in SettingsButtons) Button(g, key, Theme.T(key), 20);
                Write(g, Theme.T("options_note"), Theme.R("options_note"), 15, Ink, StringAlignment.Near, false, true);
            }
            else if (Page == "support")
            {
                foreach (string key in SupportButtons) Button(g, key, Theme.T(key), 20);
            }
            else
            {
                // This is the fallback for home, news and any unknown page.
                Write(g, Theme.T("release"), Theme.R("release"), 36, Gold, StringAlignment.Near, true);
                Write(g, Theme.T("date"), Theme.R("date"), 18, Ink);
                Write(g, Theme.T("winter_kicker"), Theme.R("winter_kicker"), 18, Gold, StringAlignment.Near, true);
                Notes(g, "notes_left", 18, true);
                Notes(g, "notes_right", 16, false);
            }

            // The bottom area is drawn on every page from the form's current control texts, so
            // each repaint shows the latest download state.
            Write(g, form.Status.Text, Theme.R("status"), 18, Ink);
            Rectangle bar = Theme.R("progress");
            using (var track = new SolidBrush(Color.FromArgb(150, 8, 16, 28))) g.FillRectangle(track, bar);
            // The width is multiplied before dividing, in integers, so small values survive. A
            // 400-wide bar at 37 gives 14800 / 100 = 148.
            using (var fill = new SolidBrush(Gold)) g.FillRectangle(fill, bar.X, bar.Y, bar.Width * form.completeProgress.Value / 100, bar.Height);
            Write(g, form.completeProgressText.Text, bar, 14, Ink, StringAlignment.Center, true);
            Write(g, Theme.T("download") + " " + form.DownloadedValue.Text, Theme.R("download"), 13, Ink);
            Write(g, Theme.T("speed") + " " + form.SpeedValue.Text, Theme.R("speed"), 13, Ink);
            Write(g, Theme.T("eta") + " " + form.EtaValue.Text, Theme.R("eta"), 13, Ink);
            // Pause has an empty label, and DrawPause then paints its icon over the button face.
            Button(g, "pause", "", 20);
            DrawPause(g);
            Button(g, "bottom_settings", "≡", 30);
            // Start's text is written separately into start_label and dimmed whenever start is
            // disabled.
            Button(g, "start", "", 34);
            Write(g, Theme.T("start"), Theme.R("start_label"), 34,
                EnabledAction("start") ? Ink : Dim(Ink), StringAlignment.Center, true);
            Write(g, WorldStatus(), Theme.R("footer_note"), 16, Ink, StringAlignment.Far);
        }

        /// <summary>
        /// Each world's state, or the single state of a snapshot in the flat form, which has no
        /// worlds.
        /// </summary>
        private string WorldStatus()
        {
            // When there is no old-world snapshot but the overall online flag is known, the single
            // combined state is shown. Otherwise both worlds are listed, and a missing snapshot
            // reads as unknown through the null-conditional lookups.
            WorldSnapshot oldWorld = form.WorldStatus(true), newWorld = form.WorldStatus(false);
            if (oldWorld == null && form.ServerOnline.HasValue)
                return Describe(form.ServerOnline, form.PlayerCount);
            return Theme.T("world_old") + ": " + Describe(oldWorld?.Online, oldWorld?.Players) + "   ·   " + Theme.T("world_new") + ": " + Describe(newWorld?.Online, newWorld?.Players);
        }

        /// <summary>
        /// Online with its player count where one is known, offline, or unknown.
        /// </summary>
        private string Describe(bool? online, int? players)
        {
            // Online with 7 players gives the online text, a comma and the players template filled
            // with 7. Online without a count gives only the online text, and a null flag gives
            // unknown whatever the count.
            if (!online.HasValue) return Theme.T("unknown");
            if (!online.Value) return Theme.T("offline");
            return players.HasValue ? Theme.T("online") + ", " + string.Format(Theme.T("players"), players.Value) : Theme.T("online");
        }

        private static Color Dim(Color color)
        {
            // The colour's RGB is kept and alpha is set to 100 of 255, so dimmed items blend with
            // what lies behind them.
            return Color.FromArgb(100, color);
        }

        private static void Write(Graphics g, string text, Rectangle r, float size, Color color, StringAlignment alignment = StringAlignment.Near, bool bold = false, bool top = false)
        {
            // A font, brush and format are created and disposed on each call. Text too long for
            // the rectangle is cut with an ellipsis, and top anchors it to the rectangle's top
            // instead of centring it vertically.
            using (var font = new Font(FontFamily.GenericSansSerif, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat { Alignment = alignment, LineAlignment = top ? StringAlignment.Near : StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(text, font, brush, r, format);
        }

        /// <summary>
        /// A disabled action is drawn dimmed.
        /// </summary>
        private void Button(Graphics g, string key, string label, float size)
        {
            Rectangle r = Theme.R(key);
            bool enabled = EnabledAction(key);
            // Enabled buttons get a fill alpha of 190 and a full gold border. Disabled ones get 90
            // and a dimmed border, and their label is dimmed to match.
            using (var fill = new SolidBrush(Color.FromArgb(enabled ? 190 : 90, 30, 52, 82)))
            using (var pen = new Pen(enabled ? Gold : Dim(Gold), 2))
            {
                g.FillRectangle(fill, r);
                g.DrawRectangle(pen, r);
            }
            Write(g, label, r, size, enabled ? Ink : Dim(Ink), StringAlignment.Center, true);
        }

        /// <summary>
        /// Two bars while downloading, a triangle while paused.
        /// </summary>
        private void DrawPause(Graphics g)
        {
            Rectangle r = Theme.R("pause");
            using (var brush = new SolidBrush(EnabledAction("pause") ? Ink : Dim(Ink)))
            {
                // The triangle is inset 22 units on the left, 18 on the right and 13 at top and
                // bottom. Otherwise two 7-wide bars sit 19 units in from each side.
                if (form.Paused)
                    g.FillPolygon(brush, new[] { new Point(r.X + 22, r.Y + 13), new Point(r.X + 22, r.Bottom - 13), new Point(r.Right - 18, r.Y + r.Height / 2) });
                else
                {
                    g.FillRectangle(brush, r.X + 19, r.Y + 13, 7, r.Height - 26);
                    g.FillRectangle(brush, r.Right - 26, r.Y + 13, 7, r.Height - 26);
                }
            }
        }

        private void Notes(Graphics g, string key, float size, bool bold)
        {
            string[] notes = Theme.Notes(key);
            Rectangle area = Theme.R(key);
            // The area is split into equal rows, one per note. With a 300-high area and 4 notes,
            // the rows start at 0, 75, 150 and 225 and are 75 high. An empty array skips the loop,
            // so the division by the count is never reached.
            for (int index = 0; index < notes.Length; index++)
            {
                var line = new Rectangle(area.X, area.Y + area.Height * index / notes.Length, area.Width, area.Height / notes.Length);
                Write(g, "• " + notes[index], line, size, Ink, StringAlignment.Near, bold, true);
            }
        }

        /// <summary>
        /// The current language's flag gets a gold frame.
        /// </summary>
        private void Flag(Graphics g, string key, Image flag, bool current)
        {
            Rectangle r = Theme.R(key);
            // The upper-cased key is written over the flag, in gold for the current language. The
            // frame is 3 units of gold for the current language and 1 unit of dimmed ink
            // otherwise.
            g.DrawImage(flag, r);
            Write(g, key.ToUpperInvariant(), r, 16, current ? Gold : Ink, StringAlignment.Center, true);
            using (var pen = new Pen(current ? Gold : Dim(Ink), current ? 3 : 1)) g.DrawRectangle(pen, r);
        }

        /// <summary>
        /// The toggle shows a speaker, crossed out when muted and red when the music failed.
        /// </summary>
        private void DrawMusic(Graphics g)
        {
            PatcherMusic music = form.Music;
            Rectangle r = Theme.R("music_toggle");
            // Failure decides the colour before muting is considered, so a failed and muted player
            // draws red with the cross.
            using (var brush = new SolidBrush(music.Failed ? Failure : Ink))
            using (var pen = new Pen(music.Failed ? Failure : Ink, 2))
            {
                g.FillPolygon(brush, new[] { new Point(r.X + 4, r.Y + 10), new Point(r.X + 10, r.Y + 10), new Point(r.X + 17, r.Y + 3),
                    new Point(r.X + 17, r.Bottom - 3), new Point(r.X + 10, r.Bottom - 10), new Point(r.X + 4, r.Bottom - 10) });
                // Muted draws a cross to the right of the speaker. Otherwise one arc sweeps from
                // -60 to +60 degrees as a sound wave.
                if (music.Muted)
                {
                    g.DrawLine(pen, r.X + 21, r.Y + 9, r.Right - 2, r.Bottom - 9);
                    g.DrawLine(pen, r.X + 21, r.Bottom - 9, r.Right - 2, r.Y + 9);
                }
                else g.DrawArc(pen, r.X + 12, r.Y + 6, 14, r.Height - 12, -60, 120);
            }
            Write(g, "−", Theme.R("music_down"), 24, Ink, StringAlignment.Center, true);
            Write(g, "+", Theme.R("music_up"), 24, Ink, StringAlignment.Center, true);
            Rectangle slider = Theme.R("music_slider");
            var track = new Rectangle(slider.X, slider.Y + slider.Height / 2 - 3, slider.Width, 6);
            using (var empty = new SolidBrush(Dim(Ink))) g.FillRectangle(empty, track);
            using (var fill = new SolidBrush(Gold))
            {
                // Volume 50 on a 200-wide slider starting at x 100 puts the knob at 200. The gold
                // fill runs from the track's left edge to that point.
                int x = slider.X + slider.Width * music.Volume / 100;
                g.FillRectangle(fill, track.X, track.Y, x - track.X, track.Height);
                g.FillEllipse(fill, x - 7, slider.Y + slider.Height / 2 - 7, 14, 14);
            }
        }

        private Point Design(Point location)
        {
            // Maps a control pixel back to design units with integer arithmetic, the inverse of
            // the paint transform. Math.Max(1, …) avoids dividing by zero on a zero-size control.
            // For example, x 418 on an 836-wide control gives 418 × 1672 / 836 = 836.
            return new Point(location.X * HarborTheme.DesignWidth / Math.Max(1, Width), location.Y * HarborTheme.DesignHeight / Math.Max(1, Height));
        }

        private string HitTest(Point location)
        {
            Point point = Design(location);
            // The first key in Actions order whose rectangle contains the point wins, and null
            // means empty space.
            foreach (string key in Actions())
                if (Theme.R(key).Contains(point)) return key;
            return null;
        }

        /// <summary>
        /// Sets the volume from the cursor's place on the slider, e.g. a third of the way gives 33.
        /// </summary>
        private void Slide(Point location)
        {
            Rectangle slider = Theme.R("music_slider");
            // Integer division truncates toward zero. On a 400-wide slider, 150 units in gives
            // 15000 / 400 = 37, and 10 units to its left gives -2. The value is not clamped here.
            form.Music.SetVolume((Design(location).X - slider.X) * 100 / slider.Width);
            // Only the music strip is repainted, not the whole control.
            Invalidate(MusicRectangle);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button arms an action or starts a drag.
            if (e.Button != MouseButtons.Left) return;
            string key = HitTest(e.Location);
            if (key != null && EnabledAction(key))
            {
                armed = key;
                // The volume jumps to the press point at once, before any movement.
                if (key == "music_slider") Slide(e.Location);
            }
            else form.BeginDrag();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While the slider is armed, every move updates the volume, even outside the slider.
            // DragToCursor is called on every move whether or not a drag began.
            if (armed == "music_slider") Slide(e.Location);
            form.DragToCursor();
        }

        /// <summary>
        /// Only a release over the armed action activates it, so a press can be taken back by
        /// moving away.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The drag ends on every left release, before the armed key is looked at.
            form.EndDrag();
            string key = armed;
            // Armed is cleared on every left release, so the next press starts fresh.
            armed = null;
            if (key != null && key == HitTest(e.Location)) form.Activate(key);
        }

        protected override void Dispose(bool disposing)
        {
            // The theme is disposed only on an explicit Dispose, not when disposing is false.
            if (disposing && Theme != null) Theme.Dispose();
            base.Dispose(disposing);
        }
    }
}
