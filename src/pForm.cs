/*
 * Borderless main window. It holds the UI state objects that a HarborCanvas reads to draw the
 * whole interface. Each UiState gets a publish callback that increments revision, and a 100 ms
 * timer invalidates the canvas only when revision has changed since the last tick. The same timer
 * drives the music and, at the configured interval, the server status refresh, whose snapshot
 * counts as current for 120 seconds. Activate maps action keys coming from the canvas to page,
 * language, music and pause changes; in normal mode it also starts the game, runs a verification
 * or opens external targets, while preview mode only shows a notice for those. Preview mode fills
 * in sample values and skips music start, the network check and the status service.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Patcher.Controls;
using Patcher.Source_files;

namespace Patcher
{
    public sealed class pForm : Form
    {
        /// <summary>
        /// These are written from Common and other code and read by the canvas; every write bumps
        /// revision through the publish callback.
        /// </summary>
        public readonly UiState Status, completeProgress, currentProgress, completeProgressText, currentProgressText;
        public readonly UiState DownloadedValue, SpeedValue, EtaValue, Start, Config, Verify;
        internal readonly HarborCanvas View;
        readonly PatcherOptions options;
        internal readonly PatcherMusic Music;
        readonly Timer refreshTimer;
        readonly ServerStatusService statusService;
        ServerSnapshot snapshot;
        int revision;
        Point dragMouse, dragWindow; bool previewPaused;
        internal bool IsDragging { get; private set; }
        internal bool PreviewMode { get; private set; }

        /// <summary>
        /// In preview, pause only flips a local flag and never touches the downloader.
        /// </summary>
        internal bool Paused => PreviewMode ? previewPaused : FileDownloader.IsPaused;
        /// <summary>
        /// Null means unknown: there is no snapshot yet, or the last one is more than 120 seconds
        /// old.
        /// </summary>
        internal bool? ServerOnline => FreshSnapshot() ? snapshot.Online : (bool?)null;
        internal int? PlayerCount => FreshSnapshot() ? snapshot.Players : (int?)null;
        internal WorldSnapshot WorldStatus(bool old) => FreshSnapshot() ? (old ? snapshot.OldPirates : snapshot.NewPirates) : null;
        internal void SetPreviewSnapshot(ServerSnapshot value)
        {
            // Outside preview, snapshots come only from the status service.
            if (!PreviewMode) throw new InvalidOperationException();
            snapshot = value;
        }
        bool FreshSnapshot() => snapshot != null && (DateTime.UtcNow - snapshot.ReceivedUtc).TotalSeconds <= 120;

        DateTime nextStatus = DateTime.MinValue;
        int lastRevision = -1;

        public pForm() : this(false) { }
        public pForm(bool preview)
        {
            PreviewMode = preview;
            options = PatcherOptions.Load();
            // The increment is atomic, so concurrent writers cannot lose a change.
            Action publish = () => System.Threading.Interlocked.Increment(ref revision);
            Status = new UiState(publish); completeProgress = new UiState(publish); currentProgress = new UiState(publish);
            completeProgressText = new UiState(publish); currentProgressText = new UiState(publish);
            DownloadedValue = new UiState(publish); SpeedValue = new UiState(publish); EtaValue = new UiState(publish);
            Start = new UiState(publish); Config = new UiState(publish); Verify = new UiState(publish);
            AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            MaximizeBox = false; Text = "R2 — PriviVex | BelraNo"; SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Takes the smallest of the configured width ratio and the ratios that fit the working
            // area with 24 and 32 px margins, with a floor of 0.35. For example, a configured
            // width of half the design width on a large screen gives a window at half the design
            // size.
            float scale = Math.Min(options.WindowWidth / (float)HarborTheme.DesignWidth, Math.Min((area.Width - 24) / (float)HarborTheme.DesignWidth, (area.Height - 32) / (float)HarborTheme.DesignHeight));
            scale = Math.Max(0.35f, scale);
            ClientSize = new Size((int)Math.Round(HarborTheme.DesignWidth * scale), (int)Math.Round(HarborTheme.DesignHeight * scale));
            // Centers the window on the screen that currently holds the cursor.
            Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
            View = new HarborCanvas(this)
            {
                Dock = DockStyle.Fill
            };
            // Globals.pForm is set here, so the ChangeStatus call below already updates this form.
            Controls.Add(View); Globals.pForm = this;
            DownloadedValue.Text = "—"; SpeedValue.Text = "—"; EtaValue.Text = "—";
            Common.ChangeStatus("CONNECTING");
            if (preview)
            {
                completeProgress.Value = 68; DownloadedValue.Text = "4.32 GB / 6.28 GB";
                SpeedValue.Text = "24.6 MB/s"; EtaValue.Text = "00:01:32";
                Start.Enabled = true; Config.Enabled = true; Verify.Enabled = true;
            }
            Music = new PatcherMusic(preview);
            // A failed refresh keeps the last status, which turns unknown once it is 120 s old.
            if (!preview) statusService = new ServerStatusService(options.ServerStatusUrl, value => { if (value != null) snapshot = value; View.Invalidate(); });
            refreshTimer = new Timer { Interval = 100 };
            refreshTimer.Tick += delegate {
                // Revision is read once, so the comparison and the stored value are the same
                // number.
                int current = revision;
                if (current != lastRevision) { lastRevision = current; View.Invalidate(); }
                Music.Tick();
                // The music area is redrawn on every tick outside preview, whatever the revision.
                if (!PreviewMode) View.Invalidate(View.MusicRectangle);
                // nextStatus starts at MinValue, so the first tick requests a status refresh at
                // once.
                if (statusService != null && DateTime.UtcNow >= nextStatus) { nextStatus = DateTime.UtcNow.AddSeconds(options.StatusRefreshSeconds); statusService.Refresh(); }
            };
            refreshTimer.Start();
            Shown += HandleShown; FormClosing += HandleClosing;
        }

        void HandleShown(object sender, EventArgs e)
        {
            View.Focus();
            if (PreviewMode) return;
            Music.Start();
            // If the game is already running, no network check is made and the buttons are enabled
            // straight away.
            if (Common.IsGameRunning()) { Common.ChangeStatus("GAME_RUNNING"); Common.EnableStart(); }
            else Networking.CheckNetwork();
        }

        void HandleClosing(object sender, FormClosingEventArgs e)
        {
            // While a download is active, closing asks first with No as the default. Answering
            // anything but Yes cancels the close; Yes cancels the download before the form closes.
            if (!PreviewMode && FileDownloader.IsActive)
            {
                if (MessageBox.Show(View.Theme.T("close_confirm"), View.Theme.T("close_title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { e.Cancel = true; return; }
                FileDownloader.CancelForExit();
            }
        }
        /// <summary>
        /// Dragging keeps the start points. A window at (100,100) whose cursor has moved 30 px
        /// right is placed at (130,100).
        /// </summary>
        internal void BeginDrag() { IsDragging = true; dragMouse = Cursor.Position; dragWindow = Location; }
        internal void DragToCursor() { if (IsDragging) Location = new Point(dragWindow.X + Cursor.Position.X - dragMouse.X, dragWindow.Y + Cursor.Position.Y - dragMouse.Y); }
        internal void EndDrag() { IsDragging = false; }

        internal void Activate(string key)
        {
            // The canvas decides whether an action is currently enabled; a disabled key does
            // nothing.
            if (!View.EnabledAction(key)) return;
            switch (key)
            {
                case "back": case "home": case "support_back": View.ChangePage("home"); break;
                // The settings keys toggle between the settings page and home.
                case "settings": case "bottom_settings": View.ChangePage(View.Page == "settings" ? "home" : "settings"); break;
                case "support": View.ChangePage("support"); break;
                case "hu": SetLanguage(PatcherLanguage.Hungarian); break;
                case "en": SetLanguage(PatcherLanguage.English); break;
                case "minimize": WindowState = FormWindowState.Minimized; break;
                case "close": Close(); break;
                case "music_toggle": Music.Toggle(); View.Invalidate(); break;
                // Volume changes in steps of 5, and the canvas is invalidated so the new level
                // shows.
                case "music_down": Music.SetVolume(Music.Volume - 5); View.Invalidate(); break;
                case "music_up": Music.SetVolume(Music.Volume + 5); View.Invalidate(); break;
                case "pause":
                    if (PreviewMode) { previewPaused = !previewPaused; View.Invalidate(); }
                    else { FileDownloader.TogglePause(); View.Invalidate(); }
                    break;
                default:
                    if (PreviewMode) { Status.Text = View.Theme.T("preview_action"); break; }
                    switch (key)
                    {
                        case "start": Starter.Start(); break;
                        case "config": Starter.Config(); break;
                        case "folder": Open(Globals.BaseDirectory); break;
                        case "verify":
                            // Verification is refused while the game runs, and the return skips
                            // the reset below.
                            if (Common.IsGameRunning()) { MessageBox.Show(Texts.GetText("GAME_RUNNING"), "R2 Patcher"); return; }
                            // The buttons are disabled, the transfer fields, state and progress
                            // are cleared, and the view returns home before a fresh network check.
                            Start.Enabled = false; Config.Enabled = false; Verify.Enabled = false;
                            DownloadedValue.Text = "—"; SpeedValue.Text = "—"; EtaValue.Text = "—";
                            Common.ResetPatchState();
                            Common.UpdateCompleteProgress(0);
                            View.ChangePage("home");
                            Networking.CheckNetwork();
                            break;
                        case "help": Open("https://alvavex.hu/?p=support"); break;
                        case "news": Open("https://alvavex.hu/?p=gallery#r2-patch-20261007"); break;
                        case "discord": Open("https://discord.gg/INVITE_CODE"); break;
                        case "account": Open("https://alvavex.hu/?p=login"); break;
                        case "register": Open("https://alvavex.hu/?p=register"); break;
                    }
                    break;
            }
        }

        void SetLanguage(PatcherLanguage language)
        {
            Texts.SetLanguage(language);
            // Only outside preview are the status texts rebuilt, because in preview they hold
            // sample values.
            if (!PreviewMode) Common.RefreshLocalizedText();
            View.Invalidate();
        }
        static void Open(string target)
        {
            // UseShellExecute lets the same call open a folder or a web address with the system's
            // default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(Texts.GetText("URLERROR", ex.Message), "R2 Patcher"); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (refreshTimer != null) refreshTimer.Dispose();
                if (Music != null) Music.Dispose();
                if (statusService != null) statusService.Dispose();
                // Clears the global only if it still points to this form, so a newer form's
                // reference is kept.
                if (ReferenceEquals(Globals.pForm, this)) Globals.pForm = null;
            }
            base.Dispose(disposing);
        }
    }
}
