using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Fetches and parses the patch list, then checks every listed file by size and SHA-256 on a
    /// BackgroundWorker. FileDownloader takes over the files found outdated.
    /// </summary>
    static class ListDownloader
    {
        /// <summary>
        /// The longest patch list accepted, in characters.
        /// </summary>
        internal const int MaximumLength = 4 * 1024 * 1024;

        /// <summary>
        /// All or nothing: on any failure Globals.Files is cleared again before the exception goes
        /// on, so no rows of a rejected list are kept.
        /// </summary>
        public static void ParseManifest(string text)
        {
            Globals.Files.Clear();
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    throw new InvalidDataException("Üres patchlista.");
                if (text.Length > MaximumLength)
                    throw new InvalidDataException("Túl nagy patchlista.");
                string[] lines = text.Split('\n');
                for (int index = 0; index < lines.Length; index++)
                    ListProcessor.AddFile(lines[index], index + 1);
                if (Globals.Files.Count == 0)
                    throw new InvalidDataException("A patchlista nem tartalmaz fájlt.");
            }
            catch
            {
                Globals.Files.Clear();
                throw;
            }
        }

        public static void DownloadList()
        {
            Common.ChangeStatus("LISTDOWNLOAD");

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += BackgroundWorkerDoWork;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                Common.ChangeStatus("CHECKFILE", (string)e.UserState);
                Common.UpdateCompleteProgress(e.ProgressPercentage);
            };
            worker.RunWorkerCompleted += BackgroundWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // One character more than the parser allows is read, so an overlong list is still
            // rejected without reading all of it.
            char[] buffer = new char[MaximumLength + 1];
            int length = 0, read;
            using (HttpWebResponse response = Networking.OpenPatchList())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                while (length < buffer.Length && (read = reader.Read(buffer, length, buffer.Length - length)) > 0)
                    length += read;
            ParseManifest(new string(buffer, 0, length));

            for (int index = 0; index < Globals.Files.Count; index++)
            {
                Globals.PatchFile file = Globals.Files[index];
                ((BackgroundWorker)sender).ReportProgress(index * 100 / Globals.Files.Count, file.RelativeName);
                // The running patcher is never replaced by a listed file.
                if (LauncherIdentity.IsOwnImage(file.FullName))
                    continue;
                Globals.FullSize += file.Size;
                if (File.Exists(file.FullName) && new FileInfo(file.FullName).Length == file.Size && Common.ComputeSha256(file.FullName) == file.Sha256)
                    Globals.CompleteSize += file.Size;
                else
                    Globals.OutdatedFiles.Add(file);
            }
        }

        private static void BackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ((BackgroundWorker)sender).Dispose();
            if (e.Error != null)
            {
                MessageBox.Show(Texts.GetText("LISTERROR", Common.GetDetailedExceptionMessage(e.Error)), "Patcher");
                Application.Exit();
                return;
            }
            FileDownloader.Begin();
        }
    }
}
