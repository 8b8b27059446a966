using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Autofac;
using NLog;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVEDOR.ArchivIndexerService.Tests
{
	/// <summary>
	/// A SQL Server stand-in on a free port with its own data folder, a temp base-software directory,
	/// and the base software's stand-ins found through ProgramFiles; the settings point at them.
	/// </summary>
	public sealed class StandIns : IDisposable
	{
		/// <summary>One copy of the stand-in assemblies a run, since a loaded assembly stays where it was loaded from.</summary>
		public static readonly string ProgramFiles = CopyBnwinlocal();

		/// <summary>The folder of the test settings' base-software directory and OCR folders, made anew for each instance.</summary>
		public const string Root = "/tmp/aitest";
		public const string BnWinDirectory = Root + "/bnwin";
		private readonly int _port;

		public StandIns()
		{
			if (Directory.Exists(Root)) Directory.Delete(Root, true);
			foreach (var folder in new[] { BnWinDirectory, Root + "/scan", Root + "/result", Root + "/error" })
				Directory.CreateDirectory(folder);
			var listener = SqlServerStandIn.Program.Listen(0, Path.Combine(Root, "data", Guid.NewGuid().ToString("N")));
			_port = ((IPEndPoint)listener.LocalEndpoint).Port;
			WriteDbPaths("sql");
			Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
			Environment.SetEnvironmentVariable("ProgramFiles", ProgramFiles);
		}

		public static string TransferFolder => Path.Combine(ProgramFiles, "bnwinlocal", "transfer");

		public void WriteDbPaths(string kind) => File.WriteAllText(Path.Combine(BnWinDirectory, "DBPfade.ini"),
			$"Grunddaten=sql|127.0.0.1,{_port}|Grunddaten||sa|pw\nArchivdaten={kind}|127.0.0.1,{_port}|Archiv||sa|pw\n");

		/// <summary>The container as Program builds it.</summary>
		public static IContainer Container() => (IContainer)typeof(Program)
			.GetMethod("BuildContainer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

		/// <summary>Runs a statement on the stand-in; values bind to @p0, @p1, ...</summary>
		public List<object[]> Sql(string database, string sql, params object[] values)
		{
			using (var connection = new SqlConnection($"Server=127.0.0.1,{_port};Database={database};User Id=sa;Password=pw"))
			{
				connection.Open();
				var command = connection.CreateCommand();
				command.CommandText = sql;
				for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
				var rows = new List<object[]>();
				using (var reader = command.ExecuteReader())
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
				return rows;
			}
		}

		public void EnableOcr(int volltextOcr) => Sql("Grunddaten", "insert or replace into GrdFelde values ('bnNetArchiv', @p0)",
			$"<clsSettings><VolltextOCR>{volltextOcr}</VolltextOCR></clsSettings>");

		/// <summary>An archive header with one file at revision 1 and, given a text, the file as a PDF in the archive store.</summary>
		public void AddEntry(int id, string betreff, string file, string pdfText = null, int deleted = 0)
		{
			Sql("Archiv", "insert into ArchivHeader (ID, GELOESCHT, Betreff, ErstelltAm, GeaendertAm) values (@p0, @p1, @p2, '2026-12-01', '2026-12-02')",
				id, deleted, betreff);
			Sql("Archiv", "insert into ArchivFiles (ID, fkArchivHeader) values (@p0, @p0)", id);
			Sql("Archiv", "insert into ArchivFilesRevision (fkArchivFiles, fkArchive, Revision, Dateiname, Dateiendung) values (@p0, 1, 1, @p1, 'pdf')", id, file);
			if (pdfText != null)
				Pdf(Path.Combine(Directory.CreateDirectory(Path.Combine(BnWinDirectory, "Archiv", id.ToString())).FullName, file), pdfText);
		}

		/// <summary>A one-page PDF with a text layer.</summary>
		public static string Pdf(string path, string text)
		{
			var content = $"BT /F1 18 Tf 20 40 Td ({text}) Tj ET";
			File.WriteAllText(path, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
				"3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 100]/Contents 4 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>endobj\n" +
				$"4 0 obj<</Length {content.Length}>>stream\n{content}\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n", Encoding.ASCII);
			return path;
		}

		private static string CopyBnwinlocal()
		{
			var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(root.FullName, "ArchivIndexerService.sln"))) root = root.Parent;
			var programFiles = Path.Combine(Path.GetTempPath(), "aitest_programfiles_" + Guid.NewGuid().ToString("N"));
			var bin = Directory.CreateDirectory(Path.Combine(programFiles, "bnwinlocal", "bin")).FullName;
			foreach (var dll in Directory.GetFiles(Path.Combine(root.FullName, "stubs", "bnwinlocal", "bin"), "*.dll"))
				File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
			return programFiles;
		}

		public void Dispose() => Directory.Delete(Root, true);
	}

	/// <summary>Every NLog message of the process, from debug level on.</summary>
	public static class Log
	{
		private static readonly MemoryTarget Target = new MemoryTarget { Layout = "${message}" };

		static Log() => LogManager.Setup().LoadConfiguration(c => c.ForLogger(LogLevel.Debug).WriteTo(Target));

		public static string Text => string.Join("\n", Target.Logs.ToArray());

		public static void Clear() => Target.Logs.Clear();

		public static Logging.ILogger Logger => new Logging.NLogBasedLogger("test");
	}
}
