/*
 * Registers self-test cases for path sanitizing, download URIs, manifest parsing, byte-range
 * checks and file replacement. Each case is passed by name and body to a callback supplied by the
 * caller. Need fails a case with InvalidDataException, and Reject passes only when its body throws
 * that exception.
 */
using System;
using System.IO;
using System.Linq;

namespace Patcher.Source_files
{
    internal static class PatcherSecurityChecks
    {
        private static void Need(bool condition, string message)
        {
            if (!condition)
                throw new InvalidDataException(message);
        }

        /// <summary>
        /// If the body completes, the input was accepted and the case fails. Exceptions of any
        /// other type are not caught, so they still surface to the caller.
        /// </summary>
        private static void Reject(Action body)
        {
            try
            {
                body();
            }
            catch (InvalidDataException)
            {
                return;
            }
            throw new InvalidDataException("Unsafe input was accepted.");
        }

        internal static void Run(Action<String, Action> check)
        {
            // Covers parent and current-directory segments, an empty segment, reserved device
            // names in any case, a trailing dot, a segment ending in a space, a wildcard and a
            // control character.
            foreach (string path in new[] { "pack/../x", "pack/./x", "pack//x", "pack/NUL.bin",
                "pack/con.txt", "pack/COM1", "pack/x.", "pack/x /y", "pack/x?y", "pack/x\u0001y" })
            {
                // The control character is replaced only in the case name, so the name prints
                // cleanly while the real path is still tested.
                check("reject unsafe path " + path.Replace('\u0001', '_'), () => Reject(() => Common.GetSafeLocalPath(path)));
            }
            // Accented letters must survive in the local path, and the URI must stay on the
            // expected https host under /patch/pack/.
            check("Unicode paths and escaped download URI", () =>
            {
                var uri = Common.GetSafeDownloadUri("pack/téli próba.rmx");
                Need(uri.Scheme == "https" && uri.Authority == "patch-host.example" &&
                    uri.AbsolutePath.StartsWith("/patch/pack/"), "Wrong origin.");
                Need(Common.GetSafeLocalPath("pack/téli próba.rmx").EndsWith("téli próba.rmx"), "Unicode path changed.");
            });
            // The two rows differ only by case, so the parser must treat paths case-insensitively.
            // It must also leave Globals.Files empty instead of keeping the first row.
            check("duplicate manifest paths rejected atomically", () =>
            {
                Reject(() => ListDownloader.ParseManifest(
                    "pack/a|" + new string('a', 64) + "|1\nPACK/A|" + new string('b', 64) + "|2"));
                Need(Globals.Files.Count == 0, "Partial plan retained.");
            });
            check("bad later manifest row cannot retain earlier rows", () =>
            {
                // The second row has a hash that is not 64 hex digits.
                Reject(() => ListDownloader.ParseManifest("pack/a|" + new string('a', 64) + "|1\npack/b|bad|2"));
                Need(Globals.Files.Count == 0, "Partial plan retained.");
            });
            check("oversized and empty manifest rejected", () =>
            {
                Reject(() => ListDownloader.ParseManifest(""));
                Reject(() => ListDownloader.ParseManifest(new string('x', ListDownloader.MaximumLength + 1)));
                // A size of long.MaxValue must be refused.
                Reject(() => ListDownloader.ParseManifest("pack/a|" + new string('a', 64) + "|9223372036854775807"));
            });
            check("strict partial-download ranges", () =>
            {
                // For a 24-byte file resumed at offset 8, only "bytes 8-15/24" fits, and the check
                // returns the last byte index, 15. Each bad header has a wrong start, an end at or
                // past the total, a different total, no range at all, or a negative end.
                Need(FileDownloader.ValidateRange("bytes 8-15/24", 8, 24) == 15, "Valid range rejected.");
                foreach (string bad in new[] { "bytes 0-15/24", "bytes 8-24/24", "bytes 8-15/25", "other", "bytes 8--1/24" })
                {
                    Reject(() => FileDownloader.ValidateRange(bad, 8, 24));
                }
            });
            check("atomic replacement and locked-target preservation", () =>
            {
                string dir = Path.Combine(Globals.BaseDirectory, "SelfTest", "replace-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string target = Path.Combine(dir, "target.bin");
                string source = Path.Combine(dir, "download.bin");
                byte[] oldBytes = System.Text.Encoding.ASCII.GetBytes("verified old content");
                byte[] newBytes = System.Text.Encoding.ASCII.GetBytes("verified new content");
                File.WriteAllBytes(target, oldBytes);
                File.WriteAllBytes(source, newBytes);
                bool refused = false;
                // Holding the target open with only read sharing makes the replacement fail with
                // IOException, and both files must be left unchanged.
                using (var openTarget = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try { FileDownloader.ReplaceDownloadedFile(source, target); }
                    catch (IOException) { refused = true; }
                    Need(refused && File.ReadAllBytes(target).SequenceEqual(oldBytes) &&
                        File.ReadAllBytes(source).SequenceEqual(newBytes), "Locked target was damaged.");
                }
                // Once the handle is closed, the same call must put the new content in place and
                // remove the source.
                FileDownloader.ReplaceDownloadedFile(source, target);
                Need(File.ReadAllBytes(target).SequenceEqual(newBytes) && !File.Exists(source), "Atomic replacement failed.");
            });
        }
    }
}
