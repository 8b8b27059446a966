/*
 * Builds an ArchivTransaktion for one extracted archive file by reading the latest revision of
 * that file, with its header, from the archive database. Every text field is normalized, and two
 * search texts are assembled: a metadata text from header, reference and file fields, and a
 * reference-ID string that also takes in the free relations read by a second query. The connection
 * string comes from the host wrapper's descriptor for the archive data, which must name an SQL
 * database, and is converted by ConnectionstringBuilder. The OCR text arrives already extracted
 * and is only normalized here.
 */
using System;
using System.Data.SqlClient;
using ALVEDOR.ArchivIndexerService.Wrapper.Basics;
using ALVEDOR.ArchivIndexerService.Wrapper.Lucene;
using ILogger = ALVEDOR.ArchivIndexerService.Logging.ILogger;

namespace ALVEDOR.ArchivIndexerService.WflowJobs;

public class LuceneAdapter
{
    private readonly ILogger _logger;
    private readonly BasicsWrapperFactory _factory;
    private readonly ConnectionstringBuilder _connectionstringBuilder;

    public LuceneAdapter(ILogger logger, BasicsWrapperFactory factory, ConnectionstringBuilder connectionstringBuilder)
    {
        _logger = logger;
        _factory = factory;
        _connectionstringBuilder = connectionstringBuilder;
    }

