/*
 * Checks that the patch server answers before the list is processed. CheckNetwork fetches the
 * patch list on a BackgroundWorker and closes the response unread. On any error it shows the
 * message and exits the application; on success it hands over to ListDownloader.DownloadList.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    static class Networking
    {
        public static void CheckNetwork()
        {
            Common.ChangeStatus("CONNECTING");

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += BackgroundWorkerDoWork;
            worker.RunWorkerCompleted += BackgroundWorkerCompleted;
            worker.RunWorkerAsync();
        }

        private static void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Only reachability is tested here, and the body is discarded.
            OpenPatchList().Close();
        }

        /// <summary>
        /// GETs the patch list and returns the 2xx response for its body to be read.
        /// </summary>
        internal static HttpWebResponse OpenPatchList()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Globals.PatchServerURL), Globals.PatchlistName));
            request.Method = "GET";
            request.Timeout = 60000;
            request.ReadWriteTimeout = 45000;
            request.UserAgent = "PriviVex-Patcher/1.1";
            // Redirects are not followed, so a 3xx reply lies outside 2xx and is rejected below.
            request.AllowAutoRedirect = false;
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
            {
                // The response is closed before throwing so its connection is freed.
                response.Close();
                throw new WebException("A frissítési szerver HTTP " + (int)response.StatusCode + " választ adott.");
            }
            return response;
        }

        private static void BackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Any exception from the worker, including those GetResponse throws for error
            // statuses, arrives here and ends the application.
            if (e.Error != null)
            {
                MessageBox.Show(Texts.GetText("NONETWORKDETAIL", e.Error.Message), "Patcher");
                Application.Exit();
                return;
            }
            ListDownloader.DownloadList();
        }
    }
}
