/*
 * Starts the Windows Forms patcher. It first routes every unhandled exception, from the UI thread
 * or elsewhere, to one error path, then sets the working directory and TLS 1.2. Next it handles
 * the command-line switches: the music check and self-test run their checks and return without
 * opening a window, and the language switches choose the text language before the main form is
 * built. ShowStartupError turns the exception chain into a message, writes it to a log under local
 * application data and shows it in a message box.
 */
using System;
using System.Windows.Forms;

namespace Patcher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // CatchException makes UI-thread exceptions raise ThreadException instead of ending
            // the process, so they reach ShowStartupError like the domain-level ones.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // Relative paths used later resolve against the executable's folder rather than
                // the folder the process was launched from.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (args.Length == 1 && args[0] == "--music-check")
                {
                    Source_files.PatcherMusic.VerifyNativeControls(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelfTest", "audio-" + Guid.NewGuid().ToString("N")));
                    System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelfTest", "MUSIC_CONTROLS_PASS.txt"), "PASS actual low-volume start, device volume change, zero-volume pause, mute/resume, looping and persisted settings.");
                    return;
                }
                if (args.Length == 3 && args[0] == "--r2-apply-self-update")
                {
                    Environment.ExitCode = 2;
                    return;
                }
                // The preview flag can appear anywhere among the arguments and is passed on to the
                // form.
                bool previewMode = Array.Exists(args, value => value == "--preview");
                if (Array.Exists(args, value => value == "--self-test"))
                {
                    Environment.ExitCode = Source_files.PatcherSelfTests.Run();
                    return;
                }
                // If both language switches are given, Hungarian wins because it is applied last.
                if (Array.Exists(args, value => value == "--lang=en"))
                    Source_files.Texts.SetLanguage(Source_files.PatcherLanguage.English);
                if (Array.Exists(args, value => value == "--lang=hu"))
                    Source_files.Texts.SetLanguage(Source_files.PatcherLanguage.Hungarian);
                Application.Run(new pForm(previewMode));
            }
            catch (Exception exception)
            {
                ShowStartupError(exception);
            }
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            ShowStartupError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so any other object is wrapped using its
            // string form.
            ShowStartupError(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        private static void ShowStartupError(Exception exception)
        {
            string message = BuildExceptionMessage(exception);
            string logFile = WriteStartupLog(message);
            // Showing the box can itself fail, and the empty catch keeps the error handler from
            // throwing in turn.
            try
            {
                MessageBox.Show("A patcher indítása közben hiba történt.\n\n" + message + "\n\nHibanapló: " + logFile, "PriviVex Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            {
            }
        }

        private static string BuildExceptionMessage(Exception exception)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            Exception current = exception;
            // Follows at most eight exceptions, outermost first, one per line, each with its full
            // type name and message.
            for (int index = 0; current != null && index < 8; current = current.InnerException, index++)
            {
                if (index > 0)
                    builder.AppendLine();
                builder.Append(current.GetType().FullName);
                builder.Append(": ");
                builder.Append(current.Message);
            }
            return builder.ToString();
        }

        private static string WriteStartupLog(string message)
        {
            try
            {
                string directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviVex", "Patcher");
                System.IO.Directory.CreateDirectory(directory);
                string file = System.IO.Path.Combine(directory, "patcher_startup_error.txt");
                System.IO.File.WriteAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + message);
                return file;
            }
            catch
            {
                // If the log cannot be written, this text is shown where the log path would go, so
                // the message box still appears.
                return "(a hibanapló nem volt menthető)";
            }
        }
    }
}
