/*
 * Uses the ArchivManager from bnNETLucene.Client.dll, through reflection, to send archive records
 * in packages. Calls must come in order: BeginneTransaktion opens a package and stores it, and
 * VerarbeiteDatensatz adds one record to it per call. SchreibePaket then writes the package out.
 * The later two methods use the package opened last.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using System;
using System.Reflection;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Lucene
{
	public class LuceneClientWrapper : BnWinWrapper
	{
		private readonly Type _typeArchivManager;
		private readonly object _archivManager;
		/// <summary>
		/// This field is null until BeginneTransaktion succeeds.
		/// </summary>
		private object _transaktionspackage;

		public LuceneClientWrapper(ILogger logger) : base(logger)
		{
			// ReSharper disable once StringLiteralTypo
			Logger.LogDebug("TransaktionsPaketWrapper requests bnNETLucene.Client.dll");
			// ReSharper disable once StringLiteralTypo
			var bnlucene = Assembly.LoadFrom(BnwinlocalPath + "bin\\" + "bnNETLucene.Client.dll");
			_typeArchivManager = bnlucene.GetType("ALVEDOR.Common.bnNETLucene.Client.Manager.ArchivManager");
			_archivManager = bnlucene.CreateInstance("ALVEDOR.Common.bnNETLucene.Client.Manager.ArchivManager");
		}

		public void BeginneTransaktion()
		{
			// Looking the method up by name alone throws AmbiguousMatchException if the manager
			// has overloads of it.
			var methodBeginTransaktion = _typeArchivManager.GetMethod("BeginnePaket");

			if (methodBeginTransaktion == null)
				throw new InvalidOperationException("BeginneTransaktion could not be invoked!");

			var transaktionspaket = methodBeginTransaktion.Invoke(_archivManager, new object[] { 0 });

			if (transaktionspaket == null)
				throw new InvalidOperationException("BeginneTransaktion-Result is null!");

			Logger.LogDebug("BeginneTransaktion invoked.");

			// The package is stored only after both checks pass, so a failed start keeps any
			// earlier package.
			_transaktionspackage = transaktionspaket;
		}

		public void VerarbeiteDatensatz(ArchivTransaktion datensatz)
		{
			Logger.LogDebug("Invoking: \"VerarbeiteDatensatz\"");

			var methodVerarbeiteDatensatz = _typeArchivManager.GetMethod("VerarbeiteDatensatz");
			if (methodVerarbeiteDatensatz == null) throw new InvalidOperationException("VerarbeiteDatensatz could not be invoked!");
			// Exceptions from the manager arrive wrapped in TargetInvocationException.
			methodVerarbeiteDatensatz.Invoke(_archivManager, new[] { _transaktionspackage, datensatz.Get });

			Logger.LogDebug("Invoked: \"VerarbeiteDatensatz\"");
		}

		public void SchreibePaket()
		{
			var methodSchreibePaket = _typeArchivManager.GetMethod("SchreibePaket");
			if (methodSchreibePaket == null) throw new InvalidOperationException("SchreibePaket could not be invoked!");
			// The package is not cleared afterwards, so a further VerarbeiteDatensatz would add to
			// the same package.
			methodSchreibePaket.Invoke(_archivManager, new[] { _transaktionspackage });
		}

		public override void Dispose()
		{
			Logger.LogDebug("LuceneClientWrapper is disposed.");
		}
	}
}
