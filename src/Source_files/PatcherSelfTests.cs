/*
 * Runs a set of offline self-checks over the patcher's build constants, path and URI guards,
 * patch-list parsing, status parsing, music settings and skin rendering, and writes a pass/fail
 * report to a SelfTest folder under the base directory. Each check is a delegate handed to Check,
 * which records the outcome in the shared static report and failure counter, so only one Run may
 * be in progress at a time. Run returns 0 when every check passed and 1 otherwise. The same file
 * holds the status model and a service that fetches status over HTTPS on a BackgroundWorker and
 * validates it through Parse, which accepts either a flat online/players form or a worlds form
 * with two named worlds and a freshness timestamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Patcher.Controls;

namespace Patcher.Source_files {
    internal static class PatcherSelfTests {
        /// <summary>
        /// Shared failure count: Run resets it, and Check and the outer setup catch in Run increase
        /// it.
        /// </summary>
        static int failures;

        /// <summary>
        /// Runs the body synchronously and turns any exception into a FAIL line holding its
        /// message, so a failing check never stops the checks after it.
        /// </summary>
        static void Check(string name, Action body) {
            try {
                body();
                report.Add("PASS  " + name);
            } catch (Exception exp) {
                failures++;
                report.Add("FAIL  " + name + ": " + exp.Message);
            }
        }

        static void Assert(bool condition, string message) {
            if (!condition) throw new Exception(message);
        }

        /// <summary>
        /// Any exception type counts as a rejection. The Assert sits outside the try, so its own
        /// exception is not swallowed.
        /// </summary>
        static void MustThrow(Action action) {
            bool rejected = false;
            try { action(); } catch { rejected = true; }
            Assert(rejected, "Expected rejection.");
        }

        public static int Run() {
            failures = 0;
            report.Clear();
            string folder = Path.Combine(Globals.BaseDirectory, "SelfTest");
            Directory.CreateDirectory(folder);
            // Saved here because the rendering loop below switches language, and the finally block
            // restores it whatever fails.
            PatcherLanguage originalLanguage = Texts.CurrentLanguage;
            try {
                Check("R2 FoxFS launch contract", delegate() {
                    // GetRawConstantValue reads const fields through reflection; if a field name
                    // is missing, GetField returns null and the resulting exception becomes a
                    // FAIL.
                    Assert((string)typeof(Globals).GetField("BinaryName").GetRawConstantValue() == "R2 - OldPirates.exe", "Wrong client executable.");
                    Assert(((string)typeof(Globals).GetField("GameArguments").GetRawConstantValue()).Contains("--r2-from-patcher"), "Missing informational patcher flag.");
                });
                Check("existing patch directory and FoxFS manifest", delegate() {
                    Assert((string)typeof(Globals).GetField("PatchServerURL").GetRawConstantValue() == "https://updates.example/patch/", "Wrong update directory.");
                    Assert((string)typeof(Globals).GetField("PatchlistName").GetRawConstantValue() == "patchlist_foxfs_sha256.txt", "Wrong FoxFS manifest.");
                    // The base ends in a slash, so the relative name is appended after the last
                    // segment instead of replacing it.
                    Assert(new Uri(new Uri("https://updates.example/patch/"), "patchlist_foxfs_sha256.txt").AbsoluteUri == "https://updates.example/patch/patchlist_foxfs_sha256.txt", "Wrong manifest URI.");
                    Assert(Common.GetSafeDownloadUri("pack/r2_oldpirates_01.rmx").AbsolutePath == "/patch/pack/r2_oldpirates_01.rmx", "Archive path is outside the existing patch directory.");
                });
                Check("safe local path", delegate() {
                    Assert(Common.GetSafeLocalPath("pack/test.eix").StartsWith(Globals.BaseDirectory, StringComparison.OrdinalIgnoreCase), "Wrong base directory.");
                });
                Check("reject traversal and absolute paths", delegate() {
                    // Covers parent-directory steps, a drive-qualified path and a rooted path;
                    // each must throw for the check to pass.
                    foreach (string value in new[] { "../outside.bin", "../../x", "C:/Windows/test", "/root/test" })
                        MustThrow(delegate() { Common.GetSafeLocalPath(value); });
                });
                Check("HTTPS patch URI", delegate() {
                    // The space in the name must come out percent-encoded as %20 in the absolute
                    // URI.
                    Uri uri = Common.GetSafeDownloadUri("pack/test file.eix");
                    Assert(uri.Scheme == "https" && uri.Host == "updates.example" && uri.AbsoluteUri.Contains("test%20file"), "Unsafe URI.");
                });
                Check("SHA-256 known fixture", delegate() {
                    string path = Path.GetTempFileName();
                    // UTF8Encoding(false) writes no byte-order mark, so the hashed file is exactly
                    // the three ASCII bytes, and the expected digest is compared as lowercase hex.
                    try { File.WriteAllText(path, "abc", new UTF8Encoding(false)); Assert(Common.ComputeSha256(path) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "Incorrect SHA-256."); }
                    finally { File.Delete(path); }
                });
                Check("valid patch entry", delegate() {
                    // Globals.Files is shared state, so it is cleared before parsing here and
                    // cleared again in Run's finally block.
                    Globals.Files.Clear();
                    // Entry format is path|64-hex-character hash|size in bytes.
                    ListProcessor.AddFile("pack/test.eix|" + new string('a', 64) + "|123", 1);
                    Assert(Globals.Files.Count == 1 && Globals.Files[0].Size == 123L, "Wrong parsed entry.");
                });
                Check("reject bad hash, negative size and traversal", delegate() {
                    // In order, the three lines are rejected for a 3-character hash, a negative
                    // size and a path that climbs out of the base directory.
                    MustThrow(delegate() { ListProcessor.AddFile("pack/test|abc|123", 1); });
                    MustThrow(delegate() { ListProcessor.AddFile("pack/test|" + new string('a', 64) + "|-1", 1); });
                    MustThrow(delegate() { ListProcessor.AddFile("../test|" + new string('a', 64) + "|1", 1); });
                });
                Check("idle pause state", delegate() {
                    Assert(!FileDownloader.IsActive && !FileDownloader.CanTogglePause, "Unexpected active transfer.");
                });
                Check("obsolete self-copy helper is absent", delegate() {
                    // Assembly.GetType returns null when no type with that full name is compiled
                    // into the assembly.
                    Assert(typeof(LauncherIdentity).Assembly.GetType("Patcher.Source_files.SelfUpdater") == null, "Legacy helper retained.");
                });
                Check("own executable is not overwritten by normal downloads", delegate() {
                    // The running executable and both launcher file names must count as the
                    // patcher's own image, while the game executable must not.
                    Assert(LauncherIdentity.IsOwnImage(Application.ExecutablePath), "Own image not recognised.");
                    Assert(LauncherIdentity.IsOwnImage(Common.GetSafeLocalPath("Patcher.exe")), "Canonical launcher not protected.");
                    Assert(LauncherIdentity.IsOwnImage(Common.GetSafeLocalPath("NewPirates-Patcher.exe")), "Launcher alias not protected.");
                    Assert(!LauncherIdentity.IsOwnImage(Common.GetSafeLocalPath("R2.exe")), "Game misidentified as patcher.");
                });
                Check("real status JSON", delegate() {
                    ServerSnapshot status = ServerStatusService.Parse("{\"online\":true,\"players\":12}");
                    Assert(status.Online && status.Players.GetValueOrDefault() == 12, "Incorrect server data.");
                });
                Check("no fabricated player count", delegate() {
                    Assert(!ServerStatusService.Parse("{\"online\":false}").Players.HasValue, "Player count fabricated.");
                });
                // The timestamp is taken at build time in round-trip format, so it stays inside
                // Parse's 120-second window for the checks and the preview that reuse this string
                // soon after.
                string worlds = "{\"updated_at\":\"" + DateTime.UtcNow.ToString("o") + "\",\"worlds\":{\"newpirates\":{\"online\":true,\"players\":12},\"oldpirates\":{\"online\":false,\"players\":0}}}";
                Check("separate live worlds", delegate() {
                    ServerSnapshot worldStatus = ServerStatusService.Parse(worlds);
                    Assert(worldStatus.NewPirates.Online == true && worldStatus.NewPirates.Players == 12 && worldStatus.OldPirates.Online == false && worldStatus.OldPirates.Players == 0, "Worlds mixed.");
                });
                Check("strict world data", delegate() {
                    // Each replacement breaks one world rule: a count sent as a string, an offline
                    // world with a non-zero count, an unknown state that still has a count, a
                    // missing world key, and (next line) a stale timestamp.
                    MustThrow(delegate() { ServerStatusService.Parse(worlds.Replace("\"players\":12", "\"players\":\"12\"")); });
                    MustThrow(delegate() { ServerStatusService.Parse(worlds.Replace("\"players\":0", "\"players\":2")); });
                    MustThrow(delegate() { ServerStatusService.Parse(worlds.Replace("\"online\":true", "\"online\":null")); });
                    MustThrow(delegate() { ServerStatusService.Parse(worlds.Replace("oldpirates", "missing")); });
                    // Replacing the current year's digits moves the timestamp years into the past,
                    // which the freshness window rejects.
                    MustThrow(delegate() { ServerStatusService.Parse(worlds.Replace(DateTime.UtcNow.Year.ToString(), "2000")); });
                });
                Check("built-in HTTPS status", delegate() {
                    Assert(new PatcherOptions().ServerStatusUrl == "https://updates.example/r2-patcher-status.php", "Missing built-in status URL.");
                });
                Check("reject invalid status fields", delegate() {
                    MustThrow(delegate() { ServerStatusService.Parse("{\"online\":\"true\"}"); });
                    MustThrow(delegate() { ServerStatusService.Parse("{\"online\":true,\"players\":-5}"); });
                    // In the flat form, updated_at is optional, but when present it must pass the
                    // same freshness window as the worlds form.
                    MustThrow(delegate() { ServerStatusService.Parse("{\"online\":true,\"updated_at\":\"2000-01-01T00:00:00Z\"}"); });
                });
                // Passing Check lets the security checks write into the same report and failure
                // count.
                PatcherSecurityChecks.Run(Check);
                using (pForm form = new pForm(true)) {
                    Check("native MP3 decoding at zero output volume", delegate() { PatcherMusic.VerifyNativeDecoder(folder); });
                    Check("music preferences persist independently of the game", delegate() {
                        // A fresh GUID-named folder keeps settings saved by earlier runs from
                        // affecting the result.
                        string root = Path.Combine(folder, "music-settings-" + Guid.NewGuid().ToString("N"));
                        // The first instance is disposed before the second one is created, so the
                        // second can only see what was saved.
                        using (PatcherMusic first = new PatcherMusic(false, root)) { first.SetVolume(35); first.Toggle(); Assert(!first.SaveFailed, "Preference save failed."); }
                        using (PatcherMusic second = new PatcherMusic(false, root)) Assert(second.Volume == 35 && second.Muted, "Mute/volume not retained.");
                    });
                    Check("quiet music and verified bundled track", delegate() {
                        Assert(form.Music.Volume == 20 && !form.Music.Muted, "Music must start quietly.");
                        Assert(PatcherMusic.Asset().Length > 100000, "Bundled track missing.");
                        // SetVolume clamps into 0..100: -1 becomes 0 and 101 becomes 100. It is
                        // set back to 20 so the toggle steps that follow start from the default
                        // state.
                        form.Music.SetVolume(-1); Assert(form.Music.Volume == 0, "Negative volume."); form.Music.SetVolume(101); Assert(form.Music.Volume == 100, "Volume overflow."); form.Music.SetVolume(20);
                        form.Music.Toggle(); Assert(form.Music.Muted, "Mute failed."); form.Music.Toggle(); Assert(!form.Music.Muted && form.Music.Volume == 20, "Unmute lost volume.");
                    });
                    // Gives the view the parsed worlds data before any page is rendered.
                    form.SetPreviewSnapshot(ServerStatusService.Parse(worlds));
                    HarborCanvas view = form.View;
                    Check("player counter removed", delegate() { Assert(!view.Theme.Layout.ContainsKey("server") && view.Theme.Layout.ContainsKey("music_slider"), "Player counter remains."); });
                    Check("embedded artwork and layout", delegate() {
                        Assert(view.Theme.Background.Width == HarborTheme.DesignWidth && view.Theme.Background.Height == HarborTheme.DesignHeight, "Wrong skin canvas.");
                        // Each layout area is four numbers, x, y, width and height; x plus width
                        // and y plus height must stay within the design canvas.
                        foreach (KeyValuePair<string, int[]> area in view.Theme.Layout) { int[] b = area.Value; Assert(b.Length == 4 && b[0] >= 0 && b[1] >= 0 && b[2] > 0 && b[3] > 0 && b[0] + b[2] <= HarborTheme.DesignWidth && b[1] + b[3] <= HarborTheme.DesignHeight, "Out-of-canvas area: " + area.Key); }
                    });
                    foreach (PatcherLanguage language in new[] { PatcherLanguage.Hungarian, PatcherLanguage.English }) {
                        // Check runs each body at once, so the loop variables captured by the
                        // delegates below still hold this iteration's values.
                        Texts.SetTemporaryLanguage(language);
                        string localeName = language == PatcherLanguage.English ? "en" : "hu";
                        Check(localeName + " player-facing release notes", delegate() {
                            Assert(view.Theme.Notes("notes_left").Length == 4 && view.Theme.Notes("notes_right").Length == 4, "Missing winter release notes.");
                            string t = string.Join(" ", view.Theme.Notes("notes_left")) + string.Join(" ", view.Theme.Notes("notes_right"));
                            Assert(t.Contains("dungeon") && t.Contains("NewPirates") && t.Contains("pet"), "New announcement missing.");
                            // The text must contain none of the listed phrases; only the "cube"
                            // test ignores case.
                            Assert(!t.ToLowerInvariant().Contains("cube") && !t.Contains("500 MB") && !t.Contains("questford") && !t.Contains("translations restored") && !t.Contains("Petikonok") && !t.Contains("inventory icons"), "Technical release notes retained.");
                            Assert(view.Theme.T("date").Contains("2026"), "Missing release date.");
                            Assert(view.Theme.T("start") != "start", "Missing translation.");
                        });
                        foreach (string tab in new[] { "home", "settings", "support" }) {
                            // The page is switched before its check so the saved PNG shows that
                            // tab; the file name depends only on locale and tab, so each run
                            // overwrites the images from the last one.
                            view.ChangePage(tab);
                            Check(localeName + " " + tab + " native rendering", delegate() {
                                using (Bitmap image = view.RenderPreview(1280)) image.Save(Path.Combine(folder, "native_" + localeName + "_" + tab + ".png"), ImageFormat.Png);
                                foreach (string action in view.Actions()) Assert(view.Theme.Layout.ContainsKey(action), "Action missing: " + action);
                            });
                        }
                    }
                    // The view's action state must follow the Enabled flag of the underlying
                    // buttons.
                    Check("disabled launch and verification", delegate() { form.Start.Enabled = false; form.Verify.Enabled = false; Assert(!view.EnabledAction("start") && !view.EnabledAction("verify"), "Disabled action remained active."); });
                    // Setting -3 must read back as 0, and 200 as 100.
                    Check("state clamps progress", delegate() { form.completeProgress.Value = -3; Assert(form.completeProgress.Value == 0, "Negative progress."); form.completeProgress.Value = 200; Assert(form.completeProgress.Value == 100, "Progress > 100."); });
                }
            } catch (Exception exp) {
                // A failure outside any Check, such as creating the folder or the form, is counted
                // once and logged with its full exception text.
                failures++;
                report.Add("FAIL  Test setup: " + exp);
            } finally {
                // Runs even after a setup failure, so the process is left in its original language
                // with an empty file list.
                Texts.SetTemporaryLanguage(originalLanguage);
                Globals.Files.Clear();
            }
            report.Add("");
            report.Add("Failures: " + failures);
            report.Add("Offline tests only; live update/server/game launch are not exercised.");
            // Written after the finally block, so setup failures are also recorded; any earlier
            // result file is overwritten.
            File.WriteAllLines(Path.Combine(folder, "SELF_TEST_RESULT.txt"), report.ToArray(), Encoding.UTF8);
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Report lines are collected in order and cleared at the start of each Run.
        /// </summary>
        static readonly List<string> report = new List<string>();
    }

    /// <summary>
    /// In the flat form, both world fields stay null. In the worlds form, Online is true when
    /// either world is online, and Players is the sum only when both counts are known.
    /// </summary>
    sealed class ServerSnapshot {
        public bool Online;
        public int? Players;
        public DateTime ReceivedUtc;
        public WorldSnapshot NewPirates;
        public WorldSnapshot OldPirates;
    }

    /// <summary>
    /// One world of the worlds form. Online null means the state is unknown, and then Players is
    /// null too.
    /// </summary>
    sealed class WorldSnapshot {
        public bool? Online;
        public int? Players;
    }

    /// <summary>
    /// Fetches and validates status, one request at a time; the callback receives null on any
    /// failure, and no callback is made after Dispose.
    /// </summary>
    internal sealed class ServerStatusService : IDisposable {
        private bool busy;
        private bool disposed;
        private System.Net.HttpWebRequest activeRequest;
        private readonly string url;
        private readonly Action<ServerSnapshot> completed;
        public ServerStatusService(string url, Action<ServerSnapshot> completed) { this.url = url; this.completed = completed; }
        public void Refresh() {
            Uri uri;
            // These cases return without calling the callback at all; a URL that is malformed, not
            // HTTPS or carries user info instead reports null.
            if (disposed || busy || string.IsNullOrWhiteSpace(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) { completed(null); return; }
            busy = true;
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            // DoWork runs on a pool thread; the request is stored so Dispose can abort it while it
            // is in flight.
            worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs args) {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                activeRequest = request;
                // With redirects turned off, a redirect response comes back as a non-200 status
                // and is rejected by the check below; error statuses throw from GetResponse.
                request.Timeout = 5000; request.ReadWriteTimeout = 5000; request.AllowAutoRedirect = false;
                request.UserAgent = "OldPirates-Patcher/16.0"; request.Accept = "application/json";
                try {
                    using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                    using (System.IO.Stream stream = response.GetResponseStream())
                    using (System.IO.MemoryStream memory = new System.IO.MemoryStream()) {
                        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new System.IO.InvalidDataException("Status endpoint returned HTTP " + ((int)response.StatusCode));
                        byte[] buffer = new byte[4096]; int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                            // The cap is checked before each write. For example, 63 KiB already
                            // stored plus a 4096-byte read gives 68608 bytes, which exceeds 65536
                            // and is rejected; the limit matches the serializer's MaxJsonLength.
                            if (memory.Length + count > 65536L) throw new System.IO.InvalidDataException("Status response exceeds 64 KiB.");
                            memory.Write(buffer, 0, count);
                        }
                        args.Result = Parse(System.Text.Encoding.UTF8.GetString(memory.ToArray()));
                    }
                } finally { activeRequest = null; }
            };
            // BackgroundWorker raises this on the context captured by RunWorkerAsync. Exceptions
            // from DoWork arrive as args.Error and are reported as null. busy is cleared first so
            // a later Refresh can start.
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args) { busy = false; if (!disposed) completed(args.Error == null && !args.Cancelled ? args.Result as ServerSnapshot : null); worker.Dispose(); };
            worker.RunWorkerAsync();
        }

        internal static ServerSnapshot Parse(string text) {
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object>; a number
            // that fits becomes an int, and a quoted number stays a string.
            System.Collections.Generic.Dictionary<string, object> result = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text);
            object raw;
            if (result != null && result.TryGetValue("worlds", out raw)) {
                System.Collections.Generic.Dictionary<string, object> worlds = raw as System.Collections.Generic.Dictionary<string, object>;
                // Once a worlds key is present, the strict form applies, and the timestamp becomes
                // required.
                if (worlds == null || !result.ContainsKey("updated_at")) throw new System.IO.InvalidDataException("World status/timestamp missing.");
                DateTimeOffset when;
                if (!DateTimeOffset.TryParse(Convert.ToString(result["updated_at"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when)) throw new System.IO.InvalidDataException("Invalid timestamp.");
                // Accepts timestamps up to 120 seconds old and up to 60 seconds ahead: 90 seconds
                // old passes, 130 seconds old fails, and 70 seconds ahead gives -70, which fails.
                double seconds = (DateTimeOffset.UtcNow - when).TotalSeconds; if (seconds > 120 || seconds < -60) throw new System.IO.InvalidDataException("World status is stale.");
                WorldSnapshot newPirates = ParseWorld(worlds, "newpirates"), oldPirates = ParseWorld(worlds, "oldpirates");
                // With counts 12 and 0 this gives Players 12 and Online true; if either count is
                // null, Players is null.
                return new ServerSnapshot { NewPirates = newPirates, OldPirates = oldPirates, ReceivedUtc = when.UtcDateTime, Online = newPirates.Online == true || oldPirates.Online == true, Players = newPirates.Players.HasValue && oldPirates.Players.HasValue ? newPirates.Players.Value + oldPirates.Players.Value : (int?)null };
            }
            // Flat form: online must be a real JSON boolean, so the string "true" is rejected.
            if (result == null || !result.TryGetValue("online", out raw) || !(raw is bool)) throw new System.IO.InvalidDataException("Status JSON requires a boolean online field.");
            ServerSnapshot status = new ServerSnapshot { Online = (bool)raw, ReceivedUtc = DateTime.UtcNow };
            if (result.TryGetValue("players", out raw) && raw != null) {
                int players;
                // NumberStyles.None allows no sign or decimal point, so -5 and 12.5 fail to parse;
                // unlike the worlds form, a quoted "12" passes here.
                if (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out players) || players < 0) throw new System.IO.InvalidDataException("Invalid player count.");
                status.Players = players;
            }
            if (result.TryGetValue("updated_at", out raw) && raw != null) {
                DateTimeOffset updated;
                if (!DateTimeOffset.TryParse(Convert.ToString(raw), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out updated)) throw new System.IO.InvalidDataException("Invalid status timestamp.");
                double seconds = (DateTimeOffset.UtcNow - updated).TotalSeconds;
                if (seconds > 120 || seconds < -60) throw new System.IO.InvalidDataException("Status timestamp is stale or in the future.");
            }
            return status;
        }
        /// <summary>
        /// Reads one world and enforces that online is a boolean or null, that players is a
        /// non-negative int or null, and that both keys are present.
        /// </summary>
        private static WorldSnapshot ParseWorld(System.Collections.Generic.Dictionary<string, object> worlds, string key) {
            object raw;
            if (!worlds.TryGetValue(key, out raw)) throw new System.IO.InvalidDataException("Missing world.");
            System.Collections.Generic.Dictionary<string, object> data = raw as System.Collections.Generic.Dictionary<string, object>;
            if (data == null || !data.ContainsKey("online") || !data.ContainsKey("players")) throw new System.IO.InvalidDataException("Missing world fields.");
            WorldSnapshot result = new WorldSnapshot();
            // The as-cast yields null for a JSON null, which marks the state as unknown.
            raw = data["online"]; if (raw != null && !(raw is bool)) throw new System.IO.InvalidDataException("Invalid online field."); result.Online = raw as bool?;
            // Only an int is accepted, so a count that is quoted, fractional or too large for int
            // is rejected.
            raw = data["players"]; if (raw != null) { if (!(raw is int) || (int)raw < 0) throw new System.IO.InvalidDataException("Invalid world count."); result.Players = (int)raw; }
            if (!result.Online.HasValue && result.Players.HasValue) throw new System.IO.InvalidDataException("Unknown status cannot have a count.");
            // Also fails when an offline world has a null count, because null is not equal to 0.
            if (result.Online == false && result.Players != 0) throw new System.IO.InvalidDataException("Offline count must be zero.");
            return result;
        }
        /// <summary>
        /// disposed is set first so a pending completion skips the callback. Abort makes the
        /// in-flight read throw, which the worker reports as an error. The field is copied locally
        /// because the worker thread clears it.
        /// </summary>
        public void Dispose() { disposed = true; System.Net.HttpWebRequest request = activeRequest; if (request != null) { try { request.Abort(); } catch { } } }
    }
}
