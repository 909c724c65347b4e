/*
 * Tests the built updater end to end: each test places files on a local HTTP server, runs the
 * updater as a separate process and then checks the server's request log, the files written and
 * the process output. The constructor resets the shared data folder, copies the executables and
 * starts the server loop. Bediene answers requests on a background task and records each path in
 * anfragen. Starte launches the updater and waits for it to finish. Dispose stops the server and
 * removes the per-test folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalAutoUpdate.Tests
{
    /// <summary>
    /// Startet den gebauten Updater wie start.sh (Mono, MONO_IOMAP=all, als nobody, Anzeige aus tests/run.sh)
    /// gegen einen Updateserver auf 127.0.0.1, dessen Dateien und Anfragen der Test kennt.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// This folder is fixed and shared by every test, so the assembly attribute above turns off
        /// parallel runs.
        /// </summary>
        const string Daten = "/usr/share/SEBedienterminal/";
        /// <summary>
        /// Holds the last applied update list. A successful run replaces it with the served
        /// update.txt byte for byte, and a failed run must leave it absent.
        /// </summary>
        const string Alt = Daten + "temp/update.old";
        /// <summary>
        /// Text the follow-up program prints. Every test expects it, so the follow-up program must
        /// start even when the update fails.
        /// </summary>
        const string Gestartet = "SEBTUpdaterUpdate gestartet";
        const UnixFileMode Alle = (UnixFileMode)0x1FF;

        /// <summary>
        /// Served content keyed by path without its leading slash. Any name not in here gets a 404
        /// response.
        /// </summary>
        readonly Dictionary<string, byte[]> dateien = new Dictionary<string, byte[]>();
        /// <summary>
        /// Written by the server task and read by the test thread, so every access takes a lock on
        /// it. Starte clears it before each run.
        /// </summary>
        readonly List<string> anfragen = new List<string>();
        readonly HttpListener server = new HttpListener();
        readonly string url = "http://127.0.0.1:" + FreierPort() + "/";
        /// <summary>
        /// The updater's own folder, unique per test instance. A successful run writes its path
        /// into updaterpfad.dat.
        /// </summary>
        readonly string arbeit = Path.Combine(Path.GetTempPath(), "uau-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Target folder for ABS: entries. Only created by a test or by the updater, so Dispose
        /// checks whether it exists first.
        /// </summary>
        readonly string abs = Path.Combine(Path.GetTempPath(), "uau-abs-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            // Walks up from the output folder until it finds one that contains stubs, and builds
            // both executable paths from there.
            string wurzel = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(wurzel, "stubs")))
            {
                wurzel = Path.GetDirectoryName(wurzel);
            }

            // Datenordner wie nach dem ersten Lauf eines Administrators, mit dem Folgeprogramm und einem alten Stand
            if (Directory.Exists(Daten))
            {
                // Deleted and rebuilt so that no earlier test's files or update.old carry over.
                Directory.Delete(Daten, true);
            }
            Directory.CreateDirectory(Daten + "temp");
            // The updater runs as nobody, not as the test's user, and must be able to write into
            // both folders.
            File.SetUnixFileMode(Daten, Alle);
            File.SetUnixFileMode(Daten + "temp", Alle);
            File.Copy(Path.Combine(wurzel, "stubs/SEBTUpdaterUpdate/bin/Release/net48/SEBTUpdaterUpdate.exe"), Daten + "SEBTUpdaterUpdate.exe");
            // An old state in which alt.txt is at version 1. The tests only check whether this
            // file is replaced or removed.
            File.WriteAllText(Alt, "alt.txt, daten, 1");

            Directory.CreateDirectory(arbeit);
            File.Copy(Path.Combine(wurzel, "src/UniversalAutoUpdate/bin/Release/net48/UniversalAutoUpdate.exe"), Path.Combine(arbeit, "UniversalAutoUpdate.exe"));

            server.Prefixes.Add(url.Replace("127.0.0.1", "*"));
            server.Start();
            // Runs until Dispose closes the listener.
            Task.Run(Bediene);
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync throw, which ends Bediene through its
            // catch block.
            server.Close();
            Directory.Delete(arbeit, true);
            if (Directory.Exists(abs))
            {
                Directory.Delete(abs, true);
            }
        }

        static int FreierPort()
        {
            // Port 0 lets the system pick a free loopback port, which is then released for the
            // HttpListener.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        async Task Bediene()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await server.GetContextAsync();
                }
                catch
                {
                    // Stop or Close on the listener lands here and ends the loop.
                    return;
                }
                // For example, "/a.txt" becomes "a.txt", which matches both the keys in dateien
                // and the entries in anfragen.
                string name = ctx.Request.Url.AbsolutePath.TrimStart('/');
                lock (anfragen)
                {
                    anfragen.Add(name);
                }
                if (dateien.TryGetValue(name, out byte[] inhalt))
                {
                    await ctx.Response.OutputStream.WriteAsync(inhalt);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        }

        void Biete(string name, string inhalt)
        {
            dateien[name] = Encoding.UTF8.GetBytes(inhalt);
        }

        string Ini()
        {
            return "UPDATEURL=" + url + "\r\nTITLE=Test\r\n";
        }

        /// <summary>
        /// Startet den Updater in seinem Ordner mit dieser AutoUpdate.ini (null: keine); gibt seine Ausgabe und die des Folgeprogramms zurück.
        /// Über http_proxy kommt auch eine Anfrage an die voreingestellte UpdatePath beim Testserver an (daher "*" statt 127.0.0.1 als Präfix).
        /// </summary>
        string Starte(string ini)
        {
            string iniDatei = Path.Combine(arbeit, "AutoUpdate.ini");
            // File.Delete does not throw when the file is missing, so a previous run's ini is
            // simply removed.
            File.Delete(iniDatei);
            if (ini != null)
            {
                File.WriteAllText(iniDatei, ini);
            }
            lock (anfragen)
            {
                anfragen.Clear();
            }

            // runuser switches to nobody, and env sets the variables for mono. http_proxy sends
            // the updater's HTTP traffic to the test server.
            ProcessStartInfo info = new ProcessStartInfo("runuser") { WorkingDirectory = arbeit, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { "-u", "nobody", "--", "env", "MONO_IOMAP=all", "http_proxy=" + url, "DISPLAY=" + Environment.GetEnvironmentVariable("DISPLAY"), "mono", "UniversalAutoUpdate.exe" })
            {
                info.ArgumentList.Add(arg);
            }
            using Process p = Process.Start(info);
            // Both streams are read at the same time, so a full pipe on one of them cannot block
            // the process.
            Task<string> fehler = p.StandardError.ReadToEndAsync();
            Task<string> ausgabe = p.StandardOutput.ReadToEndAsync();
            // The output task only completes when stdout closes. After 60 seconds the whole
            // process tree is killed and the test fails.
            if (!ausgabe.Wait(60000))
            {
                p.Kill(true);
                Assert.Fail("Der Updater endet nicht");
            }
            fehler.Wait(5000);
            return ausgabe.Result + fehler.Result;
        }

        [Fact]
        public void VollesUpdateKopiertAllesUndStartetFolgeprogramm()
        {
            // The first line names the follow-up program. Each later line is name, target and
            // version: "daten" is a subfolder of Daten, ABS: gives an absolute folder, and an
            // empty target means Daten itself.
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, daten, 1\r\nb.txt, ABS:" + abs + ", 1\r\nc.txt, , 1");
            Biete("a.txt", "A1");
            Biete("b.txt", "B1");
            Biete("c.txt", "C1");

            string ausgabe = Starte(Ini());

            Assert.Contains(Gestartet, ausgabe);
            // The list is fetched first, then each file in its listed order.
            Assert.Equal(new[] { "update.txt", "a.txt", "b.txt", "c.txt" }, anfragen);
            Assert.Equal("A1", File.ReadAllText(Daten + "daten/a.txt"));
            Assert.Equal("B1", File.ReadAllText(abs + "/b.txt"));
            Assert.Equal("C1", File.ReadAllText(Daten + "c.txt"));
            Assert.Equal(dateien["update.txt"], File.ReadAllBytes(Alt));
            // Backslashes are turned into slashes before the comparison. The stored path ends in a
            // separator.
            Assert.Equal(arbeit + "/", File.ReadAllText(Daten + "updaterpfad.dat").Replace('\\', '/'));
        }

        [Fact]
        public void NurGeaenderteDateienWerdenGeholt()
        {
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, daten, 1\r\nb.txt, daten, 1");
            Biete("a.txt", "A1");
            Biete("b.txt", "B1");
            Starte(Ini());

            // Only a.txt goes from version 1 to 2, so b.txt is not requested again.
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, daten, 2\r\nb.txt, daten, 1");
            Biete("a.txt", "A2");
            Starte(Ini());
            Assert.Equal(new[] { "update.txt", "a.txt" }, anfragen);
            Assert.Equal("A2", File.ReadAllText(Daten + "daten/a.txt"));

            // A third run with an unchanged list fetches only update.txt.
            Assert.Contains(Gestartet, Starte(Ini()));
            Assert.Equal(new[] { "update.txt" }, anfragen);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("TITLE=Test\r\nRUN=Terminal.exe")]
        public void FehlerInDenEinstellungen(string ini)
        {
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, daten, 1");

            Assert.Contains(Gestartet, Starte(ini));
            Assert.Empty(anfragen);
            Assert.False(File.Exists(Alt));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FehlerBeiDenUpdateinformationen(bool erreichbarOhneRun)
        {
            // A list without a RUN line. In the false case the server is stopped, so the list
            // cannot be fetched at all.
            Biete("update.txt", "a.txt, daten, 1");
            Biete("a.txt", "A1");
            if (!erreichbarOhneRun)
            {
                server.Stop();
            }

            Assert.Contains(Gestartet, Starte(Ini()));
            Assert.False(File.Exists(Daten + "daten/a.txt"));
            Assert.False(File.Exists(Alt));
        }

        [Fact]
        public void DownloadFehlerKopiertNichts()
        {
            // fehlt.txt is not offered and gets a 404. After that, even the already downloaded
            // a.txt is not copied.
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, daten, 1\r\nfehlt.txt, daten, 1");
            Biete("a.txt", "A1");

            Assert.Contains(Gestartet, Starte(Ini()));
            Assert.Equal(new[] { "update.txt", "a.txt", "fehlt.txt" }, anfragen);
            Assert.False(File.Exists(Daten + "daten/a.txt"));
            Assert.False(File.Exists(Alt));
        }

        [Fact]
        public void KopierFehlerLoeschtDenStand()
        {
            // Created here by the test process rather than by the updater, and the test expects
            // the copy into it to fail and update.old to be removed.
            Directory.CreateDirectory(abs);
            Biete("update.txt", "RUN, Terminal.exe\r\na.txt, ABS:" + abs + ", 1");
            Biete("a.txt", "A1");

            Assert.Contains(Gestartet, Starte(Ini()));
            Assert.False(File.Exists(abs + "/a.txt"));
            Assert.False(File.Exists(Alt));
        }
    }
}
