/*
 * Plays an embedded MP3 in a loop through the Windows MCI string interface and keeps the user's
 * volume and mute choice in a small text file. The constructor loads the saved choice, and
 * SetVolume and Toggle change it and schedule a delayed save. Tick, called repeatedly after Start,
 * does that save, opens the device when sound is first wanted, fades the volume in, pauses while
 * silent and restarts the track when it stops. An IO or access error inside Tick sets Failed and
 * closes the device; raising the volume or unmuting clears Failed so Tick tries again. Dispose
 * writes any pending save and closes the device.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Patcher.Source_files
{
    internal sealed class PatcherMusic : IDisposable
    {
        /// <summary>
        /// Every MCI command for the looping track names the device by this alias.
        /// </summary>
        private const string Alias = "r2PatcherMusic";
        /// <summary>
        /// Lowercase hex SHA-256 that the embedded track must match; its first 12 characters also
        /// name the cached copy on disk.
        /// </summary>
        private const string Hash = "3b7a6ae71215fb405d41e231fa0b6245c0251c871b385b6c4d5931713441bf74";
        private readonly string directory;
        private readonly bool preview;
        /// <summary>
        /// True from a successful MCI open until CloseDevice, so Tick opens the track only once.
        /// </summary>
        private bool opened;
        private bool disposed;
        private bool started;
        private bool paused;
        /// <summary>
        /// Last volume sent to MCI, on its 0–1000 scale; it equals Volume * 10 once the fade-in has
        /// finished.
        /// </summary>
        private int actualVolume;
        /// <summary>
        /// Set by Changed and cleared only by a successful Save, so a failed write is retried on
        /// later Ticks.
        /// </summary>
        private bool settingsDirty;
        /// <summary>
        /// Each change pushes this 500 ms ahead, so dragging a slider writes the file once, after
        /// the last move.
        /// </summary>
        private DateTime saveAfter;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern uint mciSendString(string command, StringBuilder result, int length, IntPtr callback);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorString(uint error, StringBuilder text, int length);

        internal int Volume { get; private set; }
        internal bool Muted { get; private set; }
        internal bool Failed { get; private set; }
        internal bool SaveFailed { get; private set; }
        /// <summary>
        /// False if the device is closed, silenced, failed or paused.
        /// </summary>
        internal bool Playing { get { return opened && !Muted && Volume > 0 && !Failed && !paused; } }

        /// <summary>
        /// Volume defaults to 20. A preview instance never reads the file. The saved file is
        /// accepted only if it is at most 128 bytes and has exactly three lines: the marker, an
        /// integer 0–100 and a mute flag of "0" or "1". Any other content, or an IO or access
        /// error, leaves the defaults in place.
        /// </summary>
        internal PatcherMusic(bool previewMode, string settingsDirectory = null)
        {
            preview = previewMode;
            directory = settingsDirectory ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "R2Patcher");
            Volume = 20;
            if (preview)
                return;
            try
            {
                string path = Path.Combine(directory, "music.cfg");
                if (!File.Exists(path) || new FileInfo(path).Length > 128)
                    return;
                var lines = File.ReadAllLines(path);
                int value;
                if (lines.Length == 3 && lines[0] == "R2MUSIC1" &&
                    int.TryParse(lines[1], out value) && value >= 0 && value <= 100 &&
                    (lines[2] == "0" || lines[2] == "1"))
                {
                    Volume = value;
                    Muted = lines[2] == "1";
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Limits to the 0–100 percent range, e.g. -5 gives 0 and 150 gives 100.
        /// </summary>
        internal static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Preview instances never schedule a save.
        /// </summary>
        private void Changed()
        {
            if (preview)
                return;
            settingsDirty = true;
            saveAfter = DateTime.UtcNow.AddMilliseconds(500);
        }

        internal void SetVolume(int value)
        {
            int clamped = Clamp(value);
            // Returns early when nothing would change. If the music is muted, a positive value
            // still goes through, so Volume 20 with Muted and SetVolume(20) unmutes.
            if (clamped == Volume && !(Muted && clamped > 0))
                return;
            Volume = clamped;
            if (Volume > 0)
            {
                Muted = false;
                // Clearing Failed lets the next Tick try to open the device again.
                Failed = false;
            }
            Changed();
        }

        internal void Toggle()
        {
            Muted = !Muted;
            if (!Muted)
            {
                // Unmuting at volume 0 restores 20, so the unmute can be heard.
                if (Volume == 0)
                    Volume = 20;
                Failed = false;
            }
            Changed();
        }

        /// <summary>
        /// Writes a uniquely named temp file, then swaps it in with File.Replace or File.Move, so
        /// music.cfg is always either the old or the new whole file. On an IO or access error
        /// SaveFailed is set and settingsDirty stays true.
        /// </summary>
        private void Save()
        {
            if (preview)
                return;
            try
            {
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "music.cfg");
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // The same three-line layout that the constructor parses.
                    File.WriteAllText(temp, "R2MUSIC1\n" + Volume + "\n" +
                        (Muted ? "1" : "0") + "\n", Encoding.ASCII);
                    if (File.Exists(path))
                        File.Replace(temp, path, null);
                    else
                        File.Move(temp, path);
                    SaveFailed = false;
                    settingsDirty = false;
                }
                finally
                {
                    // The temp file is still present only if writing or swapping threw, so a
                    // failed attempt leaves no stray file.
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
            }
            catch (IOException) { SaveFailed = true; }
            catch (UnauthorizedAccessException) { SaveFailed = true; }
        }

        /// <summary>
        /// Produces the same lowercase, dash-free hex form as Hash so the two strings can be
        /// compared directly.
        /// </summary>
        private static string Digest(byte[] value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the embedded track, rejecting it if it is missing or over 25 MiB (26214400 bytes)
        /// or if its digest differs from Hash. Failures are thrown as IOException, which Tick
        /// catches and turns into Failed.
        /// </summary>
        internal static byte[] Asset()
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "Patcher.Music.enter_the_east.mp3"))
            {
                if (input == null || input.Length > 26214400)
                    throw new IOException("Music asset missing.");
                using (var buffer = new MemoryStream())
                {
                    input.CopyTo(buffer);
                    var bytes = buffer.ToArray();
                    if (Digest(bytes) != Hash)
                        throw new IOException("Music asset changed.");
                    return bytes;
                }
            }
        }

        /// <summary>
        /// Writes the track to a fixture file and opens it under its own alias at volume 0. It then
        /// requires a reported length of at least 30000 ms and a position past 0 after 300 ms of
        /// playback, and runs pause, resume and stop. The close in finally frees the alias even
        /// when a check throws.
        /// </summary>
        internal static void VerifyNativeDecoder(string directory)
        {
            string fixture = Path.Combine(directory, "music-decoder-fixture.mp3");
            File.WriteAllBytes(fixture, Asset());
            try
            {
                Command("open \"" + fixture + "\" type mpegvideo alias r2MusicSilentFixture");
                Command("set r2MusicSilentFixture time format milliseconds");
                Command("setaudio r2MusicSilentFixture volume to 0");
                var length = new StringBuilder(64);
                if (mciSendString("status r2MusicSilentFixture length", length, length.Capacity, IntPtr.Zero) != 0 ||
                    int.Parse(length.ToString()) < 30000)
                    throw new IOException("Track duration invalid.");
                Command("play r2MusicSilentFixture");
                Thread.Sleep(300);
                var position = new StringBuilder(64);
                if (mciSendString("status r2MusicSilentFixture position", position, position.Capacity, IntPtr.Zero) != 0 ||
                    int.Parse(position.ToString()) <= 0)
                    throw new IOException("Silent decoding did not advance.");
                Command("pause r2MusicSilentFixture");
                Command("resume r2MusicSilentFixture");
                Command("stop r2MusicSilentFixture");
            }
            finally
            {
                mciSendString("close r2MusicSilentFixture", null, 0, IntPtr.Zero);
            }
        }

        internal static void VerifyNativeControls(string directory)
        {
            Directory.CreateDirectory(directory);
            // Volume and Muted are set directly so that a saved setting in the directory cannot
            // change the expected numbers.
            using (var music = new PatcherMusic(false, directory))
            {
                music.Volume = 20;
                music.Muted = false;
                music.Start();
                // The first Tick opens the device at 0 and raises it to 20, and each Tick adds 20,
                // so volume 20 (target 200) is reached on the tenth Tick; the eleventh confirms it
                // stays there.
                for (int i = 0; i < 11; ++i)
                {
                    music.Tick();
                    Thread.Sleep(100);
                }
                if (music.Failed || !music.Playing || music.actualVolume != 200)
                    throw new IOException("Quiet start failed.");
                // The new target 50 is below 200, so one Tick drops straight to it, because
                // decreases are not faded.
                music.SetVolume(5);
                music.Tick();
                if (music.Failed || music.actualVolume != 50)
                    throw new IOException("Device volume change failed.");
                music.SetVolume(0);
                music.Tick();
                if (music.Playing || !music.paused || music.actualVolume != 0)
                    throw new IOException("Zero volume did not pause.");
                // Starting from volume 0 unmuted, the first Toggle mutes. The second Toggle
                // unmutes and restores Volume to 20, so the Tick after it resumes playback at
                // device volume 20.
                music.Toggle();
                music.Tick();
                music.Toggle();
                music.Tick();
                if (music.Failed || !music.Playing)
                    throw new IOException("Mute/resume failed.");
                // Stopping the device from outside stands in for the track reaching its end; the
                // next Tick must see "stopped" and play it again from the start.
                Command("stop r2PatcherMusic");
                music.Tick();
                var mode = new StringBuilder(64);
                if (mciSendString("status r2PatcherMusic mode", mode, mode.Capacity, IntPtr.Zero) != 0 ||
                    mode.ToString().Trim() != "playing")
                    throw new IOException("Automatic loop failed.");
                // The 500 ms delay has not passed, so Dispose at the end of the using block writes
                // Muted=true and Volume=20, and the second instance reads them back.
                music.Toggle();
                music.Tick();
                if (music.Playing || !music.paused)
                    throw new IOException("Mute failed.");
            }
            using (var restored = new PatcherMusic(false, directory))
                if (!restored.Muted || restored.Volume != 20)
                    throw new IOException("Final preference save failed.");
        }

        /// <summary>
        /// Turns a nonzero MCI result into an IOException carrying the command's first word and the
        /// MCI error text, which Tick handles as a failure.
        /// </summary>
        private static void Command(string command)
        {
            uint error = mciSendString(command, null, 0, IntPtr.Zero);
            if (error != 0)
            {
                var text = new StringBuilder(256);
                mciGetErrorString(error, text, text.Capacity);
                throw new IOException("Music command " + command.Split(' ')[0] + " failed (" +
                    error + "): " + text);
            }
        }

        /// <summary>
        /// Until this is called, Tick only saves settings and never touches the device.
        /// </summary>
        internal void Start()
        {
            started = true;
        }

        internal void Tick()
        {
            // Saving happens before the early return, so settings are saved even in the states
            // that skip device work.
            if (!disposed && settingsDirty && DateTime.UtcNow >= saveAfter)
                Save();
            if (preview || disposed || Failed || !started)
                return;
            try
            {
                if (!opened)
                {
                    // While silent the track is neither extracted nor opened.
                    if (Muted || Volume == 0)
                        return;
                    var bytes = Asset();
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "enter-the-east-" + Hash.Substring(0, 12) + ".mp3");
                    // The cached file is rewritten only if it is missing or its length or digest
                    // is wrong. The length check comes first, so a wrong size skips reading and
                    // hashing the file.
                    if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length ||
                        Digest(File.ReadAllBytes(path)) != Hash)
                    {
                        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.WriteAllBytes(temp, bytes);
                            if (File.Exists(path))
                                File.Replace(temp, path, null);
                            else
                                File.Move(temp, path);
                        }
                        finally
                        {
                            if (File.Exists(temp))
                                File.Delete(temp);
                        }
                    }
                    Command("open \"" + path + "\" type mpegvideo alias " + Alias);
                    // Set right after the open succeeds, so a later command that fails still lets
                    // CloseDevice close the device.
                    opened = true;
                    // Playback starts at 0 so the fade below begins from silence.
                    Command("setaudio " + Alias + " volume to 0");
                    actualVolume = 0;
                    Command("play " + Alias);
                    paused = false;
                }
                if (Muted || Volume == 0)
                {
                    // Volume is also forced to 0 before pausing, so resuming later fades in again
                    // from silence.
                    Command("setaudio " + Alias + " volume to 0");
                    actualVolume = 0;
                    if (!paused)
                    {
                        Command("pause " + Alias);
                        paused = true;
                    }
                    return;
                }
                if (paused)
                {
                    Command("resume " + Alias);
                    paused = false;
                }
                int target = Volume * 10;
                // Increases move 20 device units (2 percent) per Tick and decreases apply at once.
                // Volume 30 gives target 300, reached 15 Ticks after opening.
                actualVolume = actualVolume > target ? target : Math.Min(target, actualVolume + 20);
                Command("setaudio " + Alias + " volume to " + actualVolume);
                var mode = new StringBuilder(64);
                // If the mode query fails it is skipped for this Tick rather than treated as an
                // error; a "stopped" mode restarts the track from 0, which makes it loop.
                if (mciSendString("status " + Alias + " mode", mode, mode.Capacity, IntPtr.Zero) == 0 &&
                    mode.ToString().Trim() == "stopped")
                    Command("play " + Alias + " from 0");
            }
            catch (IOException) { Failed = true; CloseDevice(); }
            catch (UnauthorizedAccessException) { Failed = true; CloseDevice(); }
            catch (DllNotFoundException) { Failed = true; }
        }

        private void CloseDevice()
        {
            if (opened)
            {
                // The close result is ignored because the device is being abandoned anyway.
                mciSendString("close " + Alias, null, 0, IntPtr.Zero);
                opened = false;
            }
        }

        /// <summary>
        /// Any pending save is written at once, even before its delay has passed, because Tick
        /// skips saving after disposed is set.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            if (settingsDirty)
                Save();
            disposed = true;
            CloseDevice();
        }
    }
}
