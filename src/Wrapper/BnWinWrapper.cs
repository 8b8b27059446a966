/*
 * Base for the reflection wrappers: it keeps the logger and works out the local install folder
 * whose bin subfolder the wrappers load DLLs from. Subclasses define Dispose.
 */
using System;
using System.IO;
using ALVEDOR.ArchivIndexerService.Logging;

namespace ALVEDOR.ArchivIndexerService.Wrapper
{
	public abstract class BnWinWrapper : IDisposable
	{
		protected readonly ILogger Logger;

		protected BnWinWrapper(ILogger logger)
		{
			Logger = logger;
		}

		public abstract void Dispose();

		private string _bnwinlocalPath;
		protected string BnwinlocalPath
		{
			get
			{
				// The path is cached per instance after the first get.
				if (!String.IsNullOrEmpty(_bnwinlocalPath)) return _bnwinlocalPath;
				// bnwinlocal
				var programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				// Prefers the 32-bit Program Files folder and falls back when that variable is
				// unset.
				if (String.IsNullOrEmpty(programFiles)) programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
				Logger.LogDebug("Program Files-Directory: " + programFiles);
				if (programFiles != null && !programFiles.EndsWith("\\")) programFiles += "\\";
				_bnwinlocalPath = programFiles + BnwinlocalExtension(programFiles) + "\\";
				Logger.LogDebug("Bnwinlocal-Directory: " + _bnwinlocalPath);
				return _bnwinlocalPath;
			}
		}

		private static string BnwinlocalExtension(string pathProgramFiles)
		{
			// If both folders exist, winsoft2local is chosen.
			var check = new DirectoryInfo(pathProgramFiles + "winsoft2local");
			return check.Exists ? "winsoft2local" : "bnwinlocal";
		}
	}
}
