/*
 * Sets up and runs replication between a client and a server SQL Server database with Microsoft
 * Sync Framework, using settings stored in the EinstellungDatenbankReplikation table. The
 * constructor stores the settings connection string, reads the client and server connection
 * strings from that table, and creates (but does not open) the two SqlConnection fields that every
 * later method shares. ReplikationsServerEinstellen has to run before
 * ReplikationsclientEinstellen, because the client reads its scope description from the
 * provisioned server. DatenbankenSynchronisieren then syncs that scope, and
 * LoeschenReplikationseinstellungenBeiServerUndClient removes it from both sides. Every method
 * works on the same scope name, and most failures come back as message strings or console output
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServer;

namespace V3_Klassensammlung.Datenbankreplikation
{
    public class DatenbankReplikation
    {
        /// <summary>
        /// ClientConn is the local side and ServerConn the remote side of every provisioning and
        /// sync call; both stay null when either stored connection string is missing or empty.
        /// </summary>
        private SqlConnection ClientConn;
        private SqlConnection ServerConn;
        /// <summary>
        /// Points at the database holding the EinstellungDatenbankReplikation table; each settings
        /// lookup opens its own connection with this string.
        /// </summary>
        private string _ConnectionstringderReplikationsEinstellungen;

        public DatenbankReplikation(string connectionstringderReplikationsEinstellungen)
        {
            // Must be assigned before the two lookups below, because
            // GetConnectionstringDatenbankreplikation reads the settings through this string.
            _ConnectionstringderReplikationsEinstellungen = connectionstringderReplikationsEinstellungen;
            var strclientConnectionstring = GetConnectionstringDatenbankreplikation(false);
            var strServerConnectionstring = GetConnectionstringDatenbankreplikation(true);
            // The connections are created only as a pair: if either setting is missing or empty,
            // neither field is set.
            if (!string.IsNullOrEmpty(strclientConnectionstring) && !string.IsNullOrEmpty(strServerConnectionstring))
            {
                //ClientconnectionstringInitialisieren
                try
                {
                    // An exception here is swallowed and leaves ClientConn null; the connection is
                    // only created here, not opened.
                    ClientConn = new SqlConnection(strclientConnectionstring);
                }
                catch (Exception)
                {
                }
                //ServerconnectionstringInitialisieren
                try
                {
                    ServerConn = new SqlConnection(strServerConnectionstring);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Ermittelt die Synchronisierungsrichtung aus einem String
        /// </summary>
        /// <returns>Synchronisierungsrichtung für die Datenbanksynchronisation</returns>
        private SyncDirectionOrder GetSynchronisierungsrichtungAusString(string strSynchronisierungsrichtung)
        {
            SyncDirectionOrder enumrichtung;

            // Matching is exact and case-sensitive, so null, an unknown value or another casing
            // such as "upload" falls to the default DownloadAndUpload.
            switch (strSynchronisierungsrichtung)
            {
                case "Download":
                    enumrichtung = SyncDirectionOrder.Download;
                    break;
                case "DownloadAndUpload":
                    enumrichtung = SyncDirectionOrder.DownloadAndUpload;
                    break;
                case "Upload":
                    enumrichtung = SyncDirectionOrder.Upload;
                    break;
                case "UploadAndDownload":
                    enumrichtung = SyncDirectionOrder.UploadAndDownload;
                    break;
                default:
                    enumrichtung = SyncDirectionOrder.DownloadAndUpload;
                    break;
            }
            return enumrichtung;
        }

        /// <summary>
        /// Liest den entsprechenden ConnectionstringDatenbankreplikation aus den Einstellungen aus.
        /// </summary>
        public string GetConnectionstringDatenbankreplikation(bool istServerconnectionstringBenoetigt)
        {
            string strServerOderClient;
            string strConnetionstring;
            // Both branches differ only in the setting name; a missing row or a failed query gives
            // null from the lookup, which becomes an empty string.
            if (istServerconnectionstringBenoetigt)
            {//Soll der Serverconnectionstring ermittelt werden
                strServerOderClient = "ServerConnectionstring";
                var objecttmp = GetEinstellungausDatenbank(strServerOderClient, "Einstellungswert");
                if (objecttmp == null)
                {
                    strConnetionstring = "";
                }
                else
                {
                    // A NULL column value arrives as DBNull, whose ToString gives an empty string,
                    // so it also ends up as "".
                    strConnetionstring = objecttmp.ToString();
                }

            }
            else
            {//Soll der Clientconnectionstring ermittelt werden
                strServerOderClient = "ClientConnectionstring";
                var objecttmp = GetEinstellungausDatenbank(strServerOderClient, "Einstellungswert");
                if (objecttmp == null)
                {
                    strConnetionstring = "";
                }
                else
                {
                    strConnetionstring = objecttmp.ToString();
                }
            }
            // Only a non-empty string is rebuilt, so callers can keep treating empty as not
            // configured. The builder writes ConnectTimeout into the string, so every connection
            // made from it gets this timeout. A malformed string makes the builder throw here.
            if (!string.IsNullOrEmpty(strConnetionstring))
            {
                //Timeoutwert setzen
                var connBuilder = new SqlConnectionStringBuilder(strConnetionstring);
                connBuilder.ConnectTimeout = 6000000;
                strConnetionstring = connBuilder.ConnectionString;
            }
            return strConnetionstring;
        }

        /// <summary>
        /// Ermittelt für die übergebene Bezeichnung des Einstellungsparameters den Wert aus der Datenbank
        /// </summary>
        public object GetEinstellungausDatenbank(string bezeichnungEinstellung, string datenbankfeld)
        {
            //Connectionstring aufbauen
            var objconn = new SqlConnection(_ConnectionstringderReplikationsEinstellungen);
            //Querystring aufbauen
            var strQuery = "SELECT * FROM EinstellungDatenbankReplikation WHERE BezeichnungEinstellung = @BezeichnungEinstellung";
            // Erstellen Sie ein SqlCommand-Objekt und SqlConnection-Objekt übergeben.
            var objCommand = new SqlCommand(strQuery, objconn);
            // The setting name goes in as a parameter, not as part of the SQL text; a null name is
            // sent as an empty string.
            objCommand.Parameters.AddWithValue("@BezeichnungEinstellung", bezeichnungEinstellung ?? "");

            //Erstellen Sie ein SqlDataReader-Objekt zum Lesen des Data Stream-Objektes
            SqlDataReader objDataReader;

            object objWert = null;

            // Opening and executing share one try: any failure is written to the console and
            // returned as null, the same result as a missing row, so callers can't tell the two
            // apart.
            try
            {
                // Öffnen Sie die Verbindung
                if (objconn.State == System.Data.ConnectionState.Open)
                {
                    objconn.Close();
                }
                objconn.Open();

                //Den SQL-Befehl für DatenbankConnection ausführen
                objDataReader = objCommand.ExecuteReader();
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "Datenbankreplikation GetConnectionstringDatenbankreplikation:" + Environment.NewLine +
                    "Die Verbindung konnte nicht aufgebaut werden, siehe Fehlermeldungen:" + Environment.NewLine +
                    ex.Message + Environment.NewLine);
                return null;
            }
            // Greifen Sie auf die Wertspalte der 'EinstellungDatenbankReplikation'-Tabelle zu.
            while (objDataReader.Read())
            {
                // If several rows share the name, each one overwrites the previous value, so the
                // last row read wins; with no rows objWert stays null. datenbankfeld must name a
                // column of the table, or the indexer throws outside any try.
                objWert = objDataReader[datenbankfeld];
            }
            // Schließen Sie den DataReader und die Verbindungsobjekte
            try
            {
                // Errors while closing are ignored, so the value already read is still returned.
                if (objconn.State == System.Data.ConnectionState.Open)
                {
                    objconn.Close();
                }
            }
            catch (Exception)
            {
            }
            return objWert;
        }

        /// <summary>
        /// Legt die Einstellungen für einen Server fest.
        /// </summary>
        public string ReplikationsServerEinstellen(List<string> zuUeberwachendeTabellen)
        {
            string strRueckgabe;
            var strTmp = "Die Einstellungen für den SERVER wurden erfolgreich übernommen.";
            // Create sync scope description for our service requirements
            var replikationsberreichBeschreibung = new DbSyncScopeDescription("V3Replikationsberreich");
            // Table descriptions are read from the server database; at the first table that fails,
            // the error text is returned and the server is left unchanged.
            var blnHatGeklappt = TabellenDerReplikationHinzufuegen(ref replikationsberreichBeschreibung, zuUeberwachendeTabellen, out strRueckgabe);
            if (!blnHatGeklappt) {
                return strRueckgabe;
            }
            

            // Create sync scope provisioning object and apply it
            var scopeProvisioning = new SqlSyncScopeProvisioning(ServerConn, replikationsberreichBeschreibung);
            // Applies the same timeout value used in the connection strings to the provisioning
            // commands.
            scopeProvisioning.CommandTimeout = 6000000;
            // Set the default creation properties for tables and tracking objects
            scopeProvisioning.SetCreateTableDefault(DbSyncCreationOption.CreateOrUseExisting);

            try
            {
                // check if sync scope already exists
                if (scopeProvisioning.ScopeExists("V3Replikationsberreich"))
                {
                    // A WPF message box blocks until the user answers. Yes removes the whole
                    // existing scope so that Apply provisions it again from the new description;
                    // No returns without any change to the server.
                    var abfrage = System.Windows.MessageBox.Show("Soll die Replikation auf dem SERVER aufgefrischt werden?", "SERVER Refreshen?",
                        System.Windows.MessageBoxButton.YesNo);
                    if (abfrage == System.Windows.MessageBoxResult.Yes)
                    {
                        // Alles kommt weg
                        var scopeDepro = new SqlSyncScopeDeprovisioning(ServerConn);
                        scopeDepro.DeprovisionScope("V3Replikationsberreich");
                    }
                    else
                    {
                        return "Servereinstellungen wurden übersprungen.";
                    }
                }
                // provision server database
                scopeProvisioning.Apply();

            }
            catch (Exception)
            {
                // The exception detail is dropped; only this fixed message tells the caller that
                // the check, the removal or the provisioning failed.
                strTmp = "Bei den Einstellungen für den SERVER ist ein Fehler aufgetreten.";
            }
            return strTmp;
        }

        /// <summary>
        /// Provisions the client from the scope description stored on the server, so the server
        /// must be provisioned first. That read happens before the try, so its exceptions reach the
        /// caller. The refresh prompt and error handling work as in the server setup.
        /// </summary>
        public string ReplikationsclientEinstellen()
        {
            var strTmp = "Die Einstellungen für den CLIENT wurden erfolgreich übernommen.";
            // Create client database objects
            var replikationsberreichBeschreibung = SqlSyncDescriptionBuilder.GetDescriptionForScope("V3Replikationsberreich", ServerConn);
            // Create sync scope provisioning object and apply it
            var scopeProvisioning = new SqlSyncScopeProvisioning(ClientConn, replikationsberreichBeschreibung);
            scopeProvisioning.CommandTimeout = 6000000;
            try
            {
                // check if sync scope already exists
                if (scopeProvisioning.ScopeExists("V3Replikationsberreich"))
                {
                    var abfrage = System.Windows.MessageBox.Show("Soll die Replikation auf dem CLIENT aufgefrischt werden?", "CLIENT Refreshen?",
                        System.Windows.MessageBoxButton.YesNo);
                    if (abfrage == System.Windows.MessageBoxResult.Yes)
                    {
                        // Alles kommt weg
                        var scopeDepro = new SqlSyncScopeDeprovisioning(ClientConn);
                        scopeDepro.DeprovisionScope("V3Replikationsberreich");
                    }
                    else
                    {
                        return "Clienteinstellungen wurden übersprungen.";
                    }
                    
                }
                // provision client database                
                scopeProvisioning.Apply();
            }
            catch (Exception)
            {
                strTmp = "Beim setzen der Einstellungen für den CLIENT ist ein Fehler aufgetreten.";
            }
            return strTmp;
        }

        /// <summary>
        /// Legt die Tabellen fest, die von der Replikation beachtet werden sollen.
        /// </summary>
        private bool TabellenDerReplikationHinzufuegen(ref DbSyncScopeDescription replikationsberreichBeschreibung, List<string> zuUeberwachendeTabellen, out string fehlermeldung)
        {
            // An empty list returns true with no tables. Tables added before a failing one stay in
            // the description, but the caller discards it when false comes back.
            foreach (var s in zuUeberwachendeTabellen)
            {
                try
                {
                    // Each name is resolved against the server database, so a table that exists
                    // only on the client fails here.
                    var objdescription = SqlSyncDescriptionBuilder.GetDescriptionForTable(s, ServerConn);
                    replikationsberreichBeschreibung.Tables.Add(objdescription);
                }
                catch (Exception ex) {
                    var strEx = "";
                    if (ex != null)
                    {
                        strEx = ex.ToString();
                    }
                    fehlermeldung = "Klasse: Datenbankreplikation, Funktion: TabellenDerReplikationHinzufuegen, Exception:" + strEx;
                    return false;
                }
            }
            fehlermeldung = "";
            return true;
        }

        public string DatenbankenSynchronisieren()
        {
            //Ermittle die vorzunehmende Änderungsrichtung
            var objecttmp = GetEinstellungausDatenbank("Synchronisationsrichtung", "Einstellungswert");
            // Used only when no direction setting can be read; a stored value that isn't
            // recognised becomes DownloadAndUpload in GetSynchronisierungsrichtungAusString
            // instead.
            var strRichtung = "UploadAndDownload";
            if (objecttmp != null)
            {
                strRichtung = objecttmp.ToString();
            }
            SyncDirectionOrder enumRichtung = GetSynchronisierungsrichtungAusString(strRichtung);
            var strMeldung = "";
            // Perform the actual synchronization
            var syncOrchestrator = new SyncOrchestrator();
            // The client is the local provider and the server the remote one, so Upload sends
            // client changes to the server and Download brings server changes to the client.
            syncOrchestrator.LocalProvider = new SqlSyncProvider("V3Replikationsberreich", ClientConn);
            syncOrchestrator.RemoteProvider = new SqlSyncProvider("V3Replikationsberreich", ServerConn);
            syncOrchestrator.Direction = enumRichtung;
            try
            {
                syncOrchestrator.Synchronize();
                strMeldung = "V3_Datenbanksynchronisation: Die Synchronisation war erfolgreich.";
            }
            catch (Exception ex)
            {
                // Collects the message plus up to two levels of inner exceptions; their ToString
                // includes type, message and stack trace.
                strMeldung = "Meldung der Synchronisation: " + ex.Message + Environment.NewLine;
                if (ex.InnerException != null)
                {
                    strMeldung = strMeldung + Environment.NewLine + "InnerException: " +
                                 ex.InnerException.ToString();
                    if (ex.InnerException.InnerException != null)
                    {
                        strMeldung = strMeldung + Environment.NewLine + "InnerException2: " +
                                     ex.InnerException.InnerException.ToString();
                    }
                }
            }
            // The server connection string is appended on success and failure alike, with the
            // Password entry removed. For example, a string containing User ID=u;Password=p keeps
            // User ID=u and loses the password part.
            var serverConnBuilder = new SqlConnectionStringBuilder(ServerConn.ConnectionString);
            serverConnBuilder.Remove("Password");
            strMeldung = strMeldung + "ServerConnectionstring: " + serverConnBuilder.ConnectionString;
            return strMeldung;
        }

        /// <summary>
        /// Removes the scope from server and client independently: a failure on the server side is
        /// logged and the client is still processed, and a null connection skips that side.
        /// </summary>
        public void LoeschenReplikationseinstellungenBeiServerUndClient()
        {
            if (ServerConn != null)
            {
                try
                {
                    var scopeDepro = new SqlSyncScopeDeprovisioning(ServerConn);
                    scopeDepro.DeprovisionScope("V3Replikationsberreich");
                }
                catch (Exception ex) {
                    Console.WriteLine("Datenbankreplikation LoeschenReplikationseinstellungenBeiServerUndClient:" + Environment.NewLine + "Server wurde nicht gelöscht, siehe Fehlermeldungen:" + Environment.NewLine + ex.Message + Environment.NewLine);
                    // Waits for a key press only where a console is attached; without one ReadKey throws.
                    if (!Console.IsInputRedirected)
                    {
                        Console.ReadKey();
                    }
                }
            }
            if (ClientConn != null)
            {
                try
                {
                    var scopeDepro = new SqlSyncScopeDeprovisioning(ClientConn);
                    scopeDepro.DeprovisionScope("V3Replikationsberreich");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Datenbankreplikation LoeschenReplikationseinstellungenBeiServerUndClient:" + Environment.NewLine + "Client wurde nicht gelöscht, siehe Fehlermeldungen:" + Environment.NewLine + ex.Message + Environment.NewLine);
                    if (!Console.IsInputRedirected)
                    {
                        Console.ReadKey();
                    }
                }
            }
            
        }
    }
}
