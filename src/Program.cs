/*
 * Fetches an XML update manifest, reads the download link of one named item from it, saves that
 * package as an MSI file in the user's temp folder and installs it silently through msiexec with
 * an elevation request. Main runs download then install in order, stops at the first failure and
 * logs each outcome through Trace. A marker file on the C drive makes it read the test manifest
 * URL instead of the live one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;


namespace WebInstaller
{
    class Program
    {
        private const string LGCSMG_REQUEST_SERVER = "https://update-server.example:49002/client/app/live_update.jsp";
        private const string LGCLOUD_TEST_SERVER = "http://test-update.example/airdrive_update/debug_path.jsp";

        static void Main(string[] args)
        {
            bool result = false;
            // The file name is fixed, so each run overwrites any package left by an earlier run.
            string installerPath = Path.Combine(Path.GetTempPath(), "AirDrive.msi");
            
            // Step 1. Download installer from CSMG
            if (IsTestMode())
            {
                Trace.WriteLine("Get test version!");

                result = DownloadInstaller(LGCLOUD_TEST_SERVER, installerPath);
            }
            else
            {
                result = DownloadInstaller(LGCSMG_REQUEST_SERVER, installerPath);
            }
            if (!result)
            {
                Trace.WriteLine("Failed to download installer!");
                
                return;
            }
            Trace.WriteLine("Downloaded installer at " + installerPath);
            
            // Step 2. Install
            result = RunInstaller(installerPath);
            if (!result)
            {
                Trace.WriteLine("Failed to install package!");

                return;
            }
            Trace.WriteLine("Install completed!");
        }

        private static bool IsTestMode()
        {
            // Only the marker file's existence matters; its contents are never read.
            return File.Exists("C:\\test.mode");
        }

        /// <summary>
        /// Download Installer from CSMG
        /// After download this function will the check the existence of downloaded package
        /// </summary>
        /// <param name="installerPath">Path of downloaded installer update package(msi)</param>
        private static bool DownloadInstaller(string serverURL, string installerPath)
        {
            // Every failure ends in false instead of an exception reaching Main: for example, a
            // manifest without the item makes GetDownloadURL return null, and DownloadFile then
            // throws on the null URL.
            try
            {
                string downloadURL = GetDownloadURL(serverURL);
                using(var webClient = new WebClient())
                {
                    webClient.DownloadFile(downloadURL, installerPath);
                }
                
                // check existence
                return File.Exists(installerPath);
            }
            catch(Exception)
            {
                return false;
            }
        }

        private static string GetDownloadURL(string serverURL)
        {
            XmlDocument doc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            // A DOCTYPE in the manifest is skipped rather than processed or rejected with an
            // exception.
            settings.DtdProcessing = DtdProcessing.Ignore;
            using (XmlReader reader = XmlReader.Create(serverURL, settings))
            {
                doc.Load(reader);
            }
            // The path is relative to the document node, so the root element must be named
            // response; the first matching item under update_items is used.
            XmlNode item = doc.SelectSingleNode("response/update_items/item[@name='LG_AIRDRIVE_QA']");
            if (item != null)
            {
                // If the item has no url attribute, the indexer yields null and this line throws,
                // which DownloadInstaller catches.
                return item.Attributes["url"].Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Run installer downloaded from installerPath
        /// </summary>
        private static bool RunInstaller(string installerPath)
        {
            try
            {
                Process install = new Process();
                install.StartInfo.FileName = "msiexec";
                install.StartInfo.Arguments = string.Format("/i \"{0}\" /quiet", installerPath);
                // The runas verb only requests elevation when the shell starts the process, so
                // UseShellExecute must stay true.
                install.StartInfo.UseShellExecute = true;
                install.StartInfo.Verb = "runas"; // Administrator run

                install.Start();
                // ExitCode can only be read after the process has ended, so this call blocks until
                // msiexec finishes.
                install.WaitForExit();
                // msiexec succeeded: 0, or 3010/1641 when a restart is needed
                return install.ExitCode == 0 || install.ExitCode == 3010 || install.ExitCode == 1641;
            }
            catch (Exception)
            {
                // Failed to execute installation
                return false;
            }
        }
    }
}
