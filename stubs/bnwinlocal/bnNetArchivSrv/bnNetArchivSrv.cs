// Stand-in for the base software's bnNetArchivSrv.dll, which can't be had here, with the types and
// members the service's wrappers look up by reflection. The archive store is the folder
// Archiv/<archive header ID>/ in the base-software directory; text recognition is handed on to
// poppler-utils (pdftotext, pdftoppm) and tesseract-ocr.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ALVEDOR.Archiv.bnNETArchivSrv
{
	public class clsbnNETArchivSrv : IDisposable
	{
		internal string AppPath;

		/// <summary>False when the base-software directory does not exist or the login is empty.</summary>
		public bool Init(string appPath, string loginInfo, bool eigeneGrunddaten, ref string caller)
		{
			AppPath = appPath?.Replace('\\', Path.DirectorySeparatorChar);
			return !string.IsNullOrEmpty(loginInfo) && Directory.Exists(AppPath);
		}

		public void Dispose()
		{
		}
	}

	public class ArchivItemsExtractor
	{
		/// <summary>
		/// Copies the stored files of the archive header into a new temp folder; each tuple is the
		/// extracted path and the original file name.
		/// </summary>
		public List<Tuple<string, string>> ExtractFilesToTempDirectoryByArchivHeaderIdExtended(clsbnNETArchivSrv archivSrv, int archivHeaderId)
		{
			var result = new List<Tuple<string, string>>();
			var store = Path.Combine(archivSrv.AppPath, "Archiv", archivHeaderId.ToString());
			var files = Directory.Exists(store) ? Directory.GetFiles(store) : new string[0];
			if (files.Length == 0) return result;

			var target = Path.Combine(Path.GetTempPath(), "bnArchiv_" + archivHeaderId + "_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(target);
			foreach (var file in files)
			{
				var extracted = Path.Combine(target, Path.GetFileName(file));
				File.Copy(file, extracted);
				result.Add(Tuple.Create(extracted, Path.GetFileName(file)));
			}
			return result;
		}
	}

	public static class clsLucene
	{
		/// <summary>
		/// The document's text: a PDF's text layer, or where it has none its pages read by tesseract;
		/// an image read by tesseract. Another format or a failing tool answers false.
		/// </summary>
		public static bool ocrExtractDokument(string file, string extension, ref string ocrText, ref string exceptionText)
		{
			try
			{
				file = file.Replace('\\', Path.DirectorySeparatorChar);
				switch (extension.ToLowerInvariant())
				{
					case ".pdf":
						ocrText = Run("pdftotext", $"\"{file}\" -");
						if (!string.IsNullOrWhiteSpace(ocrText)) return true;
						var pages = Path.Combine(Path.GetTempPath(), "bnOcr_" + Guid.NewGuid().ToString("N"));
						Directory.CreateDirectory(pages);
						try
						{
							Run("pdftoppm", $"-r 300 -png \"{file}\" \"{Path.Combine(pages, "page")}\"");
							ocrText = string.Join(Environment.NewLine,
								Directory.GetFiles(pages).OrderBy(page => page).Select(page => Run("tesseract", $"\"{page}\" stdout")));
						}
						finally
						{
							Directory.Delete(pages, true);
						}
						return true;
					case ".png":
					case ".jpg":
					case ".jpeg":
					case ".bmp":
					case ".gif":
					case ".tif":
					case ".tiff":
						ocrText = Run("tesseract", $"\"{file}\" stdout");
						return true;
					default:
						exceptionText = "Format not supported: " + extension;
						return false;
				}
			}
			catch (Exception ex)
			{
				exceptionText = ex.Message;
				return false;
			}
		}

		private static string Run(string tool, string arguments)
		{
			var start = new ProcessStartInfo(tool, arguments)
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
			};
			using (var process = Process.Start(start))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException($"{tool} failed ({process.ExitCode}): {error.Result.Trim()}");
				return output;
			}
		}
	}

	/// <summary>The archive settings, stored as XML in the base-data field bnNetArchiv.</summary>
	public class clsSettings
	{
		public int VolltextOCR;
	}
}
