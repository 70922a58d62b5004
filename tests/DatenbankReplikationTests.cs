using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using V3_Klassensammlung.Datenbankreplikation;
using Xunit;

namespace V3.Tests
{
    /// <summary>
    /// Startet den SQL-Server-Stand-in auf einem freien Port über einem eigenen Tabellenordner
    /// </summary>
    public class SqlServerStandIn : IDisposable
    {
        public readonly int Port;
        /// <summary>
        /// Each fixture instance gets a fresh folder name, so separate runs never share tables.
        /// </summary>
        public readonly string Ordner = Path.Combine(Path.GetTempPath(), "V3SqlTabellen" + Guid.NewGuid().ToString("N"));
        private readonly Process _Prozess;

        public SqlServerStandIn()
        {
            Directory.CreateDirectory(Ordner);
            Port = FreierPort();
            _Prozess = Process.Start(new ProcessStartInfo("mono", "SqlServer.exe " + Port + " \"" + Ordner + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _Prozess.StandardOutput.ReadLine();
        }

        public string Connectionstring(string datenbank)
        {
            return "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + datenbank + ";User ID=sa;Password=geheim";
        }

        public void Einstellungen(params string[] zeilen)
        {
            File.WriteAllLines(Path.Combine(Ordner, "EinstellungDatenbankReplikation.tsv"), zeilen);
        }

        public static int FreierPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _Prozess.Kill();
            Directory.Delete(Ordner, true);
        }
    }

    public class DatenbankReplikationTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn _Sql;

        public DatenbankReplikationTests(SqlServerStandIn sql)
        {
            _Sql = sql;
            // xUnit creates a new test class instance for every test, so this rewrites the full
            // settings table each time and undoes the shortened table one test writes.
            _Sql.Einstellungen(
                "BezeichnungEinstellung\tEinstellungswert",
                "ServerConnectionstring\t" + _Sql.Connectionstring("V3Server"),
                "ClientConnectionstring\t" + _Sql.Connectionstring("V3Client"),
                "Synchronisationsrichtung\tUpload");
        }

        [Fact]
        public void ConnectionstringsKommenAusDerEinstellungstabelle()
        {
            var replikation = new DatenbankReplikation(_Sql.Connectionstring("V3Einstellungen"));

            // The expected strings show that DatenbankReplikation appends Connect Timeout=6000000
            // to the connection string it reads.
            Assert.Equal(_Sql.Connectionstring("V3Server") + ";Connect Timeout=6000000", replikation.GetConnectionstringDatenbankreplikation(true));
            Assert.Equal(_Sql.Connectionstring("V3Client") + ";Connect Timeout=6000000", replikation.GetConnectionstringDatenbankreplikation(false));
        }

        [Fact]
        public void FehlendeEinstellungOderNichtErreichbareDatenbankGibtLeerenString()
        {
            _Sql.Einstellungen("BezeichnungEinstellung\tEinstellungswert", "ServerConnectionstring\t" + _Sql.Connectionstring("V3Server"));
            var replikation = new DatenbankReplikation(_Sql.Connectionstring("V3Einstellungen"));
            Assert.Equal("", replikation.GetConnectionstringDatenbankreplikation(false));
            // The table has only the columns BezeichnungEinstellung and Einstellungswert, so
            // asking for the column Wert must end in IndexOutOfRangeException rather than an empty
            // string.
            Assert.Throws<IndexOutOfRangeException>(() => replikation.GetEinstellungausDatenbank("ServerConnectionstring", "Wert"));

            // A port just freed by FreierPort has no listener, and Connect Timeout=1 keeps the
            // failed connection attempt short.
            var nichtErreichbar = new DatenbankReplikation("Data Source=127.0.0.1," + SqlServerStandIn.FreierPort() + ";User ID=sa;Password=x;Connect Timeout=1");
            Assert.Equal("", nichtErreichbar.GetConnectionstringDatenbankreplikation(true));
        }

        [Fact]
        public void SynchronisationMeldetErfolgMitServerConnectionstringOhnePasswort()
        {
            var replikation = new DatenbankReplikation(_Sql.Connectionstring("V3Einstellungen"));

            string meldung = replikation.DatenbankenSynchronisieren();

            Assert.StartsWith("V3_Datenbanksynchronisation: Die Synchronisation war erfolgreich.", meldung);
            // The message ends with the server connection string without its Password part, while
            // User ID is kept.
            Assert.EndsWith("ServerConnectionstring: Data Source=127.0.0.1," + _Sql.Port + ";Initial Catalog=V3Server;User ID=sa;Connect Timeout=6000000", meldung);
        }
    }
}
