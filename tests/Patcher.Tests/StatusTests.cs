/*
 * Checks the world status two ways: through a form that reads the status URL from patcher-ui.json
 * in the game folder, and through ServerStatusService directly with a plain-HTTP URL. Dispose
 * deletes the options file so it does not affect later tests.
 */
using System;
using System.IO;
using Patcher.Source_files;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>
    /// The live world status, from the URL that patcher-ui.json names.
    /// </summary>
    public class StatusTests : IDisposable
    {
        static readonly string Options = Path.Combine(Globals.BaseDirectory, "patcher-ui.json");

        public void Dispose()
        {
            File.Delete(Options);
        }

        [Fact]
        public void WindowShowsTheWorldsFromTheStatusUrlInItsOptions()
        {
            File.WriteAllText(Options, "{ \"ServerStatusUrl\": \"https://patch.example/r2-patcher-status.php\" }");
            using (var form = new pForm())
            {
                // Waits up to 30 seconds, pumping messages, for the first old-world snapshot.
                UpdateTests.Until(() => form.WorldStatus(true) != null, 30);
                // As stubs/status.json answers.
                Assert.True(form.WorldStatus(true).Online);
                Assert.Equal(7, form.WorldStatus(true).Players);
                Assert.Equal(12, form.WorldStatus(false).Players);
                Assert.True(form.ServerOnline);
                // The combined count is the sum of both worlds, 7 + 12 = 19.
                Assert.Equal(19, form.PlayerCount);
            }
        }

        [Fact]
        public void StatusUrlThatIsNotHttpsIsReportedUnknown()
        {
            bool answered = false;
            // The status starts non-null, so the Null assert proves the callback replaced it.
            ServerSnapshot status = new ServerSnapshot();
            using (var service = new ServerStatusService("http://patch.example/r2-patcher-status.php", value => { answered = true; status = value; }))
                service.Refresh();
            Assert.True(answered);
            Assert.Null(status);
        }
    }
}
