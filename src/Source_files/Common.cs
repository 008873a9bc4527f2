/*
 * Shared helpers for the patcher: status and progress updates, checks on file names coming from
 * the patch list, hashing, a write probe, game-process detection and a state reset. The update
 * methods always store their values in static fields but only write to Globals.pForm when a form
 * exists. RefreshLocalizedText can therefore redraw every text from those fields after a language
 * change. Local paths go through NormalizeRelativePath, a prefix check against
 * Globals.BaseDirectory and EnsureNoReparsePath in turn. Download addresses go through the same
 * normalization and are then pinned to the patch root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Patcher.Source_files
{
    internal static class Common
    {
        static long lastCompleteProgress;
        static long lastCurrentProgress;
        static double lastCurrentSpeed;
        /// <summary>
        /// Status shown until the first ChangeStatus call, and the key RefreshLocalizedText falls
        /// back to.
        /// </summary>
        static string lastStatusKey = "CONNECTING";
        static object[] lastStatusArguments = new object[0];
        /// <summary>
        /// -1 means no transfer details have been reported yet, and RefreshLocalizedText skips the
        /// transfer line until a real value arrives.
        /// </summary>
        static long lastDownloadedBytes = -1L;
        static long lastTotalBytes;
        static double lastTransferSpeed;

        public static void ChangeStatus(string key, params string[] arguments)
        {
            lastStatusKey = key;
            // Arguments are stored as object[] for Texts.GetText, and a null array becomes an
            // empty one so a later refresh does not fail.
            lastStatusArguments = arguments == null ? new object[0] : arguments.Cast<object>().ToArray();
            if (Globals.pForm != null)
                Globals.pForm.Status.Text = Texts.GetText(key, lastStatusArguments);
        }

        public static void UpdateCompleteProgress(long value)
        {
            // Values outside 0..100 are dropped completely, neither stored nor shown, so 101
            // leaves the previous percentage in place.
            if (value >= 0 && value <= 100)
            {
                lastCompleteProgress = value;
                if (Globals.pForm != null) Globals.pForm.completeProgress.Value = Convert.ToInt32(value);
                if (Globals.pForm != null) Globals.pForm.completeProgressText.Text = Texts.GetText("COMPLETEPROGRESS", value);
            }
        }

        public static void UpdateCurrentProgress(long value, double speed)
        {
            if (value >= 0 && value <= 100)
            {
                lastCurrentProgress = value;
                lastCurrentSpeed = speed;
                if (Globals.pForm != null) Globals.pForm.currentProgress.Value = Convert.ToInt32(value);
                if (Globals.pForm != null) Globals.pForm.currentProgress.Visible = false;
                if (Globals.pForm != null) Globals.pForm.currentProgressText.Visible = false;
                if (Globals.pForm != null) Globals.pForm.currentProgressText.Text = Texts.GetText("CURRENTPROGRESS", value, speed.ToString("0.00"));
                if (Globals.pForm != null) Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(speed);
            }
        }

        public static void UpdateTransferDetails(long downloadedBytes, long totalBytes, double speedKilobytesPerSecond)
        {
            lastDownloadedBytes = downloadedBytes;
            lastTotalBytes = totalBytes;
            lastTransferSpeed = speedKilobytesPerSecond;
            if (Globals.pForm == null) return;
            Globals.pForm.DownloadedValue.Text = Computer.FormatBytes(downloadedBytes) + " / " + Computer.FormatBytes(totalBytes);
            Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(speedKilobytesPerSecond);
            if (speedKilobytesPerSecond <= 0 || totalBytes <= downloadedBytes)
            {
                // Traced cases: total 0 shows "—"; speed 0 with 10 of 20 bytes done shows "—"; 20
                // of 20 bytes done shows a zero-seconds text in the current language.
                Globals.pForm.EtaValue.Text = totalBytes <= 0 || downloadedBytes < totalBytes ? "—" : (Texts.CurrentLanguage == PatcherLanguage.English ? "0 sec" : "0 mp");
                return;
            }
            // Speed arrives in KB/s. For example, 1024 KB/s is 1,048,576 B/s, so 10,485,760 bytes
            // left gives 10 seconds.
            double bytesPerSecond = speedKilobytesPerSecond * 1024d;
            double seconds = (totalBytes - downloadedBytes) / bytesPerSecond;
            Globals.pForm.EtaValue.Text = Computer.FormatRemainingTime(seconds);
        }

        public static void RefreshLocalizedText()
        {
            if (Globals.pForm == null) return;
            Globals.pForm.Status.Text = Texts.GetText(lastStatusKey, lastStatusArguments);
            Globals.pForm.completeProgressText.Text = Texts.GetText("COMPLETEPROGRESS", lastCompleteProgress);
            Globals.pForm.currentProgressText.Text = Texts.GetText("CURRENTPROGRESS", lastCurrentProgress, lastCurrentSpeed.ToString("0.00"));
            Globals.pForm.SpeedValue.Text = Computer.FormatDownloadSpeed(lastCurrentSpeed);
            // Only replays transfer details once a real download has reported them, because of the
            // -1 marker.
            if (lastDownloadedBytes >= 0)
                UpdateTransferDetails(lastDownloadedBytes, lastTotalBytes, lastTransferSpeed);
        }

        /// <summary>
        /// Reads the file sequentially with a 1 MiB buffer and returns the hash as 64 lowercase hex
        /// characters with the dashes removed.
        /// </summary>
        public static string ComputeSha256(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Csak relatív, mappán belüli, Windows-kompatibilis útvonalakat enged.
        /// A szerver által listába tett névből így nem lehet mappán kívüli fájlt módosítani vagy törölni.
        /// </summary>
        public static string NormalizeRelativePath(string relativeName)
        {
            if (string.IsNullOrWhiteSpace(relativeName))
                throw new InvalidDataException("Üres fájlnév található a patchlistában.");
            // Backslashes become forward slashes, so both separators are accepted, and the
            // returned form always uses '/'.
            string normalized = relativeName.Trim().Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.StartsWith("//", StringComparison.Ordinal) || normalized.Contains(":"))
                throw new InvalidDataException("Nem engedélyezett fájlútvonal: " + relativeName);
            // The limit applies to the whole normalized string after trimming.
            if (normalized.Length > 240)
                throw new InvalidDataException("Túl hosszú fájlútvonal.");
            foreach (string component in normalized.Split('/'))
            {
                // An empty component also catches doubled, leading or trailing slashes. Components
                // that are "." or "..", that end in a dot or a space, or that contain invalid or
                // control characters are rejected.
                if (component.Length == 0 || component == "." || component == ".." || component.EndsWith(".") || component.EndsWith(" ") ||
                    component.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || component.Any(c => c < 32 || c == 127))
                    throw new InvalidDataException("Nem biztonságos útvonalelem.");
                // Only the text before the first dot is compared, so "nul.txt" and "LPT5.log" are
                // rejected while "CONSOLE" passes; any digit after COM or LPT counts, including 0.
                string device = component.Split('.')[0].ToUpperInvariant();
                if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" ||
                    (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && device[3] >= '0' && device[3] <= '9'))
                    throw new InvalidDataException("Fenntartott Windows-fájlnév.");
            }
            return normalized;
        }

        public static string GetSafeLocalPath(string relativeName)
        {
            string relative = NormalizeRelativePath(relativeName).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath resolves the combined path before it is compared with the root.
            String full = Path.GetFullPath(Path.Combine(Globals.BaseDirectory, relative));
            // The root ends in exactly one separator, so a sibling folder such as "Game2" cannot
            // pass the prefix check for base "Game".
            string root = Globals.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A fájlútvonal elhagyná a játék mappáját: " + relativeName);
            EnsureNoReparsePath(full);
            return full;
        }

        internal static void EnsureNoReparsePath(string fullPath)
        {
            string root = Globals.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string current = Path.GetFullPath(fullPath);
            if (!(current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(root, current, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Az útvonal nem a játék mappájában van.");
            // Walks from the path up to the root and checks each element that exists for a reparse
            // point. Elements that do not exist yet are skipped, so paths for new files pass.
            while (current.Length >= root.Length)
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("A frissítés nem követhet mappán kívülre mutató hivatkozást: " + current);
                }
                // The root itself is checked before the loop stops, and GetDirectoryName is never
                // called above it.
                if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
                current = Path.GetDirectoryName(current);
            }
        }

        public static Uri GetSafeDownloadUri(string relativeName)
        {
            string relative = NormalizeRelativePath(relativeName);
            // Each component is escaped on its own, so slashes stay separators; "data/my file.pak"
            // becomes "data/my%20file.pak".
            string encoded = string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
            Uri patchRoot = new Uri("https://alvavex.hu/patch/", UriKind.Absolute);
            Uri uri = new Uri(patchRoot, encoded);
            // After resolving against the root, the address must still be HTTPS, on the same
            // authority, without user info, and under the root path.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Authority, patchRoot.Authority, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo) ||
                !uri.AbsolutePath.StartsWith(patchRoot.AbsolutePath, StringComparison.Ordinal))
                throw new InvalidDataException("Nem engedélyezett letöltési cím: " + uri);
            return uri;
        }

        /// <summary>
        /// Works like the startup message builder but uses short type names, returns fixed text for
        /// null, and adds the WebException status and HTTP status code and description when they
        /// are present.
        /// </summary>
        public static string GetDetailedExceptionMessage(Exception exception)
        {
            if (exception == null) return "Ismeretlen hiba.";
            StringBuilder builder = new StringBuilder();
            Exception current = exception;
            for (int index = 0; current != null && index < 8; current = current.InnerException, index++)
            {
                if (index > 0) builder.AppendLine();
                builder.Append(current.GetType().Name);
                builder.Append(": ");
                builder.Append(current.Message);
                WebException web = current as WebException;
                if (web != null)
                {
                    builder.AppendLine();
                    builder.Append("WebException státusz: ");
                    builder.Append(web.Status);
                    if (web.Response is HttpWebResponse response)
                    {
                        builder.AppendLine();
                        builder.Append("HTTP válasz: ");
                        builder.Append((int)response.StatusCode);
                        builder.Append(" ");
                        builder.Append(response.StatusDescription);
                    }
                }
            }
            return builder.ToString();
        }

        public static void EnsureDirectoryWritable(string directory)
        {
            // Checked before creating the folder and again after it, so elements created by
            // CreateDirectory are checked as well.
            EnsureNoReparsePath(directory);
            Directory.CreateDirectory(directory);
            EnsureNoReparsePath(directory);
            // A random name with CreateNew cannot collide with an existing file, and writing one
            // byte proves write access to the folder.
            string probe = Path.Combine(directory, ".patcher_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    stream.WriteByte(0);
            }
            catch (UnauthorizedAccessException exception)
            {
                // Rethrown with a user-facing hint, keeping the original exception as the inner
                // one.
                throw new UnauthorizedAccessException(
                    "A patcher nem tud írni ebbe a mappába: " + directory + "\n" +
                    "Tedd a klienst írható mappába (például C:\\Games\\PriviVex), és vedd le a Csak olvasható jelölést.",
                    exception);
            }
            catch (IOException exception)
            {
                throw new IOException(
                    "A patcher nem tud ideiglenes fájlt létrehozni ebben a mappában: " + directory + "\n" +
                    "Ellenőrizd, hogy nincs-e megnyitva vagy zárolva a fájl, és van-e szabad hely a meghajtón.",
                    exception);
            }
            finally
            {
                // Deletes the probe in case DeleteOnClose left it behind, and ignores any failure
                // so the original exception is the one that propagates.
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            }
        }

        public static void EnableStart()
        {
            // Does nothing without a form; otherwise re-enables the three buttons and invalidates
            // each so the change is redrawn.
            if (Globals.pForm == null) return;
            Globals.pForm.Start.Enabled = true;
            Globals.pForm.Config.Enabled = true;
            Globals.pForm.Verify.Enabled = true;
            Globals.pForm.Start.Text = Texts.GetText("UI_START");
            Globals.pForm.Start.Invalidate();
            Globals.pForm.Config.Invalidate();
            Globals.pForm.Verify.Invalidate();
        }

        public static bool IsGameRunning()
        {
            // Counts the game as running if a process matches the configured binary name without
            // its extension, or one named "R2".
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Globals.BinaryName)).Any() ||
                   Process.GetProcessesByName("R2").Any();
        }

        public static void ResetPatchState()
        {
            // Restoring -1 stops RefreshLocalizedText from redrawing the last transfer, and the
            // file lists and size counters are cleared before a new check.
            lastDownloadedBytes = -1L;
            lastTotalBytes = 0L;
            lastTransferSpeed = 0d;
            lastCurrentSpeed = 0d;
            Globals.Files.Clear();
            Globals.OutdatedFiles.Clear();
            Globals.FullSize = 0;
            Globals.CompleteSize = 0;
        }
    }
}
