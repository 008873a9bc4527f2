/*
 * Downloads each entry of Globals.OutdatedFiles in turn, resumes partial files, and supports
 * pause, resume and cancel on exit. DownloadNext starts one BackgroundWorker per file. Its DoWork
 * runs ResumeDownload, which fills a .download file next to the target in ranged requests. Its
 * completion handler either pauses, on a cancel or an error, or swaps the finished file in and
 * calls DownloadNext for the next index. The worker thread reads the pause and exit flags through
 * a cancel callback, and gate guards the current request so AbortRequest can end a blocked read
 * from another thread. Begin resets the index and byte totals before a run.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    static class FileDownloader
    {
        /// <summary>
        /// Restarted when each file's work starts, so the speed shown covers only the current file.
        /// </summary>
        private static readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Position in Globals.OutdatedFiles. It advances only after a file has been swapped in, so
        /// resuming after a pause or error retries the same file.
        /// </summary>
        private static int currentIndex;
        /// <summary>
        /// Sizes of files finished in this run, added to Globals.CompleteSize for the overall
        /// progress.
        /// </summary>
        private static long completedDownloadBytes;
        /// <summary>
        /// Non-null while a file's worker runs; IsActive uses it to tell a running download from an
        /// idle one.
        /// </summary>
        private static BackgroundWorker worker;
        private static readonly object gate = new object();
        /// <summary>
        /// The request in flight is written by the worker thread and aborted from the UI thread, so
        /// both sides go through gate.
        /// </summary>
        private static HttpWebRequest request;
        /// <summary>
        /// Set when a pause is requested and cleared in the completion handler once the worker has
        /// actually stopped. It is volatile because the worker thread polls it.
        /// </summary>
        private static volatile bool pauseRequested;
        private static volatile bool stoppingForExit;
        public static bool IsPaused { get; private set; }
        public static bool IsPausePending { get { return pauseRequested; } }
        public static bool IsActive { get { return !stoppingForExit && (IsPaused || worker != null); } }
        /// <summary>
        /// A second toggle is refused while a pause is still pending, so a resume cannot start a
        /// new worker before the old one has finished.
        /// </summary>
        public static bool CanTogglePause { get { return IsActive && !pauseRequested; } }

        public static void TogglePause()
        {
            if (!CanTogglePause)
                return;

            // Resuming calls DownloadNext with the unchanged index, so the same file continues
            // from the bytes its .download file already holds.
            if (IsPaused)
            {
                IsPaused = false;
                Common.ChangeStatus("RESUMING");
                DownloadNext();
            }
            else
            {
                pauseRequested = true;
                Common.ChangeStatus("PAUSING");
                // Aborting makes a blocking GetResponse or Read fail at once, rather than waiting
                // for the next cancel check between buffers.
                AbortRequest();
            }
        }

        private static void AbortRequest()
        {
            lock (gate)
            {
                if (request != null)
                    request.Abort();
            }
        }

        public static void CancelForExit()
        {
            // The completion handler and DownloadNext check this flag and return without showing
            // anything or starting another file.
            stoppingForExit = true;
            pauseRequested = false;
            IsPaused = false;
            AbortRequest();
        }

        public static void Begin()
        {
            currentIndex = 0;
            completedDownloadBytes = 0;
            pauseRequested = false;
            stoppingForExit = false;
            IsPaused = false;
            DownloadNext();
        }

        private static void DownloadNext()
        {
            if (stoppingForExit)
                return;

            // Reached when every file is done or the list is empty; the status text tells the two
            // cases apart.
            if (currentIndex >= Globals.OutdatedFiles.Count)
            {
                Common.ChangeStatus(Globals.OutdatedFiles.Count == 0 ? "CHECKCOMPLETE" : "DOWNLOADCOMPLETE");
                Common.UpdateCompleteProgress(100);
                Common.UpdateCurrentProgress(100, 0);
                Common.UpdateTransferDetails(Globals.FullSize, Globals.FullSize, 0);
                Common.EnableStart();
                return;
            }

            Globals.PatchFile file = Globals.OutdatedFiles[currentIndex];
            Common.EnsureDirectoryWritable(Path.GetDirectoryName(file.FullName));

            // Bytes a partial file already holds; the speed counts only what this session fetches.
            long resumedBytes = File.Exists(file.FullName + ".download") ? new FileInfo(file.FullName + ".download").Length : 0;
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                try
                {
                    clock.Restart();
                    // The callback lets ResumeDownload stop between buffers on pause or exit.
                    // Progress goes through the worker so the handler below runs on the thread
                    // that started it.
                    ResumeDownload(file, Common.GetSafeDownloadUri(file.RelativeName), () => pauseRequested || stoppingForExit, delegate(long bytes) { ((BackgroundWorker)sender).ReportProgress(0, bytes); });
                }
                catch (OperationCanceledException)
                {
                    e.Cancel = true;
                }
            };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // Reports that arrive after a pause or exit request are dropped, so they do not
                // overwrite the PAUSING status.
                if (stoppingForExit || pauseRequested)
                    return;
                long currentBytes = (long)e.UserState;
                long totalBytes = Globals.CompleteSize + completedDownloadBytes + currentBytes;
                // Example: with 3 MB on disk at the start and 5 MB reached after 2 seconds, the
                // speed is 2 MB / 2 s = 1024 KB/s. The 0.01 s floor avoids dividing by zero right
                // after the clock restarts.
                double speed = Math.Max(0, currentBytes - resumedBytes) / Math.Max(0.01, clock.Elapsed.TotalSeconds) / 1024;
                Common.ChangeStatus("DOWNLOADFILE", file.RelativeName, Computer.ComputeDownloadSize(currentBytes).ToString("0.00") + " MB ", Computer.ComputeDownloadSize(file.Size).ToString("0.00") + " MB");
                Common.UpdateCompleteProgress(Computer.Compute(totalBytes));
                Common.UpdateCurrentProgress(file.Size == 0 ? 100 : currentBytes * 100 / file.Size, speed);
                Common.UpdateTransferDetails(totalBytes, Globals.FullSize, speed);
            };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                clock.Stop();
                ((BackgroundWorker)sender).Dispose();
                // Cleared before the checks below so that IsActive and CanTogglePause show no
                // worker running, which lets a resume start a new one.
                worker = null;
                if (stoppingForExit)
                    return;
                // This cancel came from the user's pause. The partial file stays, and IsPaused
                // lets TogglePause resume it.
                if (e.Cancelled && pauseRequested)
                {
                    pauseRequested = false;
                    IsPaused = true;
                    Common.ChangeStatus("PAUSED");
                    return;
                }
                // Any other failure that outlasts the retries in ResumeDownload also leaves the
                // download paused, so the user can resume from the partial file.
                if (e.Error != null || e.Cancelled)
                {
                    IsPaused = true;
                    Common.ChangeStatus("PAUSED");
                    MessageBox.Show(Texts.GetText("DOWNLOADERROR", file.RelativeName, e.Error == null ? "Megszakítva" : Common.GetDetailedExceptionMessage(e.Error)) + "\n\nA részleges letöltés megmaradt. A folytatás gombbal újrapróbálható.", "Patcher");
                    // Closed only after the message has read its HTTP code, to free the connection.
                    if (e.Error is WebException web && web.Response != null) web.Response.Close();
                    return;
                }
                try
                {
                    // Until this succeeds the index is not advanced, so a failed swap retries the
                    // same file on resume.
                    ReplaceDownloadedFile(file.FullName + ".download", file.FullName);
                }
                catch (Exception exception)
                {
                    IsPaused = true;
                    Common.ChangeStatus("PAUSED");
                    MessageBox.Show(exception.Message, "Patcher");
                    return;
                }
                // The identity file is removed only after the swap, since the move or replace has
                // already consumed the .download file.
                TryDelete(file.FullName + ".download.sha256");
                completedDownloadBytes += file.Size;
                currentIndex++;
                DownloadNext();
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Brings the .download file up to file.Size and returns only once its SHA-256 matches. It
        /// throws OperationCanceledException whenever cancel returns true, and rethrows a network
        /// or IO error after six failures in a row.
        /// </summary>
        internal static void ResumeDownload(Globals.PatchFile file, Uri uri, Func<bool> cancel, Action<long> progress)
        {
            Common.EnsureNoReparsePath(file.FullName);
            Common.EnsureNoReparsePath(file.FullName + ".download");
            Common.EnsureNoReparsePath(file.FullName + ".download.sha256");
            string temporary = file.FullName + ".download";
            string identityName = temporary + ".sha256";
            string identity = file.Sha256 + "|" + file.Size;
            // The identity ties the partial file to the expected hash and size. If the entry
            // changed, or the partial file is missing or longer than expected, the file is emptied
            // and the new identity written.
            if (!File.Exists(identityName) || File.ReadAllText(identityName) != identity || !File.Exists(temporary) || new FileInfo(temporary).Length > file.Size)
            {
                using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                File.WriteAllText(identityName, identity);
            }
            int attempts = 0, hashAttempts = 0;
            long lastReported = 0;
            while (true)
            {
                if (cancel()) throw new OperationCanceledException();
                long offset = new FileInfo(temporary).Length;
                // A complete file is hashed. On the first mismatch it is emptied and downloaded
                // again; on the second the loop ends and the SHA-256 error below is thrown.
                if (offset == file.Size)
                {
                    if (string.Equals(Common.ComputeSha256(temporary), file.Sha256, StringComparison.OrdinalIgnoreCase)) return;
                    if (++hashAttempts > 1) break;
                    using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                    continue;
                }
                /* Kisebb darabokban kérünk, hogy gyenge internetnél vagy gateway-time-outnál ne kelljen visszaesni a fájl elejére. */
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(uri);
                http.Timeout = 60000; http.ReadWriteTimeout = 45000; http.UserAgent = "PriviVex-Patcher/2.0"; http.AutomaticDecompression = DecompressionMethods.None; http.AllowAutoRedirect = false;
                http.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                // Each round requests at most 8 MiB. From offset 0 of a 20 MiB file the range is 0
                // to 8388607, and the last round ends at file.Size - 1.
                http.AddRange(offset, Math.Min(file.Size - 1, offset + 8 * 1024 * 1024 - 1));
                // Publishing the request under gate and then rechecking cancel covers a pause that
                // arrives after the check at the loop top but before AbortRequest could see this
                // request.
                lock (gate)
                {
                    request = http;
                    if (cancel()) http.Abort();
                }
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                    {
                        long expectedOffset = offset;
                        long expectedEnd;
                        // A 206 must report exactly the requested start and the full size. A 200
                        // means the server ignored the range and is sending the whole file, so
                        // writing restarts from zero.
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                            expectedEnd = ValidateRange(response.Headers["Content-Range"], offset, file.Size);
                        else if (response.StatusCode == HttpStatusCode.OK)
                        {
                            expectedOffset = 0;
                            expectedEnd = file.Size - 1;
                        }
                        else throw new WebException("HTTP " + ((int)response.StatusCode).ToString());
                        // Append mode continues the partial file, while Create truncates it for a
                        // full-file 200 response.
                        using (Stream stream = response.GetResponseStream())
                        using (FileStream output = new FileStream(temporary, expectedOffset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read))
                        {
                            byte[] buffer = new byte[256 * 1024];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (cancel()) throw new OperationCanceledException();
                                // Bytes past the range end are rejected, so the file never grows
                                // beyond what the response promised.
                                if (expectedOffset + read > expectedEnd + 1)
                                    throw new InvalidDataException("Túl nagy HTTP válasz.");
                                output.Write(buffer, 0, read);
                                expectedOffset += read;
                                // Masking the sign bit keeps the tick count non-negative after it
                                // wraps. Progress is then reported about every 200 ms, plus once
                                // after each full range.
                                long now = Environment.TickCount & int.MaxValue;
                                if (Math.Abs(now - lastReported) >= 200) { progress(expectedOffset); lastReported = now; }
                            }
                            // Flush(true) also flushes operating system buffers to disk before the
                            // next round reads the file length.
                            output.Flush(true);
                        }
                        // A short response is raised as an IOException, so it is retried from the
                        // new file length rather than failing the file.
                        if (expectedOffset != expectedEnd + 1)
                            throw new IOException("Hiányos HTTP válasz; folytatás új kapcsolaton.");
                        // A complete range resets the retry count, so only consecutive failures
                        // count toward the limit.
                        attempts = 0;
                        progress(expectedOffset);
                    }
                }
                catch (Exception exception)
                {
                    if (cancel()) throw new OperationCanceledException();
                    // Only network and IO errors are retried. Anything else, such as a bad
                    // Content-Range, propagates at once.
                    if (!(exception is WebException) && !(exception is IOException))
                        throw;
                    if (++attempts > 5)
                        throw;
                    // An error status's response keeps its pooled connection until it is closed.
                    if (exception is WebException web && web.Response != null) web.Response.Close();
                    // Backs off in 100 ms steps: 10 steps (about 1 s) after the first failure, 80
                    // after the fourth, and a cap of 100 (about 10 s) from the fifth. Cancel is
                    // checked at each step.
                    for (int waitedMilliseconds = 0; waitedMilliseconds < Math.Min(100, 5 * (1 << attempts)); waitedMilliseconds++)
                    {
                        if (cancel()) throw new OperationCanceledException();
                        System.Threading.Thread.Sleep(100);
                    }
                }
                finally { lock (gate) { if (request == http) request = null; } }
            }
            // Reached only through the break after a second hash mismatch.
            throw new InvalidDataException("SHA-256 ellenőrzési hiba: " + file.RelativeName);
        }

        /// <summary>
        /// Parses a header such as "bytes 0-8388607/20971520" and returns its end. The start must
        /// equal offset, the total must equal size, and the end must lie between start and size -
        /// 1; otherwise it throws InvalidDataException.
        /// </summary>
        internal static long ValidateRange(string header, long offset, long size)
        {
            if (header == null || !header.StartsWith("bytes "))
                throw new InvalidDataException("Hiányzó Content-Range.");
            string[] parts = header.Substring(6).Split(new char[] { '-', '/' });
            long start, end, total;
            if (parts.Length != 3 || !long.TryParse(parts[0], out start) || !long.TryParse(parts[1], out end) || !long.TryParse(parts[2], out total) || start != offset || total != size || end < start || end >= size)
                throw new InvalidDataException("Hibás Content-Range.");
            return end;
        }

        /// <summary>
        /// Moves source onto destination. An existing destination is replaced through a timestamped
        /// backup, with its read-only flag lifted first and restored if the replace fails.
        /// </summary>
        internal static void ReplaceDownloadedFile(string source, string destination)
        {
            Common.EnsureNoReparsePath(source);
            Common.EnsureNoReparsePath(destination);
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                return;
            }

            string backup = destination + ".patcher-backup-" + DateTime.UtcNow.Ticks;
            FileAttributes attributes = File.GetAttributes(destination);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
            try
            {
                File.Replace(source, destination, backup, true);
            }
            catch
            {
                if (File.Exists(destination))
                    File.SetAttributes(destination, attributes);
                throw;
            }
            // A backup left behind because it could not be deleted does not fail the download.
            TryDelete(backup);
        }

        /// <summary>
        /// Swallows any error, so cleanup never fails the caller.
        /// </summary>
        private static void TryDelete(string name)
        {
            try { if (File.Exists(name)) File.Delete(name); }
            catch { }
        }

    }
}
