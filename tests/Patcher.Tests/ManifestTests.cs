/*
 * Checks ParseManifest against accepted and rejected patch lists, using the static Globals.Files
 * list that Dispose empties after each test. One list mixes a comment, a blank line, CRLF endings
 * and rows separated by pipes and by spaces. Every other case must throw InvalidDataException and
 * leave the list empty.
 */
using System;
using System.IO;
using Patcher.Source_files;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// The rules of ListDownloader.ParseManifest.
    /// </summary>
    public class ManifestTests : IDisposable
    {
        /// <summary>
        /// A well-formed 64-character hash, used wherever a row needs one.
        /// </summary>
        static readonly string Hash = new string('a', 64);

        public void Dispose()
        {
            Globals.Files.Clear();
        }

        [Fact]
        public void ListKeepsEveryEntryAndSkipsCommentsAndBlankLines()
        {
            // The second row uses spaces and an uppercase hash. The asserts expect the hash stored
            // lowercase, the full path under the base directory and a size of 2.
            ListDownloader.ParseManifest("# patch list\r\npack/a.bin|" + Hash + "|1\r\n\r\npack/sub/b.bin " + Hash.ToUpperInvariant() + " 2\r\n");
            Assert.Equal(2, Globals.Files.Count);
            Assert.Equal("pack/sub/b.bin", Globals.Files[1].RelativeName);
            Assert.Equal(Path.Combine(Globals.BaseDirectory, "pack", "sub", "b.bin"), Globals.Files[1].FullName);
            Assert.Equal(Hash, Globals.Files[1].Sha256);
            Assert.Equal(2L, Globals.Files[1].Size);
        }

        [Fact]
        public void RejectedListsLeaveNoEntries()
        {
            string row = "pack/a.bin|" + Hash + "|1\n";
            // The cases are empty, whitespace only, comments and blank lines only, a good row plus
            // 4 MiB of spaces that exceeds the length limit, and a bad hash after a good row,
            // which must also drop the good row.
            foreach (string text in new[] { "", " \n\t", "# only a comment\n\n", row + new string(' ', 4 * 1024 * 1024), row + "pack/b.bin|bad|2" })
            {
                Assert.Throws<InvalidDataException>(() => ListDownloader.ParseManifest(text));
                Assert.Empty(Globals.Files);
            }
            // Rows are numbered from 1 in the error.
            var error = Assert.Throws<InvalidDataException>(() => ListDownloader.ParseManifest(row + "# note\npack/b.bin|" + Hash));
            // The faulty row is the third because the comment line is counted too.
            Assert.Contains("(3)", error.Message);
        }
    }
}
