/*
 * Performs the update. It reads AutoUpdate.ini for the server URL and fetches update.txt into a
 * temp folder under the common application data directory. It then compares that list with the
 * update.old saved by the last successful run, downloads only the entries that differ, copies them
 * to their targets and finally starts a follow-up executable. Fields carry state between init and
 * the WebClient event handlers, which run on the UI thread while init spins on
 * Application.DoEvents. The constructor must run first because it sets pfad and creates the data
 * folders; on any failure the form shows a message, update.old is deleted and the follow-up
 * program still starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;

namespace UniversalAutoUpdate
{
    /// <summary>
    /// Dies ist die Klasse, wo die CommunikationsRoutinen abgelegt sind
    /// </summary>
    class Kommunikation
    {
        /// <summary>
        /// Form that receives the progress and error display calls.
        /// </summary>
        private Form1 fenster;
        /// <summary>
        /// Directory of this executable, ending in a backslash; it is built in the constructor and
        /// written to updaterpfad.dat.
        /// </summary>
        private string eigenerPfad = "";
        /// <summary>
        /// Data folder under CommonApplicationData, ending in a backslash; temp files and relative
        /// copy targets go below it.
        /// </summary>
        private string pfad;
        /// <summary>
        /// Lines of update.old, or an empty array when that file does not exist.
        /// </summary>
        private string[] bestand;
        /// <summary>
        /// Lines of the freshly downloaded update.txt.
        /// </summary>
        private string[] neu;

        /// <summary>
        /// One client handles the update.txt download and every file download.
        /// </summary>
        WebClient WC = new WebClient();

        /// <summary>
        /// Kosntruktor
        /// </summary>
        /// <param name="inst">Die Hauptform</param>
        public Kommunikation(Form1 inst)
        {
            this.fenster = inst;

            // Administrator rights decide only whether the folder ACLs are adjusted below.
            WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool hasAdministrativeRight = pricipal.IsInRole(WindowsBuiltInRole.Administrator);

            Uri uri = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            string path = uri.LocalPath;

            // Drops the last segment, the file name: "C:\Tools\Upd\AutoUpdate.exe" splits into C:,
            // Tools, Upd and AutoUpdate.exe, and the loop joins the first three into
            // "C:\Tools\Upd\".
            string[] pathTeile = path.Split('\\', '/');

            for (int i = 0; i < pathTeile.Length - 1; i++)
            {
                eigenerPfad = eigenerPfad + pathTeile[i] + "\\";
            }

            pfad = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\SEBedienterminal\\";
            if (!Directory.Exists(pfad))
            {
                Directory.CreateDirectory(pfad);
                // temp is created here only together with the main folder; init creates it again
                // if it is missing.
                Directory.CreateDirectory(pfad + "\\temp");
            }

            if (hasAdministrativeRight)
            {
                // Resolves the Everyone group through its well-known SID, so the name matches the
                // localized account names that the ACL returns.
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                NTAccount WindowsEveryone = everyone.Translate(typeof(NTAccount)) as NTAccount;
                String everyoneName = WindowsEveryone.ToString();

                try
                {
                    DirectoryInfo info = new DirectoryInfo(pfad);
                    DirectorySecurity sec = info.GetAccessControl();
                    AuthorizationRuleCollection acl = sec.GetAccessRules(true, true, typeof(NTAccount));
                    bool alreadyExisting = false;

                    // Any rule for Everyone, whatever its rights, counts as present, so the grant
                    // below is added at most once.
                    foreach (FileSystemAccessRule ace in acl)
                    {

                        if (ace.IdentityReference.ToString() == everyoneName)
                        {
                            alreadyExisting = true;
                        }
                    }

                    if (!alreadyExisting)
                    {
                        // Full control for Everyone, inherited by subfolders and files, lets later
                        // runs without administrator rights write into these folders.
                        sec.AddAccessRule(new FileSystemAccessRule(everyoneName,
                                                                   FileSystemRights.FullControl,
                                                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                   PropagationFlags.NoPropagateInherit,
                                                                   AccessControlType.Allow));
                        info.SetAccessControl(sec);

                        info = new DirectoryInfo(pfad + "\\temp");
                        sec = info.GetAccessControl();
                        sec.AddAccessRule(new FileSystemAccessRule(everyoneName,
                                                                   FileSystemRights.FullControl,
                                                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                   PropagationFlags.NoPropagateInherit,
                                                                   AccessControlType.Allow));
                        info.SetAccessControl(sec);
                        
                    }
                    
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show("Fehler beim setzen der Rechte");
                }
            }
            
            // Written on every start, with or without administrator rights.
            File.WriteAllText(pfad + "updaterpfad.dat", eigenerPfad);
        }


        /// <summary>
        /// Folgende Files werden heruntergeladen werden
        /// </summary>
        List<string> toDownload;

        /// <summary>
        /// Set by the completion handler; init's wait loop ends on it.
        /// </summary>
        bool downloadComplete;
        bool downloadError;
        string downloadFileName;
        /// <summary>
        /// One-based index of the current file, shown as "Datei Nr".
        /// </summary>
        int downloadZaehler;
        DateTime downloadStartTime;
        string downloadTargetPath;
        /// <summary>
        /// Average rate in Kb per second, computed in the progress handler.
        /// </summary>
        long KbSec;
        long aktFileSize;
        bool copyError;

        string[] ini;

        /// <summary>
        /// init stops when the ini has no UPDATEURL entry, so this value is always replaced before
        /// any download.
        /// </summary>
        string UpdatePath = "http://www.updateserver.example/update/bedienterminalV2/";

        string Run = "";




        /// <summary>
        /// Startet die Updateroutine
        /// </summary>
        public void init()
        {
            try
            {
                bool updatePathFound = false;
                // Relative path, so the file is read from the current working directory. Lines
                // have the form key=value with a trimmed, case-insensitive key; a known key
                // without '=' throws IndexOutOfRangeException, which the catch below turns into a
                // message.
                ini = File.ReadAllLines("AutoUpdate.ini");
                foreach (string var in ini)
                {
                    string[] teile = var.Split('=');
                    switch (teile[0].Trim().ToUpper())
                    {
                        case "UPDATEURL":
                            UpdatePath = teile[1].Trim();
                            updatePathFound = true;
                            break;

                        case "TITLE":
                            fenster.Text = "AutoUpdate für " + teile[1].Trim();
                            break;

                        case "RUN":
                            Run = teile[1].Trim();
                            break;
                    } 
                }

                if (!updatePathFound)
                {
                    throw new Exception("Keine URL in INI-File");
                }
            }
            catch (Exception ex)
            {
                // A missing ini, a missing URL or a malformed line is shown for five seconds, and
                // then the follow-up program starts without an update.
                fenster.showMeldung(ex.Message);
                startSoftware();
                return;
            }

            toDownload = new List<string>();

            // update.old lists the entries installed by the last successful run and serves as the
            // comparison baseline.
            if (File.Exists(pfad + "\\temp\\update.old"))
            {
                bestand = File.ReadAllLines(pfad + "\\temp\\update.old");
            }
            else
            {
                bestand = new string[0];
            }

            DirectoryInfo di = new DirectoryInfo(pfad + "\\temp");
            if (!di.Exists)
            {
                Directory.CreateDirectory(pfad + "\\temp");
            }

            try
            {
                // The tick count is added as a query string so each request has a distinct URL,
                // which keeps caches from serving an old list.
                WC.DownloadFile(UpdatePath + "update.txt?" + DateTime.Now.Ticks, pfad + "\\temp\\update.txt");
            }
            catch (Exception ex)
            {
                fenster.showMeldung("Fehler beim Download der Updateinformationen:\n" + ex.Message);
                startSoftware();
                return;
            }

            if (File.Exists(pfad + "\\temp\\update.txt"))
            {
                
                neu = File.ReadAllLines(pfad + "\\temp\\update.txt");
            }
            else
            {
                return;
            }

            // update.txt holds comma-separated lines: file name first, target folder second, and a
            // third field that is compared against update.old. A RUN line names the program and
            // overrides the ini value.
            foreach (string var in neu)
            {
                string[] teile = var.Split(',');
                switch (teile[0].ToUpper().Trim())
                {
                    case "RUN":
                        if (teile.Length > 1)
                        {
                            Run = teile[1].Trim();
                        }
                        break;

                }

            }

            if (Run == "")
            {
                fenster.showMeldung("Kein RUN Eintrag in Updateinformationen!\nUpdate abgebrochen!");
                startSoftware();
                return;
            }


            // A new line "a.dll,bin,7" is skipped when update.old holds "a.dll,x,7", because only
            // the name and the third field are compared; "a.dll,bin,8" is queued. RUN lines and
            // lines with fewer than two fields are never queued, and a two-field line is always
            // queued because a match needs three fields on both sides.
            for (int i = 0; i < neu.GetUpperBound(0) + 1; i++)
            {


                string[] neuZeile = neu[i].Split(',');

                bool gleich = false;
                if (neuZeile[0].Trim().ToUpper() == "RUN" || neuZeile.Length < 2)
                {
                    gleich = true;
                }
                else
                {
                    for (int j = 0; j < bestand.GetUpperBound(0) + 1; j++)
                    {
                        string[] bestandZeile = bestand[j].Split(',');
                        if (bestandZeile.Length > 2 && neuZeile.Length > 2 && bestandZeile[0].Trim() == neuZeile[0].Trim() && bestandZeile[2].Trim() == neuZeile[2].Trim())
                        {
                            gleich = true;
                            break;
                        }
                    }
                    if (!gleich)
                    {
                        toDownload.Add(neu[i]);
                    }
                }

            }

            downloadError = false;
            downloadZaehler = 0;
            // Downloads run one at a time: each async download is awaited by pumping messages
            // until the completion handler sets downloadComplete, and the first error ends the
            // loop.
            foreach (string var in toDownload)
            {
                downloadZaehler++;
                string[] varTeile = var.Split(',');
                downloadFileName = varTeile[0].Trim();

                downloadComplete = false;

                WC.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WC_DownloadProgressChanged);
                WC.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(WC_DownloadFileCompleted);

                Uri dateiURI = new Uri(UpdatePath + varTeile[0].Trim());
                downloadStartTime = DateTime.Now;
                WC.DownloadFileAsync(dateiURI, pfad + "\\temp\\" + downloadFileName);

                while (!downloadComplete)
                {
                    Application.DoEvents();
                }

                if (downloadError)
                {
                    break;
                }
            }

            if (!downloadError)
            {

                downloadZaehler = 0;
                copyError = false;
                foreach (string var in toDownload)
                {
                    downloadZaehler++;
                    string[] varTeile = var.Split(',');
                    downloadFileName = varTeile[0].Trim();
                    downloadTargetPath = varTeile[1].Trim();

                    // "ABS:D:\App" becomes the absolute path "D:\App"; any other value is relative
                    // to pfad, so "bin" becomes pfad + "\bin". A trailing backslash is added
                    // afterwards.
                    if (varTeile[1].Trim().Length > 4 && varTeile[1].Trim().Substring(0, 4).ToUpper() == "ABS:")
                    {
                        downloadTargetPath = varTeile[1].Trim().Substring(4);
                    }
                    else
                    {
                        downloadTargetPath = pfad + "\\" + varTeile[1].Trim();
                    }


                    // The copy phase reports each file as 100 percent at 0 Kb/sek.
                    fenster.updateProgress("Copy: " + varTeile[0].Trim(), 100, downloadZaehler, toDownload.Count, 0);

                    if (downloadTargetPath != "")
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(downloadTargetPath);
                        if (!dirInfo.Exists)
                        {
                            Directory.CreateDirectory(downloadTargetPath);
                        }
                    }

                    if (!downloadTargetPath.EndsWith("\\"))
                    {
                        downloadTargetPath = downloadTargetPath + "\\";
                    }

                    try
                    {
                        // Overwrites an existing target. The first failure stops copying, and
                        // files copied before it stay in place.
                        File.Copy(pfad + "\\temp\\" + varTeile[0].Trim(), downloadTargetPath + varTeile[0].Trim(), true);
                    }
                    catch
                    {
                        copyError = true;
                        break;
                    }

                }
                if (copyError)
                {
                    fenster.showCopyError(downloadFileName);
                    startSoftware();
                    return;
                }



                // The old list is deleted so update.txt can take its name, since File.Move fails
                // when the target exists; the moved file becomes the baseline for the next
                // comparison.
                clearUpdateInfo();

                File.Move(pfad + "\\temp\\update.txt", pfad + "\\temp\\update.old");

                startSoftware();

            }
            else
            {
                // downloadFileName still holds the failed file, because the loop broke right after
                // it.
                fenster.showDownloadError(downloadFileName);
                startSoftware();
            }

        }



        /// <summary>
        /// Update-Software fertig
        /// </summary>
        private void startSoftware()
        {
            startSoftware("");
        }
        /// <summary>
        /// Update-Software fertig
        /// </summary>
        /// <param name="cmd"></param>
        public void startSoftware(string cmd)
        {
            try
            {
                // Run is overwritten here, so every path through init launches
                // SEBTUpdaterUpdate.exe from pfad, whatever the RUN entry said.
                Run = "SEBTUpdaterUpdate.exe";
                ProcessStartInfo info = new ProcessStartInfo(pfad + Run, cmd);
                info.UseShellExecute = true;

                System.Diagnostics.Process.Start(info);

            }
            catch (Exception ex)
            {
                // A start failure is shown for five seconds, and then the application exits.
                fenster.showMeldung(ex.Message + "\n" + pfad + Run + " " + cmd);
                Application.Exit();
            }

        }

        /// <summary>
        /// löschen der Updaterdateien
        /// </summary>
        public void clearUpdateInfo()
        {
            // Resets attributes such as read-only that would make File.Delete fail; File.Delete
            // does nothing when the file is missing.
            if (File.Exists(pfad + "\\temp\\update.old"))
            {
                File.SetAttributes(pfad + "\\temp\\update.old", FileAttributes.Normal);
            }

            File.Delete(pfad + "\\temp\\update.old");
        }


        #region WC_DownloadFileCompleted Event

        private void WC_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The error is recorded, but the completion flag is set either way, so the wait loop
            // in init always ends and then checks downloadError.
            if (e.Error != null)
            {
                downloadError = true;
            }

            fenster.updateProgress("Complete: " + downloadFileName, 100, downloadZaehler, toDownload.Count, KbSec);
            downloadComplete = true;
        }

        #endregion

        #region WC_DownloadProgressChanged Event

        private void WC_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            aktFileSize = e.TotalBytesToReceive;

            long up = e.BytesReceived;
            up = up / 1024;

            int sec;
            DateTime now = DateTime.Now;
            TimeSpan diff = now.Subtract(downloadStartTime);
            // The rate is an average since the download started, in whole seconds with a floor of
            // 1 to avoid division by zero: 3000 Kb after 2.7 s gives sec = 2 and 1500 Kb/sek.
            sec = (int)diff.TotalSeconds;
            if (sec < 1)
            {
                sec = 1;
            }
            KbSec = up / sec;

            fenster.updateProgress("Downloading: " + downloadFileName + " (" + (int)(e.BytesReceived / 1024) + "Kb/" + (int)(e.TotalBytesToReceive / 1024) + "Kb)", e.ProgressPercentage, downloadZaehler, toDownload.Count, KbSec);
        }

        #endregion

    }
}
