/*
 * Runs whole update cycles against the patch server, using the test output folder as the game
 * folder and a form that is never shown. Update resets the shared patch state, starts the network
 * check and pumps messages until the status reads checked or downloaded. Tests then delete,
 * truncate, pause or edit files and check that a new run, a range resume, pause and resume, or
 * verify restores each file to its listed SHA-256. Dispose disposes the form and resets the static
 * state, because Globals and the downloader state are shared across tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Patcher.Source_files;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// Update, download, pause and verify against the patch server stand-in (stubs/setup). The
    /// game folder is the test's own output folder.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        // Not shown, so nothing starts by itself; the tests start what HandleShown would.
        readonly pForm form = new pForm();

        public void Dispose()
        {
            form.Dispose();
            Common.ResetPatchState();
        }

        /// <summary>
        /// Pumps messages until the condition holds; fails after the timeout.
        /// </summary>
        internal static void Until(Func<bool> condition, int seconds = 120)
        {
            // The condition is tested before each wait, so one that already holds returns at once.
            // Otherwise messages are pumped, it sleeps 20 ms, and the test fails once the elapsed
            // time reaches the limit.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        bool Says(string key)
        {
            // Compares against the template with no arguments, so only fixed messages such as
            // CHECKCOMPLETE can match.
            return form.Status.Text == Texts.GetText(key);
        }

        bool Done()
        {
            // Either final message ends a run: CHECKCOMPLETE when nothing was outdated,
            // DOWNLOADCOMPLETE after downloading.
            return Says("CHECKCOMPLETE") || Says("DOWNLOADCOMPLETE");
        }

        /// <summary>
        /// The check that runs once the window shows, through to the end of the downloads.
        /// </summary>
        void Update()
        {
            // Resetting first keeps an earlier run's sizes and outdated files from being added to.
            Common.ResetPatchState();
            Networking.CheckNetwork();
            Until(Done);
        }

        static Globals.PatchFile Listed(string name)
        {
            // Single throws if the name is missing or listed twice.
            return Globals.Files.Single(file => file.RelativeName == name);
        }

        static bool Intact(Globals.PatchFile file)
        {
            // Compares the hash only; the size is not checked here.
            return File.Exists(file.FullName) && Common.ComputeSha256(file.FullName) == file.Sha256;
        }

        [Fact]
        public void UpdateDownloadsWhatIsMissingAndThenFindsNothingOutdated()
        {
            // The first run brings the folder up to date, so the deletions below are the only
            // differences.
            Update();
            foreach (string name in new[] { "version.txt", "pack/items.txt", "pack/maps/harbor.txt", "pack/maps/winter map.txt" })
                File.Delete(Listed(name).FullName);
            Update();
            Assert.True(Says("DOWNLOADCOMPLETE"));
            // After the second run, every listed file except the patcher's own image must match
            // its hash.
            Assert.All(Globals.Files.Where(file => file.RelativeName != "Patcher.exe"), file => Assert.True(Intact(file), file.RelativeName));
            // The patcher's own executable is listed but never downloaded.
            Assert.False(Intact(Listed("Patcher.exe")));
            Update();
            Assert.True(Says("CHECKCOMPLETE"));
            Assert.True(form.Start.Enabled && form.Verify.Enabled);
            // The third run finds everything current, so progress reads 100 and start and verify
            // are enabled.
            Assert.Equal(100, form.completeProgress.Value);
        }

        [Fact]
        public void PartialDownloadIsResumedByRange()
        {
            Update();
            Globals.PatchFile file = Listed("pack/big/world.bin");
            string partial = file.FullName + ".download";
            // Keeps all but the last 256 KiB of the complete file as the partial download. The
            // side file holds hash and size in hash|size form.
            long kept = file.Size - 256 * 1024;
            using (var source = File.OpenRead(file.FullName))
            using (var target = File.Create(partial))
            {
                var buffer = new byte[kept];
                source.Read(buffer, 0, buffer.Length);
                target.Write(buffer, 0, buffer.Length);
            }
            File.WriteAllText(partial + ".sha256", file.Sha256 + "|" + file.Size);
            try
            {
                long first = -1;
                // The callback records only the first byte count reported. A count above kept
                // shows the transfer continued from the partial file rather than from zero.
                FileDownloader.ResumeDownload(file, Common.GetSafeDownloadUri(file.RelativeName), () => false, bytes => { if (first < 0) first = bytes; });
                Assert.True(first > kept, "Fetched again from " + first);
                Assert.Equal(file.Sha256, Common.ComputeSha256(partial));
            }
            finally
            {
                File.Delete(partial);
                File.Delete(partial + ".sha256");
            }
        }

        [Fact]
        public void PauseKeepsThePartialFileAndResumeFinishesIt()
        {
            Update();
            Globals.PatchFile file = Listed("pack/big/world.bin");
            string partial = file.FullName + ".download";
            File.Delete(file.FullName);
            Common.ResetPatchState();
            Networking.CheckNetwork();
            // Waits until more than 1 MiB has arrived and pausing is allowed, so the pause lands
            // mid-transfer.
            Until(() => File.Exists(partial) && new FileInfo(partial).Length > 1024 * 1024 && FileDownloader.CanTogglePause);
            form.Activate("pause");
            Until(() => FileDownloader.IsPaused);
            Assert.True(Says("PAUSED"));
            long paused = new FileInfo(partial).Length;
            // Waits 1.5 seconds to confirm that the paused file stops growing.
            Thread.Sleep(1500);
            Assert.Equal(paused, new FileInfo(partial).Length);
            Assert.True(paused < file.Size);
            form.Activate("pause");
            Until(Done);
            Assert.True(Says("DOWNLOADCOMPLETE"));
            Assert.True(Intact(file));
            // The partial file is gone once the download completes.
            Assert.False(File.Exists(partial));
        }

        [Fact]
        public void VerifyReplacesAChangedFile()
        {
            Update();
            Globals.PatchFile file = Listed("version.txt");
            // The new content no longer matches the listed hash, so verify must find the file
            // outdated.
            File.WriteAllText(file.FullName, "changed");
            form.Activate("verify");
            Until(Done);
            Assert.True(Says("DOWNLOADCOMPLETE"));
            Assert.True(Intact(Listed("version.txt")));
        }
    }
}
