/*
 * Hosts the update window. The constructor builds a Kommunikation bound to this form, and the
 * first Activated event runs the whole update synchronously through komm.init() and then exits the
 * application. Kommunikation calls back into updateProgress during downloads and copies, and into
 * the show methods on failure; those block the UI thread while a bar counts down.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace UniversalAutoUpdate
{
    public partial class Form1 : Form
    {
        Kommunikation komm;

        public Form1()
        {
            InitializeComponent();
            
            komm = new Kommunikation(this);

            // Work starts on activation rather than in the constructor, so the window is shown and
            // painted before init() takes over the thread.
            this.Activated += new EventHandler(Form1_Activated);
        }

        /// <summary>
        /// Keeps the update from running again when the form is activated a second time, for
        /// example while DoEvents pumps messages inside init().
        /// </summary>
        bool firstRun = true;

        void Form1_Activated(object sender, EventArgs e)
        {
            // Forces a paint now, because init() blocks the thread that would otherwise draw the
            // window.
            this.Refresh();
            if (firstRun)
            {
                firstRun = false;

                komm.init();
                // Exit always follows init(), because init() starts the follow-up process itself,
                // so the updater ends after a single pass.
                Application.Exit();
            }
        }


        /// <summary>
        /// Aktualisiert die Progressbars
        /// </summary>
        /// <param name="filename">Dateiname, draus meldung wird</param>
        /// <param name="progress">Fortschritt der Datei</param>
        /// <param name="fileNR">Nummer der aktuellen Datei</param>
        /// <param name="totalFiles">Anzahl Dateien insgesamt</param>
        public void updateProgress(string filename, int progress, int fileNR, int totalFiles, long KbSec)
        {
            dateiname.Text = filename;
            dateiname.Update();


            gesamtfortschritt.Text = "Datei Nr: " + fileNR + " von: " + totalFiles + " " + KbSec + "Kb/sek";
            gesamtfortschritt.Update();
            // Maximum is set before Value, so fileNR equal to totalFiles stays inside the bar's
            // range.
            totalProgress.Maximum = totalFiles;

            totalProgress.Value = fileNR;
            totalProgress.Update();

            // progress is taken as a percentage from 0 to 100, the bar's default range.
            fileProgress.Value = progress;
            fileProgress.Update();
            
        }


        /// <summary>
        /// zeigt nach einem kompletten Fehler eine schrift
        /// </summary>
        /// <param name="text">Anzuzeigender Text</param>
        internal void showMeldung(string text)
        {
            gesamtfortschritt.Visible = false;
            totalProgress.Visible = false;
            // Reuses the file bar as a five-second countdown of 5000 ms in 100 ms steps, which is
            // 50 iterations; Sleep blocks the UI thread, so the message stays up before the caller
            // continues.
            fileProgress.Maximum = 5000;

            fileProgress.Value = 5000;

            // Deleting update.old makes every listed file count as new on the next run, which is
            // the full update that the error texts announce.
            komm.clearUpdateInfo();

            dateiname.Text = text;
            dateiname.Update();

            int ticks = 5000;

            while (ticks > 0)
            {
                System.Threading.Thread.Sleep(100);
                ticks = ticks - 100;
                fileProgress.Value = ticks;
            }
        }


        /// <summary>
        /// Anzeige, dass es einen fehler bein Download gab
        /// </summary>
        /// <param name="dateiname">Datei die fehlschlug</param>
        internal void showDownloadError(string dateiname)
        {
            showMeldung("Fehler beim Download der Datei: " + dateiname + "\n\nVolles Update beim nächsten Neustart.");
        }


        /// <summary>
        /// Anzeige, dass es beim kopieren ein Problem gab
        /// </summary>
        /// <param name="downloadFileName">Datei die beim Kopieren fehlschlug</param>
        internal void showCopyError(string downloadFileName)
        {
            showMeldung("Fehler beim Kopieren der Datei: " + downloadFileName + "\n\nVolles Update beim nächsten Neustart.");
        }
    }
}
