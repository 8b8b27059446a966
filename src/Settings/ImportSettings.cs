/*
 * Loads the import configuration from appSettings when Initialize is called; before that, every
 * property is null or false. A missing or empty BnWinDirectory or BnWinBenutzer makes Initialize
 * throw ArgumentException, while the Ocr directories, Mandant and the Grunddaten flag are
 * optional. Any directory that is set ends with a backslash afterwards, so file names can be
 * appended directly.
 */
using System;
using System.Configuration;
using ALVEDOR.ArchivIndexerService.Logging;

namespace ALVEDOR.ArchivIndexerService.Settings
{
	public class ImportSettings
	{
		private readonly ILogger _logger;

		public ImportSettings(ILogger logger)
		{
			_logger = logger;
		}
		
		public void Initialize()
		{
			_logger.LogDebug("Settings are setting up.");

			BnWinDirectory = ConfigurationManager.AppSettings["BnWinDirectory"];
			if (String.IsNullOrEmpty(BnWinDirectory)) throw new ArgumentException("BnWinDirectory not set.");
			// A value like C:\App becomes C:\App\, and one that already ends in a backslash is
			// kept as it is.
			if (!BnWinDirectory.EndsWith("\\")) BnWinDirectory += "\\";
			_logger.LogDebug("BnWinDirectory: " + BnWinDirectory);

			OcrScanDirectory = ConfigurationManager.AppSettings["OcrScanDirectory"];
			if (!String.IsNullOrEmpty(OcrScanDirectory) && !OcrScanDirectory.EndsWith("\\")) OcrScanDirectory += "\\";
			_logger.LogDebug("OcrScanDirectory: " + OcrScanDirectory);

			OcrResultDirectory = ConfigurationManager.AppSettings["OcrResultDirectory"];
			if (!String.IsNullOrEmpty(OcrResultDirectory) && !OcrResultDirectory.EndsWith("\\")) OcrResultDirectory += "\\";
			_logger.LogDebug("OcrResultDirectory: " + OcrResultDirectory);

			OcrErrorDirectory = ConfigurationManager.AppSettings["OcrErrorDirectory"];
			if (!String.IsNullOrEmpty(OcrErrorDirectory) && !OcrErrorDirectory.EndsWith("\\")) OcrErrorDirectory += "\\";
			_logger.LogDebug("OcrErrorDirectory: " + OcrErrorDirectory);

			// The value is upper-cased before the check; the ?. turns a missing key into null,
			// which then throws.
			BnWinBenutzer = ConfigurationManager.AppSettings["BnWinBenutzer"]?.ToUpper();
			if (String.IsNullOrEmpty(BnWinBenutzer)) throw new ArgumentException("BnWinBenutzer not set.");
			_logger.LogDebug("BnWinBenutzer: " + BnWinBenutzer);

			BnWinMandant = ConfigurationManager.AppSettings["BnWinMandant"];
			_logger.LogDebug("BnWinMandant: " + BnWinMandant);

			bool b;
			const string keyname = "BnWinEigeneGrunddaten";
			// A missing or unparsable value leaves the flag false, and TryParse accepts true or
			// false in any letter case.
			if (bool.TryParse(ConfigurationManager.AppSettings[keyname], out b))
				BnWinEigeneGrunddaten = b;
			_logger.LogDebug($"{keyname}: {BnWinEigeneGrunddaten}");
		}
		
		/// <summary>
		/// For example, Mandant M1 and user ADMIN give M1, a tab, then ADMIN; with no Mandant the
		/// result is only ADMIN.
		/// </summary>
		public string LoginInfo => String.IsNullOrEmpty(BnWinMandant) ? BnWinBenutzer : BnWinMandant + "\t" + BnWinBenutzer;

		private string BnWinBenutzer { get; set; }

		private string BnWinMandant { get; set; }

		public bool BnWinEigeneGrunddaten { get; private set; }

		public string BnWinDirectory { get; private set; }

		public string OcrScanDirectory { get; set; }

		public string OcrErrorDirectory { get; private set; }

		public string OcrResultDirectory { get; private set; }
	}
}
