/*
 * Tests ConfigHelper and RegistryHelper against the shared V3 folder under CommonDocuments and the
 * real registry, which is why parallel runs are switched off. The config test starts from deleted
 * files and creates both configs. It then writes and reads values, and checks that a second
 * ConfigAnlegenV3 keeps existing values and fills an empty StationID. The database list test adds
 * entries so that one replaces another, then removes entries by key. The registry test writes with
 * one helper instance and reads with another.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Win32;
using V3_Klassensammlung.EinstellungenHelper;
using Xunit;

// Alle Tests teilen den Ordner \V3, die Registry und den FTP-Port 21
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace V3.Tests
{
    public class EinstellungenTests
    {
        /// <summary>
        /// The path is joined with a backslash, so these tests expect Windows paths.
        /// </summary>
        internal static readonly string V3Ordner = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3";

        [Fact]
        public void ConfigsWerdenAngelegtGelesenGeaendertUndLeereStationIDNeuVergeben()
        {
            // Deleting the files first makes both Anlegen calls find no config and return true.
            File.Delete(V3Ordner + @"\V3Config.xml");
            File.Delete(V3Ordner + @"\KSImportConfig.xml");
            Guid station = Guid.NewGuid();

            Assert.True(ConfigHelper.ConfigAnlegenV3(station));
            Assert.True(ConfigHelper.ConfigAnlegenKSImport());
            var ksImport = new XmlDocument();
            ksImport.Load(V3Ordner + @"\KSImportConfig.xml");
            // The created KSImport config has exactly 8 child nodes under its root KSImportConfig.
            Assert.Equal(8, ksImport.SelectSingleNode("KSImportConfig").ChildNodes.Count);
            Assert.Equal("false", ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.ImportAutomatischStarten, enumConfigName.KSImportConfig));
            Assert.Equal(station.ToString(), ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.EinstellungStationID, enumConfigName.V3Config));

            Assert.True(ConfigHelper.SetInhaltAusConfigFuerUebergebenenEinstellungsnamen(enumConfigHelperNodename.StandardConnectionstring, "Data Source=a", enumConfigName.V3Config));
            Assert.Equal("Data Source=a", ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.StandardConnectionstring, enumConfigName.V3Config));

            // Vorhandene Config: nur prüfen, eine leere StationID bekommt eine neue Guid
            ConfigHelper.SetInhaltAusConfigFuerUebergebenenEinstellungsnamen(enumConfigHelperNodename.EinstellungStationID, "", enumConfigName.V3Config);
            Assert.False(ConfigHelper.ConfigAnlegenV3(station));
            string neueStation = ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.EinstellungStationID, enumConfigName.V3Config);
            // The Guid passed to ConfigAnlegenV3 is not reused for the emptied StationID.
            Assert.NotEqual(station.ToString(), neueStation);
            // Guid.Parse throws for text that is not a Guid, so this line is itself the check.
            Guid.Parse(neueStation);
            // The second ConfigAnlegenV3 call leaves the connection string written earlier in
            // place.
            Assert.Equal("Data Source=a", ConfigHelper.GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename.StandardConnectionstring, enumConfigName.V3Config));
        }

        [Fact]
        public void DatenbanklisteErweitertErsetztUndEntfernt()
        {
            File.Delete(V3Ordner + @"\Datenbanken.xml");
            // With no list file the result is null, not an empty list.
            Assert.Null(ConfigHelper.HoleConfigDBListe());

            ConfigHelper.ConfigAnlegenDBListeErweitern(new SqlConnectionStringBuilder(@"Data Source=srv\SQL;Initial Catalog=V3;User ID=a"));
            // Same Data Source and Initial Catalog as the entry above, so this entry replaces it.
            // The list keeps one srv\SQL entry, now with User ID=b, still in first place.
            ConfigHelper.ConfigAnlegenDBListeErweitern(new SqlConnectionStringBuilder(@"Data Source=srv\SQL;Initial Catalog=V3;User ID=b"));
            ConfigHelper.ConfigAnlegenDBListeErweitern(new SqlConnectionStringBuilder(@"Data Source=srv2;Initial Catalog=V3;User ID=c"));
            Assert.Equal(new[] { @"Data Source=srv\SQL;Initial Catalog=V3;User ID=b", "Data Source=srv2;Initial Catalog=V3;User ID=c" }, ConfigHelper.HoleConfigDBListe());

            // The key is the data source followed directly by the catalog, here srv\SQLV3.
            ConfigHelper.ConfigDBListeEintragEntfernen(@"srv\SQL" + "V3");
            Assert.Equal(new[] { "Data Source=srv2;Initial Catalog=V3;User ID=c" }, ConfigHelper.HoleConfigDBListe());

            // Katalogname mit Leerzeichen
            ConfigHelper.ConfigAnlegenDBListeErweitern(new SqlConnectionStringBuilder("Data Source=srv2;Initial Catalog=V3 Daten;User ID=d"));
            // The key srv2V3 removes the catalog V3 entry, not the new "V3 Daten" one, so only an
            // exact key matches. The result also shows the builder quoting a catalog name that
            // contains a space.
            ConfigHelper.ConfigDBListeEintragEntfernen("srv2" + "V3");
            Assert.Equal(new[] { "Data Source=srv2;Initial Catalog=\"V3 Daten\";User ID=d" }, ConfigHelper.HoleConfigDBListe());
        }

        [Fact]
        public void RegistryStandardConnectionstringSetzenUndLesen()
        {
            using (var registry = new RegistryHelper())
            {
                Assert.True(registry.SetRegistryInhaltHinzu(RegistryHelper.enumEinstellungswerteDerRegistry.StandardConnectionstring, "Data Source=reg", RegistryValueKind.String));
            }
            // A second instance reads what the first one wrote before it was disposed, so the
            // value outlives the helper that set it.
            using (var registry = new RegistryHelper())
            {
                Assert.Equal("Data Source=reg", registry.GetRegistryInhaltHinzu("StandardConnectionstring"));
            }
        }
    }
}
