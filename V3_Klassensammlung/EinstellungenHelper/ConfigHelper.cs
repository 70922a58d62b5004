/*
 * Creates and maintains three XML settings files in CommonDocuments\V3: V3Config.xml,
 * KSImportConfig.xml and Datenbanken.xml. Each config file has a root element named after the file
 * and one child element per setting named by enumConfigHelperNodename, and reads and writes find a
 * setting as root/name. ConfigAnlegenV3 and ConfigAnlegenKSImport call ConfigAnlegen first. For a
 * new file it hands back the document so the caller can add defaults and save it; for an existing
 * file, each expected setting is added when missing through PruefeObXmlNodeVorhanden.
 * Datenbanken.xml keeps a list of connection strings under element names derived from server and
 * database.
 */
namespace V3_Klassensammlung.EinstellungenHelper
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text.RegularExpressions;

    public class ConfigHelper
    {
        /// <summary>
        /// Standartkonstruktor
        /// </summary>
        public ConfigHelper()
        {
        }


        /// <summary>
        /// Prüft ob für die KSImportConfig die Config vorhanden ist, wenn nicht wird sie angelegt
        /// </summary>
        /// <returns></returns>
        public static bool ConfigAnlegenKSImport()
        {
            //Lokale Varibalen
            System.Xml.XmlDocument doc = null;
            System.Xml.XmlNode myRoot = null;
            bool ergebnis;

            // ConfigAnlegen returns true and sets doc and root only when it has just created the
            // file. For an existing file both out values stay null and the else branch adds any
            // missing settings.
            ergebnis = ConfigAnlegen("KSImportConfig.xml", out doc, out myRoot);

            if (doc != null || myRoot != null)
            {
                // These defaults are written only into a new file; an existing file only gains
                // missing elements, with empty text.
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.ImportAutomatischStarten.ToString())).InnerText = "false";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadFitness.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\Daten\fitness.mdb";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadBeika.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\Daten\Beika.mdb";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadFibDaten.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\fibdaten.mdb";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadBilderKSFitness.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\Bilder";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadDokumenteKSFitness.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\Dokumente";
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.PfadDokumenteWordVorlagenKSFitness.ToString())).InnerText = @"C:\KS-Fitness\Mandant.001\Word";

                // This second save also writes the StandardConnectionstring element that
                // ConfigAnlegen appended after its own save.
                doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\KSImportConfig.xml");

                myRoot = null;
                doc = null;
            }
            else
            {
                // Each call loads, checks and saves the file on its own, so this branch reads the
                // file seven times.
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.ImportAutomatischStarten, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadFitness, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadBeika, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadFibDaten, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadBilderKSFitness, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadDokumenteKSFitness, enumConfigName.KSImportConfig);
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.PfadDokumenteWordVorlagenKSFitness, enumConfigName.KSImportConfig);
            }
                


            return ergebnis;
        }


        /// <summary>
        /// Prüft ob für die V3-Config die Config vorhanden ist, wenn nicht wird sie angelegt
        /// </summary>
        /// <returns></returns>
        public static bool ConfigAnlegenV3(Guid einstellungStationID)
        {
            //Lokale Varibalen
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlNode myRoot;
            bool ergebnis;

            // The out parameter replaces the document created above, so doc is null unless the
            // file was just created.
            ergebnis = ConfigAnlegen("V3Config.xml", out doc, out myRoot);

            if (doc != null || myRoot != null)
            {
                // The caller's station ID is used only for a new file; in an existing file, a
                // missing or empty ID is filled with a fresh Guid by
                // PruefeSpezielleNodesAufInhalt.
                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.EinstellungStationID.ToString())).InnerText = einstellungStationID.ToString();

                doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\V3Config.xml");

                myRoot = null;
                doc = null;
            }
            else
            {
                PruefeObXmlNodeVorhanden(enumConfigHelperNodename.EinstellungStationID, enumConfigName.V3Config);
            }


            return ergebnis;
        }



        /// <summary>
        /// Erstellt die jeweils benötigte Config so dass sie funktioniert
        /// </summary>
        /// <param name="configName"></param>
        /// <param name="doc"></param>
        /// <param name="myRoot"></param>
        /// <returns></returns>
        private static bool ConfigAnlegen(string configName, out System.Xml.XmlDocument doc, out System.Xml.XmlNode myRoot)
        {
            //lokale Varibalen
            doc = null;
            myRoot = null;
            // Creates the V3 folder first so that the saves below have a target.
            if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3"))
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3");
            }

            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName))
            {
                doc = new System.Xml.XmlDocument();
                // The root element is the file name without .xml, for example V3Config. That
                // matches the enumConfigName names used to find it later.
                myRoot = doc.CreateElement(Path.GetFileNameWithoutExtension(configName));
                doc.AppendChild(myRoot);

                // Saved at once with only the root. The StandardConnectionstring child appended
                // next exists only in memory until the caller saves doc again.
                doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName);

                myRoot.AppendChild(doc.CreateElement(enumConfigHelperNodename.StandardConnectionstring.ToString())).InnerText = "";
                return true;
            }
            else
            {
                // Only these two file names get the connection string check; any other existing
                // file just returns false.
                switch (configName)
                {
                    case "V3Config.xml":
                        PruefeObXmlNodeVorhanden(enumConfigHelperNodename.StandardConnectionstring, enumConfigName.V3Config);
                        break;
                    case "KSImportConfig.xml":
                        PruefeObXmlNodeVorhanden(enumConfigHelperNodename.StandardConnectionstring, enumConfigName.KSImportConfig);
                        break;
                }
                return false;
            }
        }



        /// <summary>
        /// Prüft ob der Einstellungsname in der Entsprechenden Config vorhanden ist.
        /// Beim prüfen der Variablen kann auch kontrolliert und geändert werden ob der Inhalt nicht leer ist.
        /// Dies wird in der Funktion PruefeSpezielleNodesAufInhalt gemacht
        /// </summary>
        /// <param name="einstellungsname"></param>
        /// <param name="configName"></param>
        /// <returns></returns>
        private static bool PruefeObXmlNodeVorhanden(enumConfigHelperNodename einstellungsname, enumConfigName configName)
        {
            //Lokale Variablen
            bool geaendert = false;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlNode myRootNode;
            System.Xml.XmlNode einstellungsNode;

            // Loading is not guarded, so a missing or malformed file throws to the caller; the
            // root is then found by the enumConfigName name.
            doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName.ToString() + ".xml");

            myRootNode = doc.SelectSingleNode(configName.ToString());
            einstellungsNode = myRootNode.SelectSingleNode(einstellungsname.ToString());

            // A missing setting is added with empty text and marks the document as changed.
            if (einstellungsNode == null)
            {
                einstellungsNode = myRootNode.AppendChild(doc.CreateElement(einstellungsname.ToString()));
                einstellungsNode.InnerText = "";
                geaendert = true;
            }
            // The special check runs on existing nodes too, so an empty EinstellungStationID is
            // filled even when the element was already there. Calling it before || keeps
            // short-circuiting from skipping it.
            geaendert = PruefeSpezielleNodesAufInhalt(ref einstellungsNode) || geaendert;
            // Saves only when something changed; the method returns false only when that save
            // fails.
            if (geaendert)
            {
                try
                {
                    doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName.ToString() + ".xml");
                }
                catch (Exception)
                {
                    return false;
                }
                
            }

            einstellungsNode = null;
            myRootNode = null;
            doc = null;

            return true;
        }

        /// <summary>
        /// Hier können Spezielle Nodes geprüft werden ob in ihnen auch was enthalten ist.
        /// Soll zum Bsp. eine Guid als Parameter angelegt werden darf die Guid nicht leer sein, so wird hier eine generiert und eingefügt wenn sie leer ist.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static bool PruefeSpezielleNodesAufInhalt(ref System.Xml.XmlNode node)
        {
            bool geaendert = false;

            // Only EinstellungStationID is handled; text that is empty or only whitespace is
            // replaced by a new Guid.
            if (node.Name == enumConfigHelperNodename.EinstellungStationID.ToString())
            {
                if (String.IsNullOrWhiteSpace(node.InnerText))
                {
                    node.InnerText = Guid.NewGuid().ToString();
                    geaendert = true;
                }
            }
           
            return geaendert;
        }

        /// <summary>
        /// Prüft ob die gewünschte Config da ist und holt, sofern vorhanden den gewünschten Wert aus dieser.
        /// </summary>
        /// <param name="einstellungsname"></param>
        /// <param name="configname"></param>
        /// <returns></returns>
        public static string GetInhaltAusConfigNachEinstellungsname(enumConfigHelperNodename einstellungsname, enumConfigName configname)
        {
            //Lokale Variablen
            string inhalt = "";
            System.Xml.XmlDocument doc;
            System.Xml.XmlNode rootnode, einstellungNode;

            doc = new System.Xml.XmlDocument();

            // Only loading is guarded: a missing or unreadable file yields an empty string. The
            // root and setting elements are expected to exist, as ConfigAnlegen and
            // PruefeObXmlNodeVorhanden ensure.
            try
            {
                doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configname.ToString() + ".xml");
            }
            catch (Exception)
            {
                return "";
            }

            rootnode = doc.SelectSingleNode(configname.ToString());
            einstellungNode = rootnode.SelectSingleNode(einstellungsname.ToString());

            inhalt = einstellungNode.InnerText;

            einstellungNode = null;
            rootnode = null;
            doc = null;

            return inhalt;

        }

        /// <summary>
        /// Aktuallisiert die gewünschte Einstellung so dass eine neuer Inhalt in den Node gesetzt wird.
        /// </summary>
        /// <param name="einstellungsname"></param>
        /// <param name="neuerInhalt"></param>
        /// <returns></returns>
        public static bool SetInhaltAusConfigFuerUebergebenenEinstellungsnamen(enumConfigHelperNodename einstellungsname, string neuerInhalt, enumConfigName configName)
        {
            //Lokale Variablen
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Neither the load nor the lookups are guarded, so the file and the setting element
            // must already exist. The new text is saved at once, and true is returned whenever the
            // method completes.
            doc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName.ToString() + ".xml");
            System.Xml.XmlNode rootNodeConfig, einstellungsNode;

            rootNodeConfig = doc.SelectSingleNode(configName.ToString());
            einstellungsNode = rootNodeConfig.SelectSingleNode(einstellungsname.ToString());
            einstellungsNode.InnerText = neuerInhalt;

            doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\" + configName.ToString() + ".xml");


            einstellungsNode = null;
            rootNodeConfig = null;
            doc = null;
            
            return true;


        }

        
        /// <summary>
        /// Erweitert die Datenbankconfig um den übergebenen Connectionstring - Anzeigen der Server in denen Datenbanken angelegt wurden.
        /// </summary>
        public static void ConfigAnlegenDBListeErweitern(SqlConnectionStringBuilder neuerConnectionString)
        {
            if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3"))
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3");
            }

            // On first use, creates a file holding only the empty Datenbanken root.
            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml"))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                System.Xml.XmlNode myRoot = doc.CreateElement("Datenbanken");
                doc.AppendChild(myRoot);
                doc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
            }

            System.Xml.XmlDocument datenbankenDoc = new System.Xml.XmlDocument();
            try
            {
                datenbankenDoc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
            }
            catch (Exception)
            {
                return;
            }

            System.Xml.XmlNode xmlElement = datenbankenDoc.SelectSingleNode("Datenbanken");
            // The element name is 'a' plus server and database, with every run of characters other
            // than letters and digits removed; the leading letter keeps the name a valid XML
            // element name even when the server starts with a digit. Server srv-01\inst and
            // database V3_Test give asrv01instV3Test.
            string bezeichnungDerDatenbank = Regex.Replace("a" + neuerConnectionString.DataSource + neuerConnectionString.InitialCatalog, "[^0-9a-zA-Z]+", "");

            System.Xml.XmlNode vorhandenerKnoten = xmlElement.SelectSingleNode(bezeichnungDerDatenbank);
            // Removing an existing entry first keeps one element per name. The new string is
            // appended at the end, so an updated server moves to the last position.
            if (vorhandenerKnoten != null)
            {
                xmlElement.RemoveChild(vorhandenerKnoten);
            }
            
            System.Xml.XmlNode datenbankNode = datenbankenDoc.CreateElement(bezeichnungDerDatenbank);
            datenbankNode.InnerText = neuerConnectionString.ConnectionString;
            xmlElement.AppendChild(datenbankNode);
            // Save errors are swallowed, so the list may stay unchanged without any signal to the
            // caller.
            try
            {
                datenbankenDoc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
            }
            catch (Exception)
            {
                
            }
        }


        public static void ConfigDBListeEintragEntfernen(string serverBezeichnung)
        {
            System.Xml.XmlDocument datenbankenDoc = new System.Xml.XmlDocument();

            try
            {
                datenbankenDoc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
            }
            catch (Exception)
            {
                return;
            }

            // Uses the same 'a' prefix and character filter as ConfigAnlegenDBListeErweitern.
            // serverBezeichnung must therefore reduce to the same name that DataSource plus
            // InitialCatalog gave when the entry was added; a missing file or entry leaves nothing
            // to do.
            string bezeichnungDerDatenbank = Regex.Replace("a" + serverBezeichnung, "[^0-9a-zA-Z]+", "");

            System.Xml.XmlNode xmlElement = datenbankenDoc.SelectSingleNode("Datenbanken");
            System.Xml.XmlNode vorhandenerKnoten = xmlElement.SelectSingleNode(bezeichnungDerDatenbank);

            if (vorhandenerKnoten != null)
            {
                xmlElement.RemoveChild(vorhandenerKnoten);
            }

            try
            {
                datenbankenDoc.Save(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
            }
            catch (Exception)
            {

            }
        }




        /// <summary>
        /// Holt die Datenbankconfig und gibt eine Liste mit den in ihr enthaltenen Serverbezeichnungen wieder.
        /// Exclusive "a":
        /// Wird direkt vor der Servername der an Anfang der Config übergeben wird ein "a" eingefügt und erneut als ganzes wieder eingelesen ist der Zeilenname 
        /// in deiesem Fall die SelectedValuePath immer da sie damit sicher beginnt.
        /// Dann wird genau diese mit einem "a" erstelllte datei an oberste stelle der List<> gespeichert.
        /// So dass sie immer am Anfang angezeigt wird.
        /// </summary>
        /// <returns></returns>
        public static List<String> HoleConfigDBListe()
        {
            // Returns null, not an empty list, when the file is missing or cannot be loaded.
            // Otherwise it returns the connection strings in document order, which is the order of
            // adding, with updated entries at the end.
            if(!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml"))
            {
                return null;
            }
            else
            {
                List<String> dBListe = new List<String>();
                System.Xml.XmlDocument datenbankenDoc = new System.Xml.XmlDocument();
                try
                {
                    datenbankenDoc.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\V3\Datenbanken.xml");
                }
                catch (Exception)
                {
                    return null;
                }

                System.Xml.XmlNode xmlElement = datenbankenDoc.SelectSingleNode("Datenbanken");

                foreach (System.Xml.XmlNode item in xmlElement.ChildNodes)
                {
                    dBListe.Add(item.InnerText);
                }

                return dBListe;
            }

        }
    }
}
