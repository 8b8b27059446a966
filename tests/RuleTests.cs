/*
 * Checks the indexer's parts one rule at a time: import settings read from a config file, choosing
 * and marking archive entries, building an index package from database rows, deciding when OCR
 * runs, handing PDFs to the OCR service through folders, cleaning up files, building connection
 * strings and normalizing text for the index. Settings are read in an AppDomain of their own, so
 * each case brings its own config file. The database and file tests use StandIns and its Root
 * folder, and log output is checked through Log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.ServiceInfrastructure;
using ALVEDOR.ArchivIndexerService.Settings;
using ALVEDOR.ArchivIndexerService.WflowJobs;
using Xunit;

namespace ALVEDOR.ArchivIndexerService.Tests
{
	public class ImportSettingsTests
	{
		[Theory]
		[InlineData("BnWinDirectory")]
		[InlineData("BnWinBenutzer")]
		public void ARequiredKeyMissingFails(string key)
		{
			var settings = new[] { "BnWinDirectory", @"C:\bnwin", "BnWinBenutzer", "admin" };
			// The filter drops the given key together with its value. i - i % 2 maps each index to
			// the key of its pair; for "BnWinBenutzer" both index 2 and index 3 map to 2, so only
			// "BnWinDirectory" and its path remain, and Initialize must return "BnWinBenutzer not
			// set.".
			Assert.Equal(key + " not set.", Initialize(settings.Where((_, i) => settings[i - i % 2] != key).ToArray()));
		}

		[Fact]
		public void LoginInfoWithAndWithoutMandantAndDirectoriesWithTrailingBackslash()
		{
			// The user name comes back upper-cased, and the directory gains a trailing backslash.
			// Without an OcrScanDirectory nothing follows the last bar.
			Assert.Equal(@"ADMIN|C:\bnwin\|", Initialize("BnWinDirectory", @"C:\bnwin", "BnWinBenutzer", "admin"));
			// With a Mandant, LoginInfo becomes the Mandant, a tab and the upper-cased user. The
			// backslash already on C:\bnwin\ is not doubled, while D:\scan gains one.
			Assert.Equal("01\tADMIN|C:\\bnwin\\|D:\\scan\\",
				Initialize("BnWinDirectory", @"C:\bnwin\", "BnWinBenutzer", "Admin", "BnWinMandant", "01", "OcrScanDirectory", @"D:\scan"));
		}

		/// <summary>Initializes the settings in an AppDomain of their own, whose config file holds the given keys and values.</summary>
		private static string Initialize(params string[] keysAndValues)
		{
			var file = Path.GetTempFileName();
			var adds = Enumerable.Range(0, keysAndValues.Length / 2).Select(i => $"<add key=\"{keysAndValues[2 * i]}\" value=\"{keysAndValues[2 * i + 1]}\" />");
			File.WriteAllText(file, $"<configuration><appSettings>{string.Concat(adds)}</appSettings></configuration>");
			// The new domain uses the temp file as its configuration file, so ImportSettings reads
			// exactly these appSettings. ApplicationBase stays the test folder, so the domain can
			// load the assemblies.
			var domain = AppDomain.CreateDomain("settings", null,
				new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
			try
			{
				// Probe is created inside the new domain and called through a proxy, because it
				// derives from MarshalByRefObject; only the result string crosses back.
				return ((Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName)).Run();
			}
			finally
			{
				File.Delete(file);
			}
		}

		public class Probe : MarshalByRefObject
		{
			public string Run()
			{
				var settings = new ImportSettings(new NLogBasedLogger("test"));
				try
				{
					settings.Initialize();
					return settings.LoginInfo + "|" + settings.BnWinDirectory + "|" + settings.OcrScanDirectory;
				}
				catch (ArgumentException ex)
				{
					// A failed Initialize hands back its message as the result, so both kinds of
					// test simply compare strings.
					return ex.Message;
				}
			}
		}
	}

	public class DatabaseTests
	{
		[Fact]
		public void NewFilesAreTheUndeletedUnindexedEntriesHighestIdFirst()
		{
			using var standIns = new StandIns();
			standIns.AddEntry(1, "Eins", "a.pdf");
			standIns.AddEntry(2, "Zwei", "b.pdf");
			standIns.AddEntry(3, "Drei", "c.pdf");
			standIns.AddEntry(4, "Vier", "d.pdf", deleted: 1);
			// This sets Indiziert to 0 for entry 1. The expected { 3, 1 } shows that 0 still
			// counts as unindexed. Entry 2 drops out once SetFileIdAsDone marks it, entry 4 is
			// deleted, and the rest come highest ID first.
			standIns.Sql("Archiv", "update ArchivHeader set Indiziert = @p0 where ID = @p1", 0, 1);
			var analyser = StandIns.Container().Resolve<DatabaseAnalyser>();

			analyser.SetFileIdAsDone(2);

			Assert.Equal(new[] { 3, 1 }, analyser.GetNewFiles());
		}

		[Fact]
		public void AnArchiveDatabaseThatIsNotSqlIsRefused()
		{
			using var standIns = new StandIns();
			// The database paths are rewritten with "mdb" in place of sql, so the analyser must
			// refuse the archive database with the message below.
			standIns.WriteDbPaths("mdb");

			var ex = Assert.Throws<InvalidOperationException>(() => StandIns.Container().Resolve<DatabaseAnalyser>().GetNewFiles());
			Assert.Equal("Archives-Database is no Sql-database!", ex.Message);
		}

		[Fact]
		public void PackageCarriesLabelledReferencesFreeRelationsAndTheDirectory()
		{
			using var standIns = new StandIns();
			standIns.AddEntry(10, "Wartung", "plan.pdf");
			// Entry 10 is given StrukturFix "42", HVorgangsArt 1 with "P-100", HBezugsArt1 -110
			// with "R 5" and the address "10001". In ArchivitemAlleBezuege these become "1uP100
			// 110uR 5 4u10001": the hyphen and the minus sign are dropped and the address takes
			// type 4. The free relation inserted next adds "23_4711".
			standIns.Sql("Archiv", "update ArchivHeader set StrukturFix = @p0, HVorgangsArt = @p1, HVorgangsNr = @p2, HBezugsArt1 = @p3, " +
				"HBezugsNr1 = @p4, HAdrNrGes1 = @p5 where ID = @p6", "42", 1, "P-100", -110, "R 5", "10001", 10);
			standIns.Sql("Archiv", "insert into ArchivFilesRevision (fkArchivFiles, fkArchive, Revision, Dateiname) values (@p0, 1, 2, @p1)", 10, "plan.pdf");
			standIns.Sql("Archiv", "insert into ArchivRelations (fkArchivHeader, BezugsArt, BezugsNr) values (@p0, @p1, @p2)", 10, 23, "4711");
			standIns.AddEntry(11, "Verzeichnis", "plan.pdf");
			standIns.Sql("Archiv", "update ArchivHeader set StrukturFix = @p0 where ID = @p1", "42", 11);
			standIns.Sql("Archiv", "insert into ArchivVerzeichnisLink values (@p0, @p1)", 11, 7);
			var adapter = StandIns.Container().Resolve<LuceneAdapter>();

			var package = adapter.CreatePackage(10, "plan.pdf", "Seite Eins");

			// The revision "2" comes from the ArchivFilesRevision row inserted for plan.pdf.
			Assert.Equal("2", package.ArchivfilerevisionRevision);
			Assert.StartsWith(" Wartung ", package.TextMetadaten);
			Assert.Contains(" Projekt P100 Rechnung R 5 Adresse 10001 plan pdf ", package.TextMetadaten);
			Assert.Equal("1uP100 110uR 5 4u10001 23_4711", package.ArchivitemAlleBezuege);
			Assert.Equal("Seite Eins", package.TextOcrDokument);
			// Entry 10 has no ArchivVerzeichnisLink row, so its directory id is its StrukturFix
			// negated, "-42". Entry 11 has a link and uses the linked 7 instead.
			Assert.Equal("-42", package.ArchivverzeichnisId);
			Assert.Equal("7", adapter.CreatePackage(11, "plan.pdf", "").ArchivverzeichnisId);
			// A file name that matches no entry leaves ArchivitemId null.
			Assert.Null(adapter.CreatePackage(10, "fehlt.pdf", "").ArchivitemId);
		}

		[Fact]
		public void RecognitionFollowsTheArchiveSettingsSkipsTifsAndReportsAFailure()
		{
			using var standIns = new StandIns();
			var pdf = StandIns.Pdf(Path.Combine(StandIns.Root, "brief.pdf"), "Brief 42");
			// Both before EnableOcr and with it set to 0, a valid PDF passes as (true, "").
			Assert.Equal((true, ""), StandIns.Container().Resolve<OcrRecognizer>().Analyze(pdf));
			standIns.EnableOcr(0);
			Assert.Equal((true, ""), StandIns.Container().Resolve<OcrRecognizer>().Analyze(pdf));

			standIns.EnableOcr(1);
			var recognizer = StandIns.Container().Resolve<OcrRecognizer>();
			// With OCR on, a .tif path is passed through as a success even though no such file is
			// written.
			Assert.Equal((true, ""), recognizer.Analyze(Path.Combine(StandIns.Root, "scan.tif")));
			File.WriteAllText(Path.Combine(StandIns.Root, "kaputt.pdf"), "no pdf");
			// A .pdf file that holds no PDF yields (false, ""), the failure case.
			Assert.Equal((false, ""), recognizer.Analyze(Path.Combine(StandIns.Root, "kaputt.pdf")));
		}

		[Fact]
		public void OnlyPdfsGoToTheOcrServiceAndTheFileItReturnsComesBack()
		{
			using var standIns = new StandIns();
			var container = StandIns.Container();
			var analyzer = container.Resolve<KeilOcrAnalyzer>();
			var note = Path.Combine(StandIns.Root, "notiz.txt");
			File.WriteAllText(note, "x");
			// A file that is not a PDF comes back under its own path and is never handed to the
			// OCR service.
			Assert.Equal(note, analyzer.AnalyzePdfDocument(note));

			var pdf = StandIns.Pdf(Path.Combine(StandIns.Root, "brief.pdf"), "Brief");
			// This task plays the OCR service: it waits for the PDF to appear in Root/scan and
			// then writes brief_ocr.pdf into Root/result. The analyzer must return that result
			// path, and the original PDF must be gone, moved into the scan folder.
			var ocrService = Task.Run(() =>
			{
				while (!File.Exists(StandIns.Root + "/scan/brief.pdf")) Thread.Sleep(50);
				File.WriteAllText(StandIns.Root + "/result/brief_ocr.pdf", "ocr");
			});
			Assert.Equal(StandIns.Root + "/result/brief_ocr.pdf", analyzer.AnalyzePdfDocument(pdf));
			Assert.False(File.Exists(pdf));

			// After a failed move the watchers see no more files.
			container.Resolve<ImportSettings>().OcrScanDirectory = StandIns.Root + "/fehlt/";
			// Setting the scan folder to a directory that does not exist makes the move fail with
			// an IOException. The PDF is written again first, because the earlier one was moved
			// away.
			Assert.ThrowsAny<IOException>(() => analyzer.AnalyzePdfDocument(StandIns.Pdf(pdf, "Brief")));
			Log.Clear();
			File.WriteAllText(StandIns.Root + "/result/spaet.pdf", "ocr");
			// The two-second wait gives any watcher still running time to log "File returns" for
			// the late file.
			Thread.Sleep(2000);
			Assert.DoesNotContain("File returns", Log.Text);

			container.Resolve<ImportSettings>().OcrScanDirectory = "";
			pdf = StandIns.Pdf(pdf, "Brief");
			// With an empty OcrScanDirectory, the PDF is returned unchanged and stays where it is.
			Assert.Equal(pdf, analyzer.AnalyzePdfDocument(pdf));
			Assert.True(File.Exists(pdf));
		}
	}

	public class RuleTests
	{
		[Fact]
		public void ExtractedFolderGoesWithItsLastFileAndOcrFilesAreDeleted()
		{
			// A GUID in the folder name keeps parallel or repeated runs from sharing the folder.
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aitest_cleanup_" + Guid.NewGuid().ToString("N"))).FullName;
			File.WriteAllText(Path.Combine(folder, "a.pdf"), "a");
			File.WriteAllText(Path.Combine(folder, "b.pdf"), "b");
			var cleanup = new CleanupManager(Log.Logger);

			cleanup.Cleanup(Path.Combine(folder, "a.pdf"));
			Assert.False(File.Exists(Path.Combine(folder, "a.pdf")));
			// The folder survives while b.pdf is still in it; cleaning up that last file removes
			// the folder as well.
			Assert.True(Directory.Exists(folder));
			cleanup.Cleanup(Path.Combine(folder, "b.pdf"));
			Assert.False(Directory.Exists(folder));

			var ocrFile = Path.GetTempFileName();
			cleanup.CleanupOcrFile(ocrFile);
			Assert.False(File.Exists(ocrFile));
		}

		[Fact]
		public void SqlLoginOrIntegratedSecurityAndNoPasswordInTheLog()
		{
			var builder = new ConnectionstringBuilder(Log.Logger);
			Log.Clear();

			// The six bar-separated fields here hold the type, the server with its port, the
			// database, an empty field, the user and the password. They give an SQL login with
			// Initial Catalog, User and Password, and the password must not show up in the log.
			var login = builder.GetConnectionstring("sql|srv,1433|Archiv||sa|geheim");

			Assert.Contains("Initial Catalog=Archiv; User =sa; Password = geheim;", login);
			Assert.DoesNotContain("geheim", Log.Text);
			// An empty password field switches to integrated security. Leaving the field out
			// altogether gives the user kwpadmin instead of sa.
			Assert.Contains("Database=Archiv; Trusted_Connection=yes;", builder.GetConnectionstring("sql|srv|Archiv||sa|"));
			Assert.Contains("User =kwpadmin;", builder.GetConnectionstring("sql|srv|Archiv||sa"));
		}

		[Fact]
		public void NormalizingForTheIndex()
		{
			// Worked through: "ü" becomes "ue", "ß" becomes "ss", the hyphen is dropped without a
			// gap, and the closing "." turns into a space, which gives "MuellerStrasse 5 ".
			Assert.Equal("MuellerStrasse 5 ", "Müller-Straße 5.".LuceneNormalize());
			// For the relation list the minus sign in "-110" goes, "Ä" becomes "Ae", the "u" and
			// "_" separators stay, and the trailing "!" is gone.
			Assert.Equal("1uP 100 110uAe_5", "1uP 100 -110uÄ_5!".LuceneNormalizeAlleBezuege());
		}
	}
}
