using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Patcher.Source_files;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// The window: pages, enabled actions, the canvas's clicks and the language switch.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Presses at one design point and releases at another, as the mouse does on the canvas.
        /// </summary>
        static void Click(pForm form, int pressX, int pressY, int releaseX, int releaseY)
        {
            Mouse(form.View, "OnMouseDown", pressX, pressY);
            Mouse(form.View, "OnMouseUp", releaseX, releaseY);
        }

        static void Mouse(Control view, string handler, int x, int y)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, (x * view.Width + 1671) / 1672, (y * view.Height + 940) / 941, 0);
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { e });
        }

        [Fact]
        public void PagesChangeThroughActivateAndCanvasClicks()
        {
            using (var form = new pForm(true))
            {
                form.Activate("settings");
                Assert.Equal("settings", form.View.Page);
                Assert.Contains("verify", form.View.Actions());
                form.Activate("bottom_settings");
                Assert.Equal("home", form.View.Page);
                form.Activate("support");
                Assert.Contains("discord", form.View.Actions());
                Assert.DoesNotContain("verify", form.View.Actions());
                form.Activate("support_back");
                Assert.Equal("home", form.View.Page);

                // The settings tab, then a press on it released over the support tab.
                Click(form, 718, 83, 718, 83);
                Assert.Equal("settings", form.View.Page);
                Click(form, 718, 83, 874, 83);
                Assert.Equal("settings", form.View.Page);
                // The back button exists only on the settings page.
                Click(form, 490, 500, 490, 500);
                Assert.Equal("home", form.View.Page);
                Click(form, 490, 500, 490, 500);
                Assert.Equal("home", form.View.Page);
                // A press on the slider sets the volume from its x position.
                Click(form, 1071 + 243 / 2, 97, 1071 + 243 / 2, 97);
                Assert.InRange(form.Music.Volume, 48, 52);
            }
        }

        [Fact]
        public void DisabledActionsAreIgnored()
        {
            using (var form = new pForm(true))
            {
                form.Start.Enabled = false;
                form.Status.Text = "";
                form.Activate("start");
                Assert.Equal("", form.Status.Text);
                form.Start.Enabled = true;
                form.Activate("start");
                Assert.Equal(form.View.Theme.T("preview_action"), form.Status.Text);
                Assert.True(form.View.EnabledAction("pause"));
            }
            // Outside preview, pause follows the downloader, which is idle here.
            using (var form = new pForm())
                Assert.False(form.View.EnabledAction("pause"));
        }

        /// <summary>
        /// The start button's label as the canvas draws it, in PNG bytes.
        /// </summary>
        static byte[] StartLabel(pForm form)
        {
            using (Bitmap image = form.View.RenderPreview(Controls.HarborTheme.DesignWidth))
            using (Bitmap label = image.Clone(form.View.Theme.R("start_label"), image.PixelFormat))
            using (var png = new MemoryStream())
            {
                label.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void FlagsSwitchLanguageRedrawTheStatusAndSaveTheChoice()
        {
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R2Patcher", "language.cfg");
            using (var form = new pForm())
            {
                try
                {
                    Common.ChangeStatus("CHECKCOMPLETE");
                    Common.EnableStart();
                    form.Activate("en");
                    Assert.Equal("The game is up to date.", form.Status.Text);
                    // The start label follows the switch as if the check had just finished in English.
                    byte[] shown = StartLabel(form);
                    Common.EnableStart();
                    Assert.Equal(StartLabel(form), shown);
                    Assert.Equal("START", form.View.Theme.T("start"));
                    Assert.Equal("en", File.ReadAllText(saved));
                    Texts.SetTemporaryLanguage(PatcherLanguage.Hungarian);
                    Assert.Equal("Ellenőrzés: pack/a.bin", Texts.GetText("CHECKFILE", "pack/a.bin"));
                    Assert.Equal("en", File.ReadAllText(saved));
                    form.Activate("hu");
                    Assert.Equal("A játék naprakész.", form.Status.Text);
                    Assert.Equal("hu", File.ReadAllText(saved));
                }
                finally
                {
                    Texts.SetLanguage(PatcherLanguage.Hungarian);
                }
            }
        }
    }
}
