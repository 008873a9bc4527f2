using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Starts the game client or its config tool from the game folder.
    /// </summary>
    static class Starter
    {
        public static void Start()
        {
            Run(Globals.BinaryName, Globals.GameArguments);
        }

        public static void Config()
        {
            Run(Globals.ConfigName, string.Empty);
        }

        /// <summary>
        /// A missing file or a failed start shows a message instead of throwing.
        /// </summary>
        private static void Run(string name, string arguments)
        {
            string path = Path.Combine(Globals.BaseDirectory, name);
            if (!File.Exists(path))
            {
                MessageBox.Show(Texts.GetText("FILENOTFOUND", name), "R2 Patcher");
                return;
            }
            try
            {
                using (Process.Start(new ProcessStartInfo { FileName = path, Arguments = arguments, WorkingDirectory = Globals.BaseDirectory, UseShellExecute = false })) { }
            }
            catch (Exception exception)
            {
                MessageBox.Show(Texts.GetText("STARTERROR", name, exception.Message), "R2 Patcher");
            }
        }
    }
}
