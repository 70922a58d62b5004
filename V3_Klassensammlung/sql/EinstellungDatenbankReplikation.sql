-- Einstellungen der Datenbankreplikation (ServerConnectionstring, ClientConnectionstring, Synchronisationsrichtung)
CREATE TABLE EinstellungDatenbankReplikation
(
    BezeichnungEinstellung NVARCHAR(100) NOT NULL PRIMARY KEY,
    Einstellungswert NVARCHAR(4000) NULL
);
