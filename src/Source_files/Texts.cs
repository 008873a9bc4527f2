using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher.Source_files
{
    /// <summary>
    /// Status and message templates in both languages. The chosen language is kept in
    /// language.cfg beside music.cfg and read back the first time Texts is used.
    /// </summary>
    internal static class Texts
    {
        static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "R2Patcher", "language.cfg");

        /// <summary>
        /// Each key maps to its Hungarian and English template, in that order.
        /// </summary>
        static readonly Dictionary<string, string[]> templates = new Dictionary<string, string[]>
        {
            { "CONNECTING", new[] { "Kapcsolódás a frissítési szerverhez...", "Connecting to the update server..." } },
            { "LISTDOWNLOAD", new[] { "A frissítési lista letöltése...", "Downloading the patch list..." } },
            { "CHECKFILE", new[] { "Ellenőrzés: {0}", "Checking: {0}" } },
            { "LISTERROR", new[] { "A frissítési lista nem tölthető le vagy hibás.\n\n{0}", "The patch list could not be downloaded or is invalid.\n\n{0}" } },
            { "GAME_RUNNING", new[] { "A játék már fut.", "The game is already running." } },
            { "URLERROR", new[] { "A hivatkozás nem nyitható meg: {0}", "The link could not be opened: {0}" } },
            { "COMPLETEPROGRESS", new[] { "{0}%", "{0}%" } },
            { "CURRENTPROGRESS", new[] { "{0}% ({1} KB/s)", "{0}% ({1} KB/s)" } },
            { "DOWNLOADFILE", new[] { "Letöltés: {0} ({1}/ {2})", "Downloading: {0} ({1}/ {2})" } },
            { "RESUMING", new[] { "A letöltés folytatása...", "Resuming the download..." } },
            { "PAUSING", new[] { "A letöltés szüneteltetése...", "Pausing the download..." } },
            { "PAUSED", new[] { "A letöltés szünetel.", "The download is paused." } },
            { "CHECKCOMPLETE", new[] { "A játék naprakész.", "The game is up to date." } },
            { "DOWNLOADCOMPLETE", new[] { "A frissítés kész.", "The update is complete." } },
            { "DOWNLOADERROR", new[] { "A fájl letöltése nem sikerült: {0}\n\n{1}", "The file could not be downloaded: {0}\n\n{1}" } },
            { "NONETWORKDETAIL", new[] { "A frissítési szerver nem érhető el.\n\n{0}", "The update server cannot be reached.\n\n{0}" } },
            { "UI_START", new[] { "INDÍTÁS", "START" } },
            { "FILENOTFOUND", new[] { "A fájl nem található: {0}", "File not found: {0}" } },
            { "STARTERROR", new[] { "{0} nem indítható el: {1}", "{0} could not be started: {1}" } },
        };

        public static PatcherLanguage CurrentLanguage { get; private set; }

        static Texts()
        {
            try
            {
                if (File.Exists(settingsFile) && File.ReadAllText(settingsFile).Trim() == "en")
                    CurrentLanguage = PatcherLanguage.English;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// An unknown key is returned as it is, like HarborTheme.T.
        /// </summary>
        public static string GetText(string key, params object[] arguments)
        {
            string[] template;
            if (!templates.TryGetValue(key, out template)) return key;
            return string.Format(template[(int)CurrentLanguage], arguments ?? new object[0]);
        }

        /// <summary>
        /// Changes the language and saves it for the next start. A failed save keeps the change
        /// for this run.
        /// </summary>
        public static void SetLanguage(PatcherLanguage language)
        {
            CurrentLanguage = language;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                File.WriteAllText(settingsFile, language == PatcherLanguage.English ? "en" : "hu");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Changes the language for this run only; the saved choice stays.
        /// </summary>
        public static void SetTemporaryLanguage(PatcherLanguage language)
        {
            CurrentLanguage = language;
        }
    }
}
