/*
 * Manages the Windows services named in enumKSDienstnamen: it reads their status through
 * ServiceController, starts and stops them, and updates them from an FTP server. DienstUpdaten
 * ties these steps together. It reads the service's executable path from the registry and compares
 * that file's version with the version text on the server. It then downloads and unpacks a zip
 * into one folder per version, stops the service, uninstalls the old executable, installs the new
 * one through Installer and starts the service again. Every operation reports its outcome as a
 * German text string instead of throwing, so callers show or log the returned message.
 */
namespace V3_Klassensammlung.Dienste
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.ServiceProcess;
    using System.IO;
    using Microsoft.Win32;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO.Compression;
    using V3_Klassensammlung.Model;

    /// <summary>
    /// Holds no state; Dispose does nothing, so a using block around an instance releases nothing.
    /// </summary>
    public class DiensteVerwalten : IDisposable
    {

        /// <summary>
        /// Standartkonstruktor
        /// </summary>
        public DiensteVerwalten()
        {
        }

        /// <summary>
        /// Prüft ob Dienst läuft
        /// </summary>
        /// <param name="ksDienstname"></param>
        /// <returns></returns>
        public bool PruefeObDienstLaeuft(enumKSDienstnamen ksDienstname)
        { 
            // Reuses GetKSDienste, which queries every listed service, so the result is false both
            // for a service that is not installed (it is left out of that list) and for one in any
            // state other than Running.
            KSDienst dienst = GetKSDienste().FirstOrDefault(ds => ds.Dienstname == ksDienstname.ToString());

            if (dienst != null)
            {
                if(dienst.Dienststatus != ServiceControllerStatus.Running.ToString())
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Holt alle Dienste der Dienstliste, die installiert wurden
        /// </summary>
        /// <returns></returns>
        public List<KSDienst> GetKSDienste()
        {
            List<KSDienst> returnDienstnamenList = new List<KSDienst>();

            // The enum member name is used directly as the service name, so it must match the
            // installed service name exactly.
            foreach(enumKSDienstnamen ksDienstname in Enum.GetValues(typeof(enumKSDienstnamen)))
            {
                ServiceController sc = new ServiceController(ksDienstname.ToString());
                KSDienst dienst = new KSDienst();

                dienst.Dienstname = ksDienstname.ToString();
                // Reading Status throws when no service of that name exists; continue then skips
                // it, so missing services never appear in the list, and the finally block still
                // disposes the controller first.
                try
                {
                    dienst.Dienststatus = sc.Status.ToString();
                }
                catch (Exception)
                {
                    continue;
                }
                finally
                {
                    sc.Dispose();
                }

                returnDienstnamenList.Add(dienst);
            }

            return returnDienstnamenList;
        }

        /// <summary>
        /// Startet einen Dienst
        /// </summary>
        /// <param name="dienstname"></param>
        /// <returns></returns>
        public string StarteDienst(string dienstname)
        {
            string ausgabe = "";

            ServiceController sc = new ServiceController(dienstname);
            
            // Reading Status serves as an existence probe: it throws for a name that is not
            // installed, which gives the early 'not installed' message.
            try
            {
                ServiceControllerStatus status = sc.Status;
            }
            catch (Exception)
            {
                return "Dienst wurde nicht installiert!";
            }

            // Only Stopped and StopPending lead to a start attempt; Running, StartPending, Paused
            // and the other states return a message naming the current status.
            if (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.StopPending))
            {
                try
                {
                    // Start does not wait for Running, and Refresh only reloads the cached status,
                    // so the message means a start was requested, not that the service reached
                    // Running.
                    sc.Start();
                    sc.Refresh();
                    ausgabe = "Dienst wurde gestartet.";
                }
                catch (Exception)
                {
                    // Any exception from Start ends here with the same fixed text, whatever its
                    // cause.
                    ausgabe = "Klasse: DiensteVerwalten, Funktion: StarteDienst. Warscheinlich fehlen V3 die nötigen Rechte um den gewünschten Dienst zu starten, oder dieser wurde auf dem Computer nicht gefunden.";
                }
            }
            else
            {
                ausgabe = "Der Dienst wurde nicht gestartet, weil der Status " + sc.Status.ToString() + " ist!";
            }

            return ausgabe;
        }

        /// <summary>
        /// Startet alle Dienste
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> StarteAlleDienste()
        {
            Dictionary<string, string> rueckgabe = new Dictionary<string, string>();
            
            // Each enum value is tried once, so keys never repeat, and every listed service gets
            // an entry, including those that return the 'not installed' text.
            foreach (enumKSDienstnamen dienst in Enum.GetValues(typeof(enumKSDienstnamen)))
            {
                string ergebnis = StarteDienst(dienst.ToString());
                rueckgabe.Add(dienst.ToString(), ergebnis);
            }

            return rueckgabe;
        }

        /// <summary>
        /// Beendet einen Dienst
        /// </summary>
        /// <param name="dienstname"></param>
        /// <returns></returns>
        public string BeendeDienst(string dienstname)
        {
            string ausgabe = "";
            
            ServiceController sc = new ServiceController(dienstname);

            try
            {
                ServiceControllerStatus status = sc.Status;
            }
            catch(Exception)
            {
                return "Dienst wurde nicht installiert!";
            }

            // A stop is attempted only from Running, Paused or PausePending; Stopped, StopPending
            // and StartPending return the status text instead.
            if (sc.Status.Equals(ServiceControllerStatus.Running) || sc.Status.Equals(ServiceControllerStatus.Paused) || sc.Status.Equals(ServiceControllerStatus.PausePending))
            {
                try
                {
                    sc.Stop();
                    // Blocks for up to 30 seconds. If Stopped is not reached in time,
                    // WaitForStatus throws a timeout exception, which the catch turns into a
                    // message even though the stop request was already sent.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    ausgabe = "Dienst wurde beendet.";
                }
                catch (Exception ex)
                {
                    // The null-conditional operator leaves the InnerException part empty when
                    // there is none.
                    ausgabe = "InnerException: " + ex.InnerException?.ToString() + Environment.NewLine + "Message: " + ex.Message;
                }
            }
            else
            {
                ausgabe = "Der Dienst wurde nicht beendet, weil der Status " + sc.Status.ToString() + " ist!";
            }
            // The refresh happens after the message is built, so it does not change the returned
            // text.
            sc.Refresh();

            return ausgabe;
        }

        /// <summary>
        /// Reads the ImagePath value from the service's key under
        /// HKLM\SYSTEM\CurrentControlSet\Services; registryView selects the 32- or 64-bit registry
        /// view. A missing key either throws ArgumentException or yields an empty string, depending
        /// on throwErrorIfNonExisting.
        /// </summary>
        public string GetExecutablePathForService(string serviceName, RegistryView registryView, bool throwErrorIfNonExisting)
        {
            string registryKey = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
            RegistryKey theServiceKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(registryKey);

            if (theServiceKey == null)
            {
                if (throwErrorIfNonExisting) throw new ArgumentException("Non-existent service: " + serviceName, "serviceName");
                return string.Empty;
            }

            string pathToFile = theServiceKey.GetValue("ImagePath").ToString();
            theServiceKey.Close();

            // ImagePath may hold a quoted path followed by arguments, so the regex keeps only the
            // text between the first pair of quotes: "C:\Dienste\A.exe" -k x becomes
            // C:\Dienste\A.exe. An unquoted value is kept whole, arguments included.
            if (pathToFile.StartsWith("\""))
            {
                pathToFile = Regex.Match(pathToFile, "\"([^\"]+)\"").Groups[1].Value;
            }
            // Expands variables such as %SystemRoot% that ImagePath may contain.
            return Environment.ExpandEnvironmentVariables(pathToFile);
        }

        /// <summary>
        /// Returns the text of the last step reached. The service is started again at the end
        /// whether or not an update happened, but the early returns on FTP or zip errors skip that
        /// restart.
        /// </summary>
        public string DienstUpdaten(enumKSDienstnamen dienstname)
        {
            string rueckgabe = "";
            string FTPVersionsPath = "ftp://updates.example/V3_Services/" + dienstname + "/Version.txt";
            string FTPZipPath = "ftp://updates.example/V3_Services/" + dienstname + "/" + dienstname + ".zip";
            string user = "update-benutzer";
            string passwort = "<FTP_PASSWORT>";
            string installierteVersion = "";
            string ftpVersionsInhalt = "";
            // Passing false means a service without a registry entry yields an empty path. That
            // path fails File.Exists later, so no installed version is read and no uninstall is
            // done.
            string pfadZurAusfuehrendenDatei = GetExecutablePathForService(dienstname.ToString(), RegistryView.Default, false);
            string pfadVolleNeueInstallierDatei;
            string pfadZumOrdnerDienstwurzel;

            //versionsdatei holen von FTP
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(FTPVersionsPath);
            // Version.txt is fetched first. Its whole content, as read, is used both as the
            // version for the comparison and as a folder name in the install path.
            req.Method = WebRequestMethods.Ftp.DownloadFile;
            req.Credentials = new NetworkCredential(user, passwort);
            req.UseBinary = true;
            req.UsePassive = true;
            req.KeepAlive = true;
            
            FtpWebResponse reponse;
            try
            {
                reponse = (FtpWebResponse)req.GetResponse();
            }
            catch (Exception ex)
            {
                // A connection failure ends the method here, before anything is stopped or
                // written.
                return "Es konnte nicht auf den FTP-Server verbunden werden (Version.txt), Details: siehe Sentry! ->" + ex.ToString();
            }

            Stream responseStream = reponse.GetResponseStream();
            ftpVersionsInhalt = new StreamReader(responseStream).ReadToEnd();

            reponse.Close();


            //Versionsnummer der installierten datei auslesen
            if (File.Exists(pfadZurAusfuehrendenDatei))
            {
                // FileVersion comes from the file's version resource; installierteVersion stays
                // empty when the executable is missing.
                installierteVersion = FileVersionInfo.GetVersionInfo(pfadZurAusfuehrendenDatei).FileVersion;
            }


            //Pfade konstruieren
            pfadVolleNeueInstallierDatei = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Nordlicht Systeme AG\V3_Services\" + dienstname.ToString() + @"\" + ftpVersionsInhalt + @"\" + dienstname.ToString() + ".exe";
            // The new executable is expected at
            // CommonDocuments\V3\...\<service>\<version>\<service>.exe, so each version gets its
            // own folder, and the zip is unpacked into that folder.
            pfadZumOrdnerDienstwurzel = Path.GetDirectoryName(pfadVolleNeueInstallierDatei);
            Version alteVersionsnummer;
            Version neueVersionsnummer;

            Version.TryParse(installierteVersion, out alteVersionsnummer);
            Version.TryParse(ftpVersionsInhalt, out neueVersionsnummer);

            if ((alteVersionsnummer ?? new Version(0, 0, 0, 0)) < (neueVersionsnummer ?? new Version(0, 0, 0, 0)))
            {
                FtpWebRequest req2 = (FtpWebRequest)WebRequest.Create(FTPZipPath);
                req2.Method = WebRequestMethods.Ftp.DownloadFile;
                req2.Credentials = new NetworkCredential(user, passwort);


                FtpWebResponse reponse2;
                try
                {
                    reponse2 = (FtpWebResponse)req2.GetResponse();
                }
                catch (Exception ex)
                {
                    return "Es konnte nicht auf den FTP-Server verbunden werden (" + dienstname + ".exe), Details: siehe Sentry! ->" + ex.ToString();
                }
                // The whole zip is buffered in memory before anything is written to disk.
                MemoryStream memoryStream = new MemoryStream();
                reponse2.GetResponseStream().CopyTo(memoryStream);
                reponse2.Close();
               

                if (!Directory.Exists(pfadZumOrdnerDienstwurzel))
                {
                    Directory.CreateDirectory(pfadZumOrdnerDienstwurzel);
                }

                string pfadZipDateiZumDienst = pfadZumOrdnerDienstwurzel + @"\" + enumKSDienstnamen.V3_Vertragspruefung.ToString() + ".zip";
                try
                {
                    File.WriteAllBytes(pfadZipDateiZumDienst, memoryStream.ToArray());
                }
                catch (Exception ex)
                {
                    // On failure the whole version folder is deleted, so a later run starts from
                    // an empty folder.
                    Installer.LoescheAlleDateienInPfad(pfadZumOrdnerDienstwurzel);
                    return "Die ZIP-Datei konnte nicht auf den Computer kopiert werden, Details: siehe Sentry! ->" + ex.ToString();
                }

                try
                {
                    // ExtractToDirectory throws if a file to be extracted already exists, which
                    // also leads to deleting the folder.
                    ZipFile.ExtractToDirectory(pfadZipDateiZumDienst, pfadZumOrdnerDienstwurzel);
                }
                catch (Exception ex)
                {
                    Installer.LoescheAlleDateienInPfad(pfadZumOrdnerDienstwurzel);
                    return "Die ZIP-Datei konnte nicht entpackt werden, Details: siehe Sentry! ->" + ex.ToString();
                }

                // Stops the service before the uninstall so the old executable is no longer
                // running; the stop result is not used.
                BeendeDienst(dienstname.ToString());
                if(File.Exists(pfadZurAusfuehrendenDatei))
                {
                    rueckgabe = Installer.UninstallMe(pfadZurAusfuehrendenDatei);
                }
                // InstallMe deletes the new version folder itself when installation fails, and
                // returns the exception text.
                rueckgabe = Installer.InstallMe(pfadVolleNeueInstallierDatei);
            }
            else
            {
                rueckgabe = "Der Dienst wurde erfolgreich geprüft, es wurde kein aktuelles Update gefunden.";
                // Goes one level up from the version folder to the service folder, whose
                // subfolders are the version folders.
                string pfadOrdnerAbOrdnerServicewurzel = Path.GetDirectoryName(pfadZumOrdnerDienstwurzel);
                string[] directories = Directory.Exists(pfadOrdnerAbOrdnerServicewurzel) ? Directory.GetDirectories(pfadOrdnerAbOrdnerServicewurzel) : new string[0];
                if(directories.Length > 1)
                {
                    foreach(string dir in directories)
                    {
                        if (!dir.Contains(ftpVersionsInhalt) && !dir.Contains(installierteVersion))
                        {
                            string loeschErgebnis = Installer.LoescheAlleDateienInPfad(dir);
                            LogSchreiben(loeschErgebnis);
                        }
                    }
                }
            }
            // Runs after both branches.
            StarteDienst(dienstname.ToString());

            return rueckgabe;
        }

        /// <summary>
        /// Appends a line with a timestamp to the updater log under CommonDocuments\V3; failures to
        /// create the folder or write the file are swallowed, so logging never throws.
        /// </summary>
        public void LogSchreiben(string ausgabe)
        {
            string logPfad = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\V3-ServiceupdaterLog.txt";
            string path = Path.GetDirectoryName(logPfad);

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception)
                {

                }
            }

            try
            {
                File.AppendAllText(logPfad, DateTime.Now.ToString() + ": " + ausgabe + Environment.NewLine);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Dispost die Klasse - Klasse ins GC legen
        /// </summary>
        public void Dispose()
        {
            return;
        }


    }

    /// <summary>
    /// Static helpers around ManagedInstallerClass and folder deletion that return their result as
    /// text.
    /// </summary>
    public class Installer
    {
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Installiert die ausgewählte Exe als Windowsdienst auf dem Computer
        /// </summary>
        /// <param name="exePath"></param>
        /// <returns></returns>
        public static string InstallMe(string exePath)
        {
            try
            {
                // InstallHelper runs the installer components in the given assembly and throws on
                // failure; the catch then deletes the whole folder holding the exe.
                ManagedInstallerClass.InstallHelper(new string[] { exePath });
            }
            catch (Exception ex)
            {
                string pfadOrdnerDerDatei = Path.GetDirectoryName(exePath);
                Installer.LoescheAlleDateienInPfad(pfadOrdnerDerDatei);
                return ex.ToString();
            }

            return "Dienst:" + Path.GetFileNameWithoutExtension(exePath) + " wurde erfolgreich installiert.";
        }


        /// <summary>
        /// Uninstalliert die ausgewählte Exe als Windowsdienst auf dem Computer
        /// </summary>
        /// <param name="exePath"></param>
        /// <returns></returns>
        public static string UninstallMe(string exePath)
        {
            try
            {
                // The /u switch makes InstallHelper uninstall instead of install.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", exePath });
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            return "Dienst:" + Path.GetFileNameWithoutExtension(exePath) + " wurde erfolgreich deinstalliert, aber nicht installiert.";
        }

        /// <summary>
        /// Löscht alle Dateien in dem übergebenen Verzeichniss
        /// </summary>
        /// <param name="verzeichniss"></param>
        /// <returns></returns>
        public static string LoescheAlleDateienInPfad(string verzeichniss)
        {
            string rueckgabe= "";
            
            try
            {
                // Deletes the folder recursively, not only its files; an empty return string means
                // success, otherwise it holds the exception text.
                Directory.Delete(verzeichniss, true);
            }
            catch (Exception ex)
            {
               rueckgabe = ex.ToString();
            }

            return rueckgabe;
        }
    }
}
