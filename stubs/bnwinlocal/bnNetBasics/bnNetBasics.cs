// Stand-in for the base software's bnNetBasics.dll, which can't be had here: the database paths
// and the direct write of a base-data field, with the types and members the service's
// BasicsWrapper looks up by reflection. The database paths come from the plain settings file
// DBPfade.ini in the base-software directory, one "<DBArten name>=<path>" a line.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

/// <summary>Field type of a base-data field.</summary>
public enum enumFeldtyp
{
	Text = 0
}

namespace ALVEDOR.Basics.bnNETDBConnect
{
	public enum DBArten
	{
		Adressen = 0, Projekt = 1, Regie = 2, Journal = 3, Grunddaten = 4, Bestelldaten = 5, Barverkauf = 6,
		BarverkaufProtokoll = 7, Wartung = 8, Geschichte = 9, Termindaten = 10, Archivdaten = 11, Preisspiegel = 12,
		Hauptlager = 13, HauptlagerProtokoll = 14, Referenzdaten = 15, Personal = 16, Bautagebuch = 17, Geraete = 18,
		Eingangsrechnungsbuch = 19, Aktivitaetenmanagement = 20, Montageauftragsjournal = 21, Artikelverzeichnis = 22,
		Benutzerdaten = 23, Katalogssteuerdatei = 24, ArtikeldatenbankSql = 25
	}

	public class DBConnect : IDisposable
	{
		private string _appPath;

		/// <summary>False when the base-software directory does not exist or the login is empty.</summary>
		public bool Init(string appPath, string loginInfo, bool eigeneGrunddaten, ref string caller)
		{
			_appPath = LocalPath(appPath);
			return !string.IsNullOrEmpty(loginInfo) && Directory.Exists(_appPath);
		}

		/// <summary>The path configured for the database, e.g. "sql|127.0.0.1,1433|Archiv||user|password".</summary>
		public string GetDBPfad(DBArten dbArt)
		{
			return File.ReadAllLines(Path.Combine(_appPath, "DBPfade.ini"))
				.Select(line => line.Split(new[] { '=' }, 2))
				.Where(parts => parts.Length == 2 && parts[0].Trim() == dbArt.ToString())
				.Select(parts => parts[1].Trim())
				.FirstOrDefault();
		}

		public void Dispose()
		{
		}

		internal static string LocalPath(string path) => path?.Replace('\\', Path.DirectorySeparatorChar);
	}
}

namespace ALVEDOR.Basics.bnNETGrdSrv
{
	using ALVEDOR.Basics.bnNETDBConnect;

	public class clsBnNETGrdSrv : IDisposable
	{
		private readonly DBConnect _dbConnect = new DBConnect();

		public bool init(string appPath, string loginInfo, bool eigeneGrunddaten, ref string caller)
			=> _dbConnect.Init(appPath, loginInfo, eigeneGrunddaten, ref caller);

		/// <summary>Stores the value under the key in GrdFelde of the base-data database.</summary>
		public void SchreibenDirekt(string key, enumFeldtyp feldtyp, string value)
		{
			// sql|server|database||user|password
			var parts = _dbConnect.GetDBPfad(DBArten.Grunddaten).Split('|');
			using (var connection = new SqlConnection($"Server={parts[1]};Database={parts[2]};User Id={parts[4]};Password={parts[5]}"))
			{
				connection.Open();
				using (var command = connection.CreateCommand())
				{
					command.Parameters.AddWithValue("key", key);
					command.Parameters.AddWithValue("value", value);
					command.CommandText = "update GrdFelde set GrdInhalt = @value where GrdNummer = @key";
					if (command.ExecuteNonQuery() > 0) return;
					command.CommandText = "insert into GrdFelde (GrdNummer, GrdInhalt) values (@key, @value)";
					command.ExecuteNonQuery();
				}
			}
		}

		public void Dispose() => _dbConnect.Dispose();
	}
}
