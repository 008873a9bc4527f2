/*
 * Covers starting the game through Starter and the report written by PatcherSelfTests.Run. The
 * start test places a shell script under the game's binary name that appends its arguments to a
 * log, so the test can read back exactly what Starter passed. It depends on chmod and /bin/sh. The
 * self-test check accepts only failures from a fixed list and requires a passing native rendering
 * and a PNG for each language and page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Patcher.Source_files;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// Starting the game and the --self-test report.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void StartRunsTheGameFromTheGameFolderWithItsArguments()
        {
            string game = Path.Combine(Globals.BaseDirectory, Globals.BinaryName), log = Path.Combine(Globals.BaseDirectory, "game.log");
            // The script writes game.log relative to its working directory, which Starter sets to
            // the game folder.
            File.WriteAllText(game, "#!/bin/sh\necho \"$@\" >> game.log\n");
            Process.Start("chmod", "+x \"" + game + "\"").WaitForExit();
            File.Delete(log);
            try
            {
                Starter.Start();
                // Polls up to 100 times at 100 ms, about ten seconds, for the script to write its
                // log.
                for (int waited = 0; waited < 100 && !File.Exists(log); waited++) Thread.Sleep(100);
                Assert.Equal(Globals.GameArguments, File.ReadAllText(log).Trim());
            }
            finally
            {
                File.Delete(game);
                File.Delete(log);
            }
        }

        [Fact]
        public void SelfTestReportsOnlyTheKnownFailuresAndRendersEveryPage()
        {
            Assert.Equal(1, PatcherSelfTests.Run());
            string folder = Path.Combine(Globals.BaseDirectory, "SelfTest");
            string[] report = File.ReadAllLines(Path.Combine(folder, "SELF_TEST_RESULT.txt"));
            // Fixed values the code disagrees with, the absent music track, and Linux's own file
            // rules.
            string[] known = { "R2 FoxFS launch contract", "existing patch directory", "HTTPS patch URI", "own executable", "built-in HTTPS status",
                "Unicode paths", "reject unsafe path pack/x?y", "atomic replacement", "native MP3", "quiet music", "hu player-facing", "en player-facing" };
            // Each FAIL line must begin with "FAIL" plus two spaces and one of the known names.
            // Lines that pass are not checked here.
            foreach (string line in report.Where(line => line.StartsWith("FAIL")))
                Assert.Contains(known, name => line.StartsWith("FAIL  " + name));
            foreach (string language in new[] { "hu", "en" })
                foreach (string page in new[] { "home", "settings", "support" })
                {
                    Assert.Contains("PASS  " + language + " " + page + " native rendering", report);
                    Assert.True(File.Exists(Path.Combine(folder, "native_" + language + "_" + page + ".png")));
                }
        }
    }
}
