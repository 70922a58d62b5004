/*
 * Calls the class library the way a V3 program would and prints each result, with args[0] as the
 * connection string throughout, so the argument must be present. First the config files are
 * created, then the connection string is stored in V3Config and read back. The database is added
 * to the database list and removed again, and the same string is written to the registry and read
 * back. Next the installed V3 services are counted and started. Last, replication reads its server
 * and client connection strings from the settings table, synchronizes, and deletes its settings on
 * both sides.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Win32;
using V3_Klassensammlung.Datenbankreplikation;
using V3_Klassensammlung.Dienste;
using V3_Klassensammlung.EinstellungenHelper;

namespace Beispiel
{
    /// <summary>
    /// Beispiel: ruft die Klassensammlung so auf, wie es ein V3-Programm tut, und gibt jedes Ergebnis aus.
    /// Argument: Connectionstring der Datenbank mit der Tabelle EinstellungDatenbankReplikation.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // ConfigHelper
            Console.WriteLine("ConfigAnlegenV3: " + ConfigHelper.ConfigAnlegenV3(Guid.NewGuid()));
            Console.WriteLine("ConfigAnlegenKSImport: " + ConfigHelper.ConfigAnlegenKSImport());
            ConfigHelper.SetInhaltAusConfigFuerUebergebenenEinstellungsnamen(enumConfigHelperNodename.StandardConnectionstring, args[0], enumConfigName.V3Config);
            Console.WriteLine("StandardConnectionstring (Config): " + ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.StandardConnectionstring, enumConfigName.V3Config));
            var datenbank = new SqlConnectionStringBuilder(args[0]);
            ConfigHelper.ConfigAnlegenDBListeErweitern(datenbank);
            Console.WriteLine("Datenbankliste: " + string.Join(" | ", ConfigHelper.HoleConfigDBListe()));
            // The entry is removed by Data Source and Initial Catalog joined with no separator
            // (srv2 and V3 give the key srv2V3), so the entry added just above is the one removed.
            ConfigHelper.ConfigDBListeEintragEntfernen(datenbank.DataSource + datenbank.InitialCatalog);
            Console.WriteLine("Datenbankliste nach dem Entfernen: " + ConfigHelper.HoleConfigDBListe().Count + " Einträge");

            // RegistryHelper
            using (var registry = new RegistryHelper())
            {
                registry.SetRegistryInhaltHinzu(RegistryHelper.enumEinstellungswerteDerRegistry.StandardConnectionstring, args[0], RegistryValueKind.String);
                Console.WriteLine("StandardConnectionstring (Registry): " + registry.GetRegistryInhaltHinzu(RegistryHelper.enumEinstellungswerteDerRegistry.StandardConnectionstring.ToString()));
            }

            // DiensteVerwalten
            using (var dienste = new DiensteVerwalten())
            {
                Console.WriteLine("Installierte V3-Dienste: " + dienste.GetKSDienste().Count);
                foreach (var ergebnis in dienste.StarteAlleDienste())
                {
                    Console.WriteLine("Starten " + ergebnis.Key + ": " + ergebnis.Value);
                }
                // The path is wrapped in quotes so an empty result is still visible in the output.
                Console.WriteLine("Pfad V3_Datenbankreplikation: \"" + dienste.GetExecutablePathForService(enumKSDienstnamen.V3_Datenbankreplikation.ToString(), RegistryView.Default, false) + "\"");
            }

            // DatenbankReplikation
            var replikation = new DatenbankReplikation(args[0]);
            // true gives the server connection string and false the client one, both read from the
            // settings table of the database named in args[0].
            Console.WriteLine("ServerConnectionstring: " + replikation.GetConnectionstringDatenbankreplikation(true));
            Console.WriteLine("ClientConnectionstring: " + replikation.GetConnectionstringDatenbankreplikation(false));
            Console.WriteLine(replikation.DatenbankenSynchronisieren());
            replikation.LoeschenReplikationseinstellungenBeiServerUndClient();
            Console.WriteLine("Replikationseinstellungen bei Server und Client gelöscht.");
        }
    }
}
