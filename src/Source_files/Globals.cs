/*
 * Holds the patcher's shared constants and state: server and web addresses, the names of the patch
 * list and the game files, the parsed list entries and the byte totals. ListProcessor fills Files,
 * and FileDownloader reads OutdatedFiles, FullSize and CompleteSize for its progress.
 * LauncherIdentity tells whether a path names the patcher's own executable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher.Source_files
{
    static class Globals
    {
        public const string PatchServerURL = "https://patch.example/patch/";
        public const string RegisterURL = "https://patch.example/?p=register";
        public const string AccountURL = "https://patch.example/?p=login";
        public const string DiscordURL = "https://discord.gg/invite-placeholder";
        public const string FacebookURL = "https://www.facebook.com/example-page/";
        public const string NewsURL = "https://patch.example/?p=gallery#r2-patch-20261007";
        public const string SupportURL = "https://patch.example/?p=support";
        public const string PatchlistName = "patchlist_foxfs_sha256.txt";
        public const string BinaryName = "R2 - PriviVex.exe";
        public const string ConfigName = "config.exe";
        public const string GameArguments = "--r2-from-patcher";
        /// <summary>
        /// Resolved once to an absolute path, so path comparisons against it compare full paths.
        /// </summary>
        public static readonly string BaseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        public static pForm pForm;
        public static readonly List<PatchFile> Files = new List<PatchFile>();
        public static readonly List<PatchFile> OutdatedFiles = new List<PatchFile>();
        public static long FullSize;
        public static long CompleteSize;
        /// <summary>
        /// One patch list entry: the normalized listed name, its absolute local path, the
        /// lower-cased hash and the expected size in bytes.
        /// </summary>
        internal sealed class PatchFile
        {
            public string RelativeName, FullName, Sha256;
            public long Size;
        }
    }

    static class LauncherIdentity
    {
        internal const long BuildRevision = 2026120601L;
        /// <summary>
        /// Compares the full form of path, ignoring case, with the running executable and two fixed
        /// file names in BaseDirectory.
        /// </summary>
        internal static bool IsOwnImage(string path)
        {
            string full = Path.GetFullPath(path);
            return string.Equals(full, Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), StringComparison.OrdinalIgnoreCase)
                || string.Equals(full, Path.Combine(Globals.BaseDirectory, "Patcher.exe"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(full, Path.Combine(Globals.BaseDirectory, "BelraNo-Patcher.exe"), StringComparison.OrdinalIgnoreCase);
        }
    }
}
