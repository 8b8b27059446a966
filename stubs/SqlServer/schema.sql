-- Tables of the archive and base-data databases, as far as the service's statements name them.
-- Every database file the SQL Server stand-in opens gets all of them.
CREATE TABLE IF NOT EXISTS ArchivHeader (
  ID INTEGER PRIMARY KEY, Indiziert INT, GELOESCHT INT NOT NULL DEFAULT 0,
  Betreff NVARCHAR(255), Bemerkung NVARCHAR(255), DokumentTyp NVARCHAR(50), StrukturFix NVARCHAR(50),
  Benutzerfeld1 NVARCHAR(255), Benutzerfeld2 NVARCHAR(255), Benutzerfeld3 NVARCHAR(255),
  Benutzerfeld4 NVARCHAR(255), Benutzerfeld5 NVARCHAR(255), Kategorie NVARCHAR(50),
  ErstelltAm DATETIME, GeaendertAm DATETIME,
  HVorgangsArt INT NOT NULL DEFAULT -1, HVorgangsNr NVARCHAR(50) NOT NULL DEFAULT '',
  HBezugsArt1 INT NOT NULL DEFAULT -1, HBezugsNr1 NVARCHAR(50) NOT NULL DEFAULT '',
  HBezugsArt2 INT NOT NULL DEFAULT -1, HBezugsNr2 NVARCHAR(50) NOT NULL DEFAULT '',
  HAdrNrGes1 NVARCHAR(50) NOT NULL DEFAULT '', HAdrNrGes2 NVARCHAR(50) NOT NULL DEFAULT '',
  HAdrNrGes3 NVARCHAR(50) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS ArchivFiles (ID INTEGER PRIMARY KEY, fkArchivHeader INT NOT NULL);
CREATE TABLE IF NOT EXISTS ArchivFilesRevision (
  ID INTEGER PRIMARY KEY, fkArchivFiles INT NOT NULL, fkArchive INT, Revision INT NOT NULL DEFAULT 1,
  Dateiname NVARCHAR(255), Dateiendung NVARCHAR(20), Bemerkung NVARCHAR(255), NurLinkURL NVARCHAR(255));
CREATE TABLE IF NOT EXISTS ArchivVerzeichnisLink (fkArchivHeader INT NOT NULL, fkArchivVerzeichnis INT NOT NULL);
CREATE TABLE IF NOT EXISTS ArchivRelations (Id INTEGER PRIMARY KEY, fkArchivHeader INT NOT NULL, BezugsArt INT NOT NULL, BezugsNr NVARCHAR(50));
CREATE TABLE IF NOT EXISTS GrdFelde (GrdNummer NVARCHAR(50) PRIMARY KEY, GrdInhalt NTEXT);
