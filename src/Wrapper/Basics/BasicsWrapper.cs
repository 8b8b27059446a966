using System;
using System.Reflection;
using ALVEDOR.ArchivIndexerService.Logging;
using ALVEDOR.ArchivIndexerService.Settings;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Basics
{
	/// <summary>
	/// Reflection wrapper over the base-data service and database connection of the installed
	/// software.
	/// </summary>
	public class BasicsWrapper : BnWinWrapper
	{
		// ReSharper disable once InconsistentNaming
		public enum DbArt
		{
			// ReSharper disable once UnusedMember.Global
			Adressen = 0,
			Projekt = 1,
			// ReSharper disable once UnusedMember.Global
			Regie = 2,
			// ReSharper disable once UnusedMember.Global
			Journal = 3,
			Grunddaten = 4,
			// ReSharper disable once UnusedMember.Global
			Bestelldaten = 5,
			// ReSharper disable once UnusedMember.Global
			Barverkauf = 6,
			// ReSharper disable once UnusedMember.Global
			BarverkaufProtokoll = 7,
			// ReSharper disable once UnusedMember.Global
			Wartung = 8,
			// ReSharper disable once UnusedMember.Global
			Geschichte = 9,
			// ReSharper disable once UnusedMember.Global
			Termindaten = 10,
			Archivdaten = 11,
			// ReSharper disable once UnusedMember.Global
			Preisspiegel = 12,
			// ReSharper disable once UnusedMember.Global
			Hauptlager = 13,
			// ReSharper disable once UnusedMember.Global
			HauptlagerProtokoll = 14,
			// ReSharper disable once UnusedMember.Global
			Referenzdaten = 15,
			// ReSharper disable once UnusedMember.Global
			Personal = 16,
			// ReSharper disable once UnusedMember.Global
			Bautagebuch = 17,
			// ReSharper disable once UnusedMember.Global
			Geraete = 18,
			// ReSharper disable once UnusedMember.Global
			Eingangsrechnungsbuch = 19,
			// ReSharper disable once UnusedMember.Global
			Aktivitaetenmanagement = 20,
			// ReSharper disable once UnusedMember.Global
			Montageauftragsjournal = 21,
			Artikelverzeichnis = 22,
			// ReSharper disable once UnusedMember.Global
			Benutzerdaten = 23,
			// ReSharper disable once UnusedMember.Global
			Katalogssteuerdatei = 24,
			ArtikeldatenbankSql = 25
		}

		private readonly Assembly _basicsAssembly;
		private readonly Type _typeDbConnect;
		private readonly Type _typeGrdSrv;
		private readonly object _grdSrv;
		private readonly object _dbConnect;

		public BasicsWrapper(ILogger logger, ImportSettings settings) : base(logger)
		{
			Logger.LogDebug("BasicsWrapper requests bnNetBasics.dll");
			_basicsAssembly = Assembly.LoadFrom(BnwinlocalPath + "bin\\" + "bnNetBasics.dll");
			_typeDbConnect = _basicsAssembly.GetType("ALVEDOR.Basics.bnNETDBConnect.DBConnect");
			_typeGrdSrv = _basicsAssembly.GetType("ALVEDOR.Basics.bnNETGrdSrv.clsBnNETGrdSrv");
			_dbConnect = _basicsAssembly.CreateInstance("ALVEDOR.Basics.bnNETDBConnect.DBConnect");
			_grdSrv = _basicsAssembly.CreateInstance("ALVEDOR.Basics.bnNETGrdSrv.clsBnNETGrdSrv");
			// The fourth parameter is by-ref string, so "extern" sits in the array and may be
			// overwritten by the call.
			var paramTypes = new[] { typeof(string), typeof(string), typeof(bool), typeof(string).MakeByRefType() };
			// Both components are initialised with the same parameters, in this order: base-data
			// service first, then database connection.
			var parameters = new object[] { settings.BnWinDirectory, settings.LoginInfo, settings.BnWinEigeneGrunddaten, "extern" };
			var methodInit = _typeGrdSrv.GetMethod("init", paramTypes);
			logger.LogDebug($"AppPath: {settings.BnWinDirectory}"+", LoginInfo: "+ settings.LoginInfo);
			var resInit = methodInit?.Invoke(_grdSrv, parameters);
			// A missing init method yields null and is reported the same as a false result.
			if (resInit == null || !(bool)resInit) throw new InvalidOperationException("Grdsrv was not initialized.");
			methodInit = _typeDbConnect.GetMethod("Init", paramTypes);
			resInit = methodInit?.Invoke(_dbConnect, parameters);
			if (resInit == null || !(bool)resInit) throw new InvalidOperationException("DbConnect was not initialized.");
			Logger.LogDebug("Basics-components are initialized.");
		}

		public void WriteGrdField(string key, string value)
		{
			// If enumFeldtyp cannot be found by that name the array holds null, GetMethod fails to
			// match and the write is skipped without error.
			var paramTypes = new[] { typeof(string), _basicsAssembly.GetType("enumFeldtyp"), typeof(string) };
			var methodWriteDirect = _typeGrdSrv.GetMethod("SchreibenDirekt", paramTypes);
			// The field type is passed as the integer 0.
			var parameters = new object[] { key, 0, value };
			try
			{
				methodWriteDirect?.Invoke(_grdSrv, parameters);
			}
			catch (Exception e)
			{
				// The real cause of a reflected call sits in the InnerException, so it is logged
				// separately before rethrowing.
				Logger.LogError(e, e.ToString());
				if (e.InnerException != null)
					Logger.LogError(e.InnerException, "Innerexception: " + e.InnerException.Message);
				throw;
			}
		}

		public string GetDbConnectionstring(DbArt dbArt)
		{
			var paramTypes = new[] { _basicsAssembly.GetType("ALVEDOR.Basics.bnNETDBConnect.DBArten") };
			var methodGetDbPfad = _typeDbConnect.GetMethod("GetDBPfad", paramTypes);
			var parameters = new object[] { (int)dbArt };
			// Returns null when GetDBPfad cannot be found.
			var resDbPath = methodGetDbPfad?.Invoke(_dbConnect, parameters);
			return (string)resDbPath;
		}

		public override void Dispose()
		{
			// The database connection is released before the base-data service, the reverse of
			// initialisation.
			var methodDispose = _typeDbConnect.GetMethod("Dispose");
			methodDispose?.Invoke(_dbConnect, null);
			methodDispose = _typeGrdSrv.GetMethod("Dispose");
			methodDispose?.Invoke(_grdSrv, null);
			Logger.LogDebug("BasicsWrapper is disposed.");
		}
	}
}