    /// <summary>
    /// Requests a new host wrapper on each call and throws InvalidOperationException unless the
    /// descriptor starts with "sql" in any letter case, so no connection is opened for other
    /// stores.
    /// </summary>
    private string GetConnectionString()
    {
        //Get Connection-Info
        var basicsWrapper = _factory.RequestWrapper();

        var connstring = basicsWrapper.GetDbConnectionstring(BasicsWrapper.DbArt.Archivdaten);
        _logger.LogDebug("Connectioninfo by bnWin: " + ConnectionstringBuilder.HidePassword(connstring) + " ");

        if (!connstring.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException("Archives-Database is no Sql-database!");

        connstring = _connectionstringBuilder.GetConnectionstring(connstring);
        return connstring;
    }

    /// <summary>
    /// fileId is the archive header ID and extractedfile the file name as stored in the archive. If
    /// no row matches, a warning is logged and the package is returned carrying only its
    /// constructor's values.
    /// </summary>
    public ArchivTransaktion CreatePackage(int fileId, string extractedfile, string ocrText)
    {
        _logger.LogDebug($"LuceneAdapater createPackage for {fileId}, {extractedfile}");

        var connstring = GetConnectionString();
        var lucenePaket = new ArchivTransaktion(_logger);

        using (var db = new SqlConnection(connstring))
        {
            db.Open();
            using (var cmd = db.CreateCommand())
            {
                // The query returns one row per directory link for the highest revision of the
                // named file under the given header, and only the first row is read. The leading
                // listed columns fix ordinals 0 to 29 used below, so reordering them or inserting
                // a column before "*" shifts every index.
                cmd.CommandText = @"select 
ArchivFilesRevision.ID, fkArchive, ArchivHeader.Id, isnull(Betreff, ''), isnull(ArchivHeader.Bemerkung,''), ISNULL(DokumentTyp, ''), StrukturFix, 
isnull(Benutzerfeld1,''), isnull(Benutzerfeld2,''), isnull(Benutzerfeld3,''), isnull(Benutzerfeld4,''), isnull(Benutzerfeld5,''),
Kategorie, ArchivHeader.ErstelltAm, GeaendertAm, 
Revision, Dateiname, Dateiendung, ArchivFilesRevision.Bemerkung, NurLinkURL, isnull(ArchivVerzeichnisLink.fkArchivVerzeichnis, -1000),
HVorgangsArt, HVorgangsNr, HBezugsArt1, HBezugsNr1, HBezugsArt2, HBezugsNr2,
HAdrNrGes1, HAdrNrGes2, HAdrNrGes3,
* from ArchivFilesRevision left join ArchivFiles on ArchivFilesRevision.fkArchivFiles = ArchivFiles.ID left join (ArchivHeader left join ArchivVerzeichnisLink on ArchivHeader.ID = ArchivVerzeichnisLink.fkArchivHeader) on ArchivFiles.fkArchivHeader =  ArchivHeader.ID 
where ArchivHeader.ID = @ArchivItemId and Dateiname = @ArchivDateiname and Revision in (select Max(Revision) from ArchivFilesRevision left join ArchivFiles on ArchivFilesRevision.fkArchivFiles = ArchivFiles.ID left join ArchivHeader on ArchivFiles.fkArchivHeader =  ArchivHeader.ID 
where ArchivHeader.ID = @ArchivItemId and Dateiname = @ArchivDateiname )"; //26 + 4

                // Both values feed the outer filter as well as the MAX(Revision) subquery.
                cmd.Parameters.AddWithValue("ArchivItemId", fileId);
                cmd.Parameters.AddWithValue("ArchivDateiname", extractedfile);

                var reader = cmd.ExecuteReader();
                if (!reader.HasRows || !reader.Read())
                {
                    _logger.LogWarning("LuceneAdapater found no entry in database!");
                    return lucenePaket;
                }

                _logger.LogDebug("LuceneAdapater found entry in database.");

                // GetValue().ToString() yields an empty string for a database null.
                lucenePaket.ArchivfileRevisionId = reader.GetValue(0).ToString();
                lucenePaket.ArchivId = reader.GetValue(1).ToString();
                lucenePaket.ArchivitemId = reader.GetValue(2).ToString();

                // Columns 3-5 and 7-11 are wrapped in isnull in the query, so GetString does not
                // meet a database null there.
                lucenePaket.ArchivitemBetreff = reader.GetString(3).LuceneNormalize();
                lucenePaket.ArchivitemBemerkung = reader.GetString(4).LuceneNormalize();
                lucenePaket.ArchivitemDokumenttyp = reader.GetString(5).LuceneNormalize();
                // Trim drops the spaces LuceneNormalize leaves where punctuation stood, so the
                // value can be parsed as a directory ID below.
                lucenePaket.ArchivitemStrukturfix = reader.GetValue(6).ToString().LuceneNormalize().Trim();
                lucenePaket.ArchivitemBenutzerfeld1 = reader.GetString(7).LuceneNormalize();
                lucenePaket.ArchivitemBenutzerfeld2 = reader.GetString(8).LuceneNormalize();
                lucenePaket.ArchivitemBenutzerfeld3 = reader.GetString(9).LuceneNormalize();
                lucenePaket.ArchivitemBenutzerfeld4 = reader.GetString(10).LuceneNormalize();
                lucenePaket.ArchivitemBenutzerfeld5 = reader.GetString(11).LuceneNormalize();
                lucenePaket.ArchivitemKategorie = reader.GetValue(12).ToString().LuceneNormalize();
                // Dates are stored as short date strings in the current culture's format, so the
                // indexed text depends on the service's culture.
                lucenePaket.ArchivitemErstelltam = reader.GetDateTime(13).ToShortDateString();
                lucenePaket.ArchivitemGeaendertam = reader.GetDateTime(14).ToShortDateString();
                lucenePaket.ArchivfilerevisionRevision = reader.GetInt32(15).ToString();
                lucenePaket.ArchivfilerevisionDateiname = reader.GetValue(16).ToString().LuceneNormalize();
                lucenePaket.ArchivfilerevisionDateiendung = reader.GetValue(17).ToString().LuceneNormalize();
                lucenePaket.ArchivfilerevisionBemerkung = reader.GetValue(18).ToString().LuceneNormalize();
                lucenePaket.ArchivfilerevisionNurlinkurl = reader.GetValue(19).ToString().LuceneNormalize();
                // The query maps a missing directory link to -1000, which is the case the block
                // below replaces from StrukturFix.
                lucenePaket.ArchivverzeichnisId = reader.GetInt32(20).ToString();

                //fix ArchivverzeichnisId by Wmdvneu
                if (lucenePaket.ArchivverzeichnisId == "-1000" &&
                    int.TryParse(lucenePaket.ArchivitemStrukturfix, out int structIdFix))
                {
                    if (structIdFix != -1000)
                        lucenePaket.ArchivverzeichnisId = (structIdFix > 0 ? (-1 * structIdFix) : structIdFix).ToString();
                }

                //Metadaten-Text zusammenbauen
                lucenePaket.TextMetadaten = string.Empty;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBetreff;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBemerkung;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemDokumenttyp;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBenutzerfeld1;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBenutzerfeld2;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBenutzerfeld3;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBenutzerfeld4;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemBenutzerfeld5;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivitemKategorie;

                var allebezuege = string.Empty;
                var allebezuegeIds = string.Empty;

                // Reference types are read with GetInt32, while numbers use GetValue().ToString(),
                // so a null number becomes an empty string and is skipped by the checks below.
                var hVorgangsart = reader.GetInt32(21);
                var hVorgangsnr = reader.GetValue(22).ToString();
                var hBezugsart1 = reader.GetInt32(23);
                var hBezugsnr1 = reader.GetValue(24).ToString();
                var hBezugsart2 = reader.GetInt32(25);
                var hBezugsnr2 = reader.GetValue(26).ToString();
                var adrnrges1 = reader.GetValue(27).ToString();
                var adrnrges2 = reader.GetValue(28).ToString();
                var adrnrges3 = reader.GetValue(29).ToString();

                // A reference is added only if its type is not -1 and its number is non-empty.
                // Example: type 1 with number "A-17/3" normalizes to "A17 3" and adds " Projekt
                // A17 3" to the text and " 1uA17 3" to the ID string.
                if ((hVorgangsart != -1) & (hVorgangsnr != ""))
                {
                    hVorgangsnr = hVorgangsnr.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelVorgangsArt(hVorgangsart) + " " + hVorgangsnr;
                    allebezuegeIds += $" {hVorgangsart}u{hVorgangsnr}";
                }

                if ((hBezugsart1 != -1) & (hBezugsnr1 != ""))
                {
                    hBezugsnr1 = hBezugsnr1.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelBezugsArt(hBezugsart1) + " " + hBezugsnr1;
                    allebezuegeIds += $" {hBezugsart1}u{hBezugsnr1}";
                }

                if ((hBezugsart2 != -1) & (hBezugsnr2 != ""))
                {
                    hBezugsnr2 = hBezugsnr2.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelBezugsArt(hBezugsart2) + " " + hBezugsnr2;
                    allebezuegeIds += $" {hBezugsart2}u{hBezugsnr2}";
                }

                // Address numbers have no type column and are always filed under type 4, giving
                // the label "Adresse" and IDs such as " 4u1234".
                if (adrnrges1 != "")
                {
                    adrnrges1 = adrnrges1.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelBezugsArt(4) + " " + adrnrges1;
                    allebezuegeIds = allebezuegeIds + " 4u" + adrnrges1;
                }

                if (adrnrges2 != "")
                {
                    adrnrges2 = adrnrges2.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelBezugsArt(4) + " " + adrnrges2;
                    allebezuegeIds = allebezuegeIds + " 4u" + adrnrges2;
                }

                if (adrnrges3 != "")
                {
                    adrnrges3 = adrnrges3.LuceneNormalize();
                    allebezuege = allebezuege + " " + GetLabelBezugsArt(4) + " " + adrnrges3;
                    allebezuegeIds = allebezuegeIds + " 4u" + adrnrges3;
                }

                // Trim removes the leading space each reference added, so the reference block
                // joins the metadata text with a single separator.
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + allebezuege.Trim();
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivfilerevisionDateiname;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivfilerevisionDateiendung;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivfilerevisionBemerkung;
                lucenePaket.TextMetadaten = lucenePaket.TextMetadaten + " " + lucenePaket.ArchivfilerevisionNurlinkurl;

                // LTextMetadaten and TextMetadaten get the same value, as do the two OCR fields
                // below.
                lucenePaket.LTextMetadaten = lucenePaket.TextMetadaten;

                // OCR text goes through the same normalization as the metadata, so umlaut
                // spellings match across the text fields; a null ocrText throws here.
                var ocrNormalized = ocrText.LuceneNormalize();
                lucenePaket.LTextOcrDokument = ocrNormalized;
                lucenePaket.TextOcrDokument = ocrNormalized;

                // Free relations use an underscore between type and number (" 5_123") instead of
                // the "u" of the fixed references. The final normalization keeps underscores and
                // spaces but deletes minus signs, so " -110_7" ends as "110_7".
                allebezuegeIds += ExtendFreieBezuege(connstring, lucenePaket.ArchivitemId);

                lucenePaket.ArchivitemAlleBezuege = allebezuegeIds.Trim().LuceneNormalizeAlleBezuege();
            }
        }

        _logger.LogDebug("LuceneAdapater returns data.");
        return lucenePaket;
    }

    /// <summary>
    /// Opens its own connection while the caller's connection and reader are still open. Returns
    /// each relation row of the header as a " type_number" pair, or an empty string when there are
    /// none.
    /// </summary>
    private string ExtendFreieBezuege(string connection, string archivitemId)
    {
        using (var connectionDbGrd = new SqlConnection(connection))
        {
            // The connection string is left out of the log because it may contain a plain
            // password.
            _logger.LogDebug("ExtendFreieBezuege (\"***sensitvDataBlocked ***\", \"" + archivitemId + "\"");

            connectionDbGrd.Open();
            using (var cmd = connectionDbGrd.CreateCommand())
            {
                cmd.CommandText =
                    "select ArchivRelations.Id, ArchivRelations.BezugsArt, ArchivRelations.BezugsNr from ArchivRelations WHERE ArchivRelations.fkArchivHeader = @archivitemId";

                cmd.Parameters.AddWithValue("archivitemId", archivitemId);

                var reader = cmd.ExecuteReader();

                if (!reader.HasRows)
                {
                    _logger.LogDebug("FreieBezuege not found in database!");
                    return string.Empty;
                }

                var completeResult = string.Empty;

                while (reader.Read())
                {
                    // A null relation number appears as " 5_" with nothing after the underscore.
                    var bezugsart = reader.GetInt32(1);
                    var nr = reader.GetValue(2).ToString();

                    completeResult += $" {bezugsart}_{nr}";
                }

                _logger.LogDebug("ExtendFreieBezuege: " + completeResult);
                return completeResult;
            }
        }
    }

    /// <summary>
    /// Maps the header's process type to its label; unknown types give an empty label, which leaves
    /// a double space in the metadata text.
    /// </summary>
    private static string GetLabelVorgangsArt(int vorgangsart)
    {
        switch (vorgangsart)
        {
            case 0:
                return "Regie";
            case 1:
                return "Projekt";
            case 2:
                return "Wartungsanlage";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Maps a reference type to its label, with 4 used for addresses. -1 and any unlisted code give
    /// an empty label, while the ID string still carries the numeric code.
    /// </summary>
    private static string GetLabelBezugsArt(int bezugsart)
    {
        switch (bezugsart)
        {
            case -1:
                return string.Empty;
            case 0:
                return "Regie";
            case 1:
                return "Projekt";
            case 2:
                return "Wartungsanlage";
            case 3:
                return "Wartungsauftrag";
            case 4:
                return "Adresse";
            case -40:
                return "Vorlage";
            case -30:
                return "Seriennummer";
            case -100:
                return "Angebot";
            case -110:
                return "Rechnung";
            case -120:
                return "Lieferschein";
            case -130:
                return "Gutschrift";
            case -135:
                return "Eingangsrechnung";
            case -140:
                return "Auftragsbestaetigung";
            case -150:
                return "Montageauftrag";
            case -160:
                return "Leistungsverzeichnis";
            case -165:
                return "Anlage Leistungsverzeichnis";
            case -170:
                return "Mahnung";
            case -180:
                return "Bestellung";
            case -190:
                return "Wartungsvertrag";
            case -200:
                return "Kassenbeleg";
            case -210:
                return "Preisspiegel";
            case -220:
                return "Arbeitszeitbericht";
            case 20:
                return "Aktivitaet";
            case 21:
                return "Geraet";
            case 23:
                return "Artikel";
            case 24:
                return "Personal";
            default:
                return string.Empty;
        }
    }
}
