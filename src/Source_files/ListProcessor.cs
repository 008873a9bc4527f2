/*
 * Parses one patch list line into a Globals.PatchFile and appends it to Globals.Files. Blank lines
 * and lines starting with # are skipped. Any malformed entry throws InvalidDataException naming
 * its line number, and a throw adds nothing to the list.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Patcher.Source_files
{
    static class ListProcessor
    {
        public static void AddFile(string fileLine, int lineNumber)
        {
            if (string.IsNullOrWhiteSpace(fileLine))
                return;

            string entry = fileLine.Trim();
            if (entry.StartsWith("#", StringComparison.Ordinal))
                return;
            // A line containing | is split on it; otherwise it is split on spaces and tabs, so a
            // name with a space works only in the | form. Either form must yield exactly a name, a
            // hash and a size, as in "data/a.bin|<hash>|1024".
            string[] part = entry.Contains("|") ? entry.Split('|') : entry.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (part.Length != 3)
                throw new InvalidDataException("Hibás patchlista-sor (" + lineNumber + "): " + fileLine);

            string relativeName = part[0].Trim();
            string sha = part[1].Trim().ToLowerInvariant();
            long size;
            if (!IsSha256(sha))
                throw new InvalidDataException("A patchlista " + lineNumber + ". sorában nem 64 karakteres SHA-256 hash található.");
            // NumberStyles.None accepts digits only, so "-5", "+5" and "1,024" are rejected, while
            // 0 is allowed.
            if (!long.TryParse(part[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 0)
                throw new InvalidDataException("Hibás fájlméret a patchlista " + lineNumber + ". sorában.");

            // The local path is resolved before the checks below, so the duplicate test compares
            // resolved paths.
            string full = Common.GetSafeLocalPath(relativeName);
            // Caps the list at 4096 entries and each file at 16 GiB.
            if (Globals.Files.Count >= 4096 || size > 16L * 1024 * 1024 * 1024)
                throw new InvalidDataException("Túl nagy frissítési lista vagy fájl.");
            // Duplicates are found by full local path ignoring case, so two spellings of the same
            // file are caught.
            if (Globals.Files.Any(file => string.Equals(file.FullName, full, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Ismétlődő fájl a frissítési listában: " + relativeName);
            Globals.Files.Add(new Globals.PatchFile { RelativeName = Common.NormalizeRelativePath(relativeName), FullName = full, Sha256 = sha, Size = size });
        }

        private static bool IsSha256(string value)
        {
            // The hash is lower-cased before this check, so a hash that passes holds only digits
            // and a to f.
            return value.Length == 64 && value.All(IsHexCharacter);
        }

        private static bool IsHexCharacter(char value)
        {
            return value >= '0' && value <= '9' || value >= 'a' && value <= 'f' || value >= 'A' && value <= 'F';
        }
    }
}
