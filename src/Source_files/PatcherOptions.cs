/*
 * Holds the window width and the server-status URL and refresh interval, read from patcher-ui.json
 * in the base directory. Load falls back to the constructor defaults if the file is missing, its
 * text is over 8 KB, it deserializes to null, or anything throws. Otherwise it clamps the numbers
 * to fixed ranges and restores a blank URL to the default.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Patcher.Source_files
{
    public sealed class PatcherOptions
    {
        public const string DefaultStatusUrl = "https://patch-host.example/r2-patcher-status.php";
        public int WindowWidth { get; set; }
        public string ServerStatusUrl { get; set; }
        public int StatusRefreshSeconds { get; set; }

        public PatcherOptions()
        {
            WindowWidth = 1280;
            ServerStatusUrl = DefaultStatusUrl;
            StatusRefreshSeconds = 60;
        }

        public static PatcherOptions Load()
        {
            try
            {
                string path = Path.Combine(Globals.BaseDirectory, "patcher-ui.json");
                if (!File.Exists(path))
                    return new PatcherOptions();
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (text.Length > 8 * 1024)
                    throw new InvalidDataException("patcher-ui.json is too large.");
                // Properties missing from the JSON keep the defaults set by the constructor.
                PatcherOptions value = new JavaScriptSerializer().Deserialize<PatcherOptions>(text);
                if (value == null)
                    return new PatcherOptions();
                // Width is kept within 960–1920 (800 becomes 960) and refresh within 30–300
                // seconds (10 becomes 30).
                value.WindowWidth = Math.Max(960, Math.Min(1920, value.WindowWidth));
                value.StatusRefreshSeconds = Math.Max(30, Math.Min(300, value.StatusRefreshSeconds));
                if (String.IsNullOrWhiteSpace(value.ServerStatusUrl))
                    value.ServerStatusUrl = DefaultStatusUrl;
                return value;
            }
            catch (Exception)
            {
                return new PatcherOptions();
            }
        }
    }
}
