// Stand-in für Microsoft SQL Server: ein kleiner TDS-Server auf 127.0.0.1, der gerade so viel
// TDS spricht, wie Monos SqlClient für DatenbankReplikation braucht. Jede Datei <Tabelle>.tsv im
// übergebenen Ordner ist eine Tabelle (erste Zeile die Spaltennamen, dann eine Zeile je Datensatz,
// durch Tabulatoren getrennt). Beantwortet wird nur
//   SELECT * FROM <Tabelle> WHERE <Spalte> = @<Parameter>
// als sp_executesql-Aufruf; alles andere bekommt einen TDS-Fehler.
// Aufruf: mono SqlServer.exe <Port> <Ordner>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string ordner = args[1];
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL-Server-Stand-in hört auf 127.0.0.1:" + port + ", Tabellen in " + Path.GetFullPath(ordner));
            while (true)
            {
                var verbindung = new Verbindung(listener.AcceptTcpClient(), ordner);
                new Thread(verbindung.Bedienen) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// Eine Client-Verbindung: PRELOGIN, LOGIN7 und RPC-Aufrufe von sp_executesql
    /// </summary>
    class Verbindung
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, Sortierung 52
        private static readonly byte[] Sortierung = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const string NichtUnterstuetzt = "Nur SELECT * FROM <Tabelle> WHERE <Spalte> = @<Parameter> über sp_executesql wird unterstützt.";
        private static readonly Regex Abfrage = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*=\s*@(\w+)\s*;?\s*$", RegexOptions.IgnoreCase);

        private readonly TcpClient _Client;
        private readonly NetworkStream _Stream;
        private readonly string _Ordner;

        public Verbindung(TcpClient client, string ordner)
        {
            _Client = client;
            _Stream = client.GetStream();
            _Ordner = ordner;
        }

        public void Bedienen()
        {
            try
            {
                byte typ;
                byte[] nachricht;
                while ((nachricht = NachrichtLesen(out typ)) != null)
                {
                    switch (typ)
                    {
                        case 0x12: Senden(PreloginAntwort()); break;
                        case 0x10: Senden(LoginAntwort(nachricht)); break;
                        case 0x03: Senden(RpcAusfuehren(nachricht)); break;
                        case 0x06: Senden(Done(0x0020, 0, 0)); break;
                        default: Senden(Fehler(102, NichtUnterstuetzt)); break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _Client.Close();
            }
        }

        /// <summary>
        /// Liest die Pakete einer Nachricht bis zum Paket mit dem Status EOM
        /// </summary>
        private byte[] NachrichtLesen(out byte typ)
        {
            var daten = new MemoryStream();
            byte status;
            typ = 0;
            do
            {
                byte[] kopf = Lesen(8);
                if (kopf == null)
                {
                    return null;
                }
                typ = kopf[0];
                status = kopf[1];
                byte[] inhalt = Lesen(((kopf[2] << 8) | kopf[3]) - 8);
                if (inhalt == null)
                {
                    return null;
                }
                daten.Write(inhalt, 0, inhalt.Length);
            } while ((status & 0x01) == 0);
            return daten.ToArray();
        }

        private byte[] Lesen(int anzahl)
        {
            var puffer = new byte[anzahl];
            int gelesen = 0;
            while (gelesen < anzahl)
            {
                int n = _Stream.Read(puffer, gelesen, anzahl - gelesen);
                if (n == 0)
                {
                    return null;
                }
                gelesen += n;
            }
            return puffer;
        }

        /// <summary>
        /// Sendet die Antwort als Tabular-Result-Pakete (Typ 0x04) zu höchstens 4096 Bytes
        /// </summary>
        private void Senden(byte[] antwort)
        {
            const int nutzlast = 4096 - 8;
            byte paketNummer = 1;
            int position = 0;
            do
            {
                int laenge = Math.Min(nutzlast, antwort.Length - position);
                bool letztes = position + laenge == antwort.Length;
                var paket = new byte[laenge + 8];
                paket[0] = 0x04;
                paket[1] = (byte)(letztes ? 0x01 : 0x00);
                paket[2] = (byte)((laenge + 8) >> 8);
                paket[3] = (byte)(laenge + 8);
                // Bytes 4 and 5 of the header (the SPID) stay zero here, while SQL Server puts the
                // session id there.
                paket[6] = paketNummer++;
                Array.Copy(antwort, position, paket, 8, laenge);
                _Stream.Write(paket, 0, paket.Length);
                position += laenge;
            } while (position < antwort.Length);
        }

        /// <summary>
        /// PRELOGIN: Version 11.0, Verschlüsselung nicht unterstützt, Instanz passt, kein MARS
        /// </summary>
        private static byte[] PreloginAntwort()
        {
            return new byte[]
            {
                0x00, 0, 21, 0, 6,
                0x01, 0, 27, 0, 1,
                0x02, 0, 28, 0, 1,
                0x04, 0, 29, 0, 1,
                0xFF,
                11, 0, 0x08, 0x34, 0, 0,
                0x02,
                0x00,
                0x00
            };
        }

        /// <summary>
        /// LOGIN7 wird für jeden Benutzer und jede Datenbank angenommen
        /// </summary>
        private static byte[] LoginAntwort(byte[] login)
        {
            int datenbankOffset = BitConverter.ToUInt16(login, 68);
            int datenbankLaenge = BitConverter.ToUInt16(login, 70);
            // The database name from LOGIN7 is only echoed back in the ENVCHANGE token. Every
            // database name is served from the same folder of tables, whereas on SQL Server each
            // database has its own tables.
            string datenbank = datenbankLaenge == 0 ? "master" : Encoding.Unicode.GetString(login, datenbankOffset, datenbankLaenge * 2);

            var w = new BinaryWriter(new MemoryStream());
            var env = new BinaryWriter(new MemoryStream());
            env.Write((byte)1);
            BVarchar(env, datenbank);
            BVarchar(env, "master");
            Token(w, 0xE3, env);

            env = new BinaryWriter(new MemoryStream());
            env.Write((byte)7);
            env.Write((byte)Sortierung.Length);
            env.Write(Sortierung);
            env.Write((byte)0);
            Token(w, 0xE3, env);

            var ack = new BinaryWriter(new MemoryStream());
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarchar(ack, "SqlServer-Stand-in");
            ack.Write(new byte[] { 11, 0, 0x08, 0x34 });
            Token(w, 0xAD, ack);

            w.Write(Done(0, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>
        /// RPC: nur sp_executesql mit nvarchar-Parametern und der einen unterstützten Abfrage
        /// </summary>
        private byte[] RpcAusfuehren(byte[] nachricht)
        {
            var r = new BinaryReader(new MemoryStream(nachricht));
            r.BaseStream.Position = r.ReadUInt32();
            ushort nameLaenge = r.ReadUInt16();
            bool istExecuteSql = nameLaenge == 0xFFFF
                ? r.ReadUInt16() == 10
                : Encoding.Unicode.GetString(r.ReadBytes(nameLaenge * 2)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.ReadUInt16();

            var parameter = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != 0xE7)
                {
                    return Fehler(8016, "Der Stand-in nimmt nur nvarchar-Parameter an.");
                }
                ushort maxLaenge = r.ReadUInt16();
                r.ReadBytes(5);
                parameter.Add(new KeyValuePair<string, string>(name, maxLaenge == 0xFFFF ? PlpLesen(r) : NVarcharLesen(r)));
            }

            Match treffer = istExecuteSql && parameter.Count > 0 ? Abfrage.Match(parameter[0].Value ?? "") : Match.Empty;
            if (!treffer.Success)
            {
                return Fehler(102, NichtUnterstuetzt);
            }
            // The second sp_executesql parameter, the declaration list, is skipped unread, so the
            // value is found by name alone. SQL Server parses that list as the parameters'
            // definitions.
            return Abfragen(treffer.Groups[1].Value, treffer.Groups[2].Value, "@" + treffer.Groups[3].Value, parameter.Skip(2));
        }

        private byte[] Abfragen(string tabelle, string spalte, string parameterName, IEnumerable<KeyValuePair<string, string>> parameter)
        {
            string datei = Path.Combine(_Ordner, tabelle + ".tsv");
            if (!File.Exists(datei))
            {
                return Fehler(208, "Ungültiger Objektname '" + tabelle + "'.");
            }
            string[] zeilen = File.ReadAllLines(datei, Encoding.UTF8).Where(z => z.Length > 0).ToArray();
            string[] spalten = zeilen[0].Split('\t');
            int index = Array.FindIndex(spalten, s => s.Equals(spalte, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return Fehler(207, "Ungültiger Spaltenname '" + spalte + "'.");
            }
            var wert = parameter.Where(p => p.Key.Equals(parameterName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (wert.Count == 0)
            {
                return Fehler(137, "Die Skalarvariable \"" + parameterName + "\" muss deklariert werden.");
            }

            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0x81);
            w.Write((ushort)spalten.Length);
            foreach (string s in spalten)
            {
                w.Write((uint)0);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                // Every column is described as nvarchar of 8000 bytes with the fixed collation,
                // whatever the file holds, and every value is sent as text. SQL Server describes
                // each column with its own type.
                w.Write((ushort)8000);
                w.Write(Sortierung);
                BVarchar(w, s);
            }
            int anzahl = 0;
            foreach (string zeile in zeilen.Skip(1))
            {
                string[] felder = zeile.Split('\t');
                if (index >= felder.Length || !string.Equals(felder[index], wert[0].Value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                w.Write((byte)0xD1);
                for (int i = 0; i < spalten.Length; i++)
                {
                    if (i < felder.Length)
                    {
                        byte[] inhalt = Encoding.Unicode.GetBytes(felder[i]);
                        w.Write((ushort)inhalt.Length);
                        w.Write(inhalt);
                    }
                    else
                    {
                        w.Write((ushort)0xFFFF);
                    }
                }
                anzahl++;
            }
            w.Write(Done(0x0010, 0xC1, anzahl));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static string NVarcharLesen(BinaryReader r)
        {
            ushort laenge = r.ReadUInt16();
            return laenge == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(laenge));
        }

        private static string PlpLesen(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var daten = new MemoryStream();
            uint stueck;
            while ((stueck = r.ReadUInt32()) != 0)
            {
                daten.Write(r.ReadBytes((int)stueck), 0, (int)stueck);
            }
            return Encoding.Unicode.GetString(daten.ToArray());
        }

        /// <summary>
        /// ERROR-Token der Klasse 16 mit abschließendem DONE (DONE_ERROR), beim Client eine SqlException
        /// </summary>
        private static byte[] Fehler(int nummer, string meldung)
        {
            var w = new BinaryWriter(new MemoryStream());
            var fehler = new BinaryWriter(new MemoryStream());
            fehler.Write(nummer);
            fehler.Write((byte)1);
            fehler.Write((byte)16);
            fehler.Write((ushort)meldung.Length);
            fehler.Write(Encoding.Unicode.GetBytes(meldung));
            BVarchar(fehler, "SqlServer-Stand-in");
            BVarchar(fehler, "");
            fehler.Write(1);
            Token(w, 0xAA, fehler);
            w.Write(Done(0x0002, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static byte[] Done(ushort status, ushort befehl, long anzahl)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(befehl);
            w.Write(anzahl);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void Token(BinaryWriter w, byte token, BinaryWriter inhalt)
        {
            byte[] daten = ((MemoryStream)inhalt.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)daten.Length);
            w.Write(daten);
        }

        private static void BVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
