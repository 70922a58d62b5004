/*
 * Integration tests for DiensteVerwalten and Installer. An xUnit class fixture starts a local FTP
 * server over a temporary folder holding Version.txt files. The tests then create service registry
 * keys and version folders under EinstellungenTests.V3Ordner, call the update, path, start/stop
 * and log members, and check the returned messages and which folders remain. Every registry key a
 * test creates is removed again in its finally block. The last test runs the service host under
 * mono-service and ends it with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using V3_Klassensammlung.Dienste;
using Xunit;

namespace V3.Tests
{
    /// <summary>
    /// Startet Debians pyftpdlib auf Port 21 (updates.example zeigt über /etc/hosts auf 127.0.0.1)
    /// über einem Ordner, in dem nur V3_KBMPruefung eine Version.txt hat
    /// </summary>
    public class FtpServer : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) gives each fixture instance its own
        /// server root.
        /// </summary>
        public readonly string Ordner = Path.Combine(Path.GetTempPath(), "V3Ftp" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tests use this file version twice: as the content of the server's Version.txt and as the
        /// name of the installed version folder, so that both sides compare equal.
        /// </summary>
        public readonly string Version = FileVersionInfo.GetVersionInfo(typeof(DiensteVerwalten).Assembly.Location).FileVersion;
        private readonly Process _Prozess;

        public FtpServer()
        {
            // Only V3_KBMPruefung gets a Version.txt here. V3_Vertragspruefung never gets one, and
            // the update-failure test relies on that.
            Directory.CreateDirectory(Path.Combine(Ordner, "V3_Services", "V3_KBMPruefung"));
            File.WriteAllText(Path.Combine(Ordner, "V3_Services", "V3_KBMPruefung", "Version.txt"), Version);
            _Prozess = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 21 -u update-benutzer -P \"<FTP_PASSWORT>\" -d \"" + Ordner + "\"") { UseShellExecute = false });
            // Polls every 200 ms until the server accepts connections. After the attempt with
            // versuch == 50 (51 attempts, about 10 seconds) the SocketException is rethrown.
            for (int versuch = 0; ; versuch++)
            {
                try
                {
                    // The connection is closed at once; it only proves that the port is listening.
                    new TcpClient("127.0.0.1", 21).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (versuch == 50) throw;
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // The server process is killed before its root folder is deleted.
            _Prozess.Kill();
            Directory.Delete(Ordner, true);
        }
    }

    /// <summary>
    /// xUnit creates one FtpServer before the first test of this class, shares it across all of
    /// them and disposes it after the last one.
    /// </summary>
    public class DiensteTests : IClassFixture<FtpServer>
    {
        /// <summary>
        /// The service name is appended to this key path to address a single service entry.
        /// </summary>
        private const string Dienstschluessel = @"SYSTEM\CurrentControlSet\Services\";
        private const string KeinUpdate = "Der Dienst wurde erfolgreich geprüft, es wurde kein aktuelles Update gefunden.";
        private readonly FtpServer _Ftp;

        public DiensteTests(FtpServer ftp)
        {
            _Ftp = ftp;
        }

        [Fact]
        public void UpdateMitGleicherVersionLoeschtNurAndereVersionsordner()
        {
            string dienstwurzel = EinstellungenTests.V3Ordner + @"\Nordlicht Systeme AG\V3_Services\V3_KBMPruefung";
            // One folder carries the version the server reports and one an older version. After an
            // update without a newer version, only the first folder may remain.
            Directory.CreateDirectory(dienstwurzel + @"\" + _Ftp.Version);
            Directory.CreateDirectory(dienstwurzel + @"\0.9.0.0");
            using (RegistryKey dienst = Registry.LocalMachine.CreateSubKey(Dienstschluessel + "V3_KBMPruefung"))
            {
                // The quoted ImagePath points at the assembly itself, so its version equals the
                // one on the server.
                dienst.SetValue("ImagePath", "\"" + typeof(DiensteVerwalten).Assembly.Location + "\"");
            }
            try
            {
                using (var dienste = new DiensteVerwalten())
                {
                    Assert.Equal(KeinUpdate, dienste.DienstUpdaten(enumKSDienstnamen.V3_KBMPruefung));
                }
                Assert.True(Directory.Exists(dienstwurzel + @"\" + _Ftp.Version));
                Assert.False(Directory.Exists(dienstwurzel + @"\0.9.0.0"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Dienstschluessel + "V3_KBMPruefung");
            }
        }

        [Fact]
        public void UpdateVergleichtVersionenTeilweiseUndBehaeltInstallierteVersion()
        {
            string dienstwurzel = EinstellungenTests.V3Ordner + @"\Nordlicht Systeme AG\V3_Services\V3_Datenbankreplikation";
            string versionTxt = Path.Combine(_Ftp.Ordner, "V3_Services", "V3_Datenbankreplikation", "Version.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(versionTxt));
            // Starts without a service folder, so the first call sees nothing installed.
            if (Directory.Exists(dienstwurzel)) Directory.Delete(dienstwurzel, true);

            // Nicht installiert, Serverversion unlesbar, kein Dienstordner
            File.WriteAllText(versionTxt, "unbekannt");
            // An unparsable server version with nothing installed still yields the no-update
            // message rather than an error.
            Assert.Equal(KeinUpdate, new DiensteVerwalten().DienstUpdaten(enumKSDienstnamen.V3_Datenbankreplikation));

            // Installiert ist 1.0.0.0, der Server hat das ältere 0.99.0.0
            File.WriteAllText(versionTxt, "0.99.0.0");
            // This stale version folder must be removed by the call below.
            Directory.CreateDirectory(dienstwurzel + @"\0.5.0.0");
            // The installed exe is a copy of the assembly, placed in a folder named after its own
            // file version. This makes the installed version equal _Ftp.Version.
            string installierteDatei = dienstwurzel + @"\" + _Ftp.Version + @"\V3_Datenbankreplikation.exe";
            Directory.CreateDirectory(Path.GetDirectoryName(installierteDatei));
            File.Copy(typeof(DiensteVerwalten).Assembly.Location, installierteDatei);
            using (RegistryKey dienst = Registry.LocalMachine.CreateSubKey(Dienstschluessel + "V3_Datenbankreplikation"))
            {
                // Unlike the first test, this ImagePath is not quoted, so both forms are
                // exercised.
                dienst.SetValue("ImagePath", installierteDatei);
            }
            try
            {
                Assert.Equal(KeinUpdate, new DiensteVerwalten().DienstUpdaten(enumKSDienstnamen.V3_Datenbankreplikation));
                Assert.True(Directory.Exists(dienstwurzel + @"\" + _Ftp.Version));
                Assert.False(Directory.Exists(dienstwurzel + @"\0.5.0.0"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Dienstschluessel + "V3_Datenbankreplikation");
            }
        }

        [Fact]
        public void UpdateOhneVersionTxtMeldetFtpFehler()
        {
            using (var dienste = new DiensteVerwalten())
            {
                // The server has no Version.txt for this service. Only the message prefix is
                // fixed, and any details may follow it.
                Assert.StartsWith("Es konnte nicht auf den FTP-Server verbunden werden (Version.txt)", dienste.DienstUpdaten(enumKSDienstnamen.V3_Vertragspruefung));
            }
        }

        [Fact]
        public void PfadDesDienstesAusImagePath()
        {
            // The variable is referenced as %V3_TESTORDNER% in the ImagePath below and must be
            // expanded in the result.
            Environment.SetEnvironmentVariable("V3_TESTORDNER", "/opt/v3");
            using (RegistryKey dienst = Registry.LocalMachine.CreateSubKey(Dienstschluessel + "V3_Testdienst"))
            {
                dienst.SetValue("ImagePath", "\"%V3_TESTORDNER%/Dienst.exe\" -start");
            }
            try
            {
                var dienste = new DiensteVerwalten();
                // The expected result has the quotes and the "-start" argument removed and the
                // variable expanded.
                Assert.Equal("/opt/v3/Dienst.exe", dienste.GetExecutablePathForService("V3_Testdienst", RegistryView.Default, false));
                // When the last argument is false, an unknown service gives an empty string; when
                // it is true, it throws ArgumentException.
                Assert.Equal("", dienste.GetExecutablePathForService("V3_Unbekannt", RegistryView.Default, false));
                Assert.Throws<ArgumentException>(() => dienste.GetExecutablePathForService("V3_Unbekannt", RegistryView.Default, true));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Dienstschluessel + "V3_Testdienst");
            }
        }

        [Fact]
        public void NichtInstallierterDienst()
        {
            var dienste = new DiensteVerwalten();
            // No V3_KBMPruefung key exists here, because the first test deletes it in finally and
            // xUnit runs the tests of one class one after another.
            Assert.Equal("Dienst wurde nicht installiert!", dienste.StarteDienst("V3_KBMPruefung"));
            Assert.Equal("Dienst wurde nicht installiert!", dienste.BeendeDienst("V3_KBMPruefung"));
            Assert.False(dienste.PruefeObDienstLaeuft(enumKSDienstnamen.V3_KBMPruefung));
        }

        [Fact]
        public void LogUndLoeschen()
        {
            // The log is removed first so that exactly two lines can be counted.
            File.Delete(EinstellungenTests.V3Ordner + @"\V3-ServiceupdaterLog.txt");
            // Two separate instances append to the same log file.
            new DiensteVerwalten().LogSchreiben("Eintrag 1");
            new DiensteVerwalten().LogSchreiben("Eintrag 2");
            string[] zeilen = File.ReadAllLines(EinstellungenTests.V3Ordner + @"\V3-ServiceupdaterLog.txt");
            Assert.Equal(2, zeilen.Length);
            Assert.EndsWith(": Eintrag 2", zeilen[1]);
            // The timestamp prefix is the line minus ": Eintrag 1". DateTime.Parse throws, and so
            // fails the test, if that prefix is not a date.
            DateTime.Parse(zeilen[0].Substring(0, zeilen[0].Length - ": Eintrag 1".Length));

            string ordner = Path.Combine(Path.GetTempPath(), "V3Loeschen" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ordner, "Unterordner"));
            // An empty string means success; the folder is removed together with its subfolder.
            Assert.Equal("", Installer.LoescheAlleDateienInPfad(ordner));
            Assert.False(Directory.Exists(ordner));
            // On a folder that no longer exists, the call returns a message containing the
            // exception type instead of throwing.
            Assert.Contains("DirectoryNotFoundException", Installer.LoescheAlleDateienInPfad(ordner));
        }

        [Fact]
        public void DienstProtokolliertJedenDienstnamenUndEndetNachSigterm()
        {
            string log = EinstellungenTests.V3Ordner + @"\V3-ServiceupdaterLog.txt";
            File.Delete(log);
            // A unique lock file keeps this mono-service run from clashing with other instances.
            string sperrdatei = Path.Combine(Path.GetTempPath(), "V3ServiceUpdater" + Guid.NewGuid().ToString("N") + ".lock");
            // --no-daemon keeps the service in the foreground, so dienst.Id is the process that
            // receives SIGTERM later.
            Process dienst = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + sperrdatei + " V3ServiceUpdater.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            });
            try
            {
                string[] namen = Enum.GetNames(typeof(enumKSDienstnamen));
                // Waits at most 100 × 200 ms = 20 s until every enumKSDienstnamen name appears in
                // the log followed by " : ".
                for (int versuch = 0; versuch < 100 && !namen.All(n => File.Exists(log) && File.ReadAllText(log).Contains(n + " : ")); versuch++)
                {
                    Thread.Sleep(200);
                }
                string inhalt = File.ReadAllText(log);
                // Stricter than the wait loop: each name must also be preceded by ": ".
                Assert.All(namen, n => Assert.Contains(": " + n + " : ", inhalt));

                // Waits only for the kill command itself; the service's own exit is checked on the
                // next line.
                Process.Start("kill", "-TERM " + dienst.Id).WaitForExit();
                Assert.True(dienst.WaitForExit(20000));
            }
            finally
            {
                // If the service did not stop after SIGTERM or an assertion failed, it is killed
                // so that no process is left running.
                if (!dienst.HasExited) dienst.Kill();
            }
        }
    }
}
