/*
 * Holds one Archivtransaktion record from bnNETLucene.Client.dll, created by reflection, and
 * exposes each of its string fields as a property that forwards to the record's property of the
 * same name. Callers fill the fields and hand the wrapper to
 * LuceneClientWrapper.VerarbeiteDatensatz, which passes the raw record from Get to the archive
 * manager. A getter returns null if the named property is missing, and a setter then does nothing.
 * A getter throws InvalidCastException if the record's value is not a string.
 */
using ALVEDOR.ArchivIndexerService.Logging;
using System;
using System.Reflection;

namespace ALVEDOR.ArchivIndexerService.Wrapper.Lucene
{
	public class ArchivTransaktion : BnWinWrapper
	{
		private readonly Type _typeTransaktion;
		/// <summary>
		/// This is the single record the wrapper reads and writes; each wrapper gets its own new
		/// instance.
		/// </summary>
		private readonly object _transaktionsdatensatz;

		public ArchivTransaktion(ILogger logger) : base(logger)
		{
			// ReSharper disable once StringLiteralTypo
			Logger.LogDebug("TransaktionsPaketWrapper requests bnNETLucene.Client.dll");
			// ReSharper disable once StringLiteralTypo
			var bnlucene = Assembly.LoadFrom(BnwinlocalPath + "bin\\" + "bnNETLucene.Client.dll");
			// If this type name is absent from the DLL, GetType returns null and every accessor
			// below then throws NullReferenceException.
			_typeTransaktion = bnlucene.GetType("ALVEDOR.Common.bnNETLucene.Client.Transaktionsdaten.Archivtransaktion");
			// CreateInstance needs a public parameterless constructor on the record type.
			_transaktionsdatensatz = bnlucene.CreateInstance("ALVEDOR.Common.bnNETLucene.Client.Transaktionsdaten.Archivtransaktion");
		}

		/// <summary>
		/// Typed as object because the record's type is only known at run time; this is the object
		/// that goes to the archive manager.
		/// </summary>
		public object Get => _transaktionsdatensatz;

		/// <summary>
		/// Only logs; the record itself is not disposed here.
		/// </summary>
		public override void Dispose()
		{
			Logger.LogDebug("ArchivTransaktion is disposed:");
		}

		/// <summary>
		/// Every accessor looks up the PropertyInfo again on each call, so nothing is cached
		/// between calls.
		/// </summary>
		public string ArchivfilerevisionBemerkung
		{
			// Null comes back both when the record holds null and when no such property exists.
			get => (string)_typeTransaktion.GetProperty("ArchivfilerevisionBemerkung")?.GetValue(_transaktionsdatensatz);
			// The value goes to the record unchanged, null included.
			set => _typeTransaktion.GetProperty("ArchivfilerevisionBemerkung")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivfilerevisionDateiendung
		{
			get => (string)_typeTransaktion.GetProperty("ArchivfilerevisionDateiendung")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivfilerevisionDateiendung")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivfilerevisionDateiname
		{
			get => (string)_typeTransaktion.GetProperty("ArchivfilerevisionDateiname")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivfilerevisionDateiname")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// Spelled with a capital R, unlike its siblings; GetProperty matches names
		/// case-sensitively, so this string must match the record's property exactly.
		/// </summary>
		public string ArchivfileRevisionId
		{
			get => (string)_typeTransaktion.GetProperty("ArchivfileRevisionId")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivfileRevisionId")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivfilerevisionNurlinkurl
		{
			get => (string)_typeTransaktion.GetProperty("ArchivfilerevisionNurlinkurl")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivfilerevisionNurlinkurl")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivfilerevisionRevision
		{
			get => (string)_typeTransaktion.GetProperty("ArchivfilerevisionRevision")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivfilerevisionRevision")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// ArchivId, ArchivitemId and ArchivverzeichnisId are plain strings here, and the wrapper
		/// does no parsing or checking of them.
		/// </summary>
		public string ArchivId
		{
			get => (string)_typeTransaktion.GetProperty("ArchivId")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivId")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// Passed through as one string; the wrapper does not split or trim it.
		/// </summary>
		public string ArchivitemAlleBezuege
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemAlleBezuege")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemAlleBezuege")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBemerkung
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBemerkung")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBemerkung")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// The five Benutzerfeld properties are independent, and each forwards only to the record
		/// property with the same number.
		/// </summary>
		public string ArchivitemBenutzerfeld1
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBenutzerfeld1")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBenutzerfeld1")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBenutzerfeld2
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBenutzerfeld2")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBenutzerfeld2")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBenutzerfeld3
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBenutzerfeld3")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBenutzerfeld3")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBenutzerfeld4
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBenutzerfeld4")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBenutzerfeld4")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBenutzerfeld5
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBenutzerfeld5")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBenutzerfeld5")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemBetreff
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemBetreff")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemBetreff")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemDokumenttyp
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemDokumenttyp")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemDokumenttyp")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// Typed as string; no parsing or formatting happens in this wrapper, so the record gets
		/// the text exactly as it was set.
		/// </summary>
		public string ArchivitemErstelltam
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemErstelltam")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemErstelltam")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// Same string pass-through as the property above.
		/// </summary>
		public string ArchivitemGeaendertam
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemGeaendertam")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemGeaendertam")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemId
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemId")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemId")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemKategorie
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemKategorie")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemKategorie")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivitemStrukturfix
		{
			get => (string)_typeTransaktion.GetProperty("ArchivitemStrukturfix")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivitemStrukturfix")?.SetValue(_transaktionsdatensatz, value);
		}

		public string ArchivverzeichnisId
		{
			get => (string)_typeTransaktion.GetProperty("ArchivverzeichnisId")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("ArchivverzeichnisId")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// LTextMetadaten and TextMetadaten are separate record properties, and setting one here
		/// does not touch the other.
		/// </summary>
		public string LTextMetadaten
		{
			get => (string)_typeTransaktion.GetProperty("LTextMetadaten")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("LTextMetadaten")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// Likewise separate from TextOcrDokument below.
		/// </summary>
		public string LTextOcrDokument
		{
			get => (string)_typeTransaktion.GetProperty("LTextOcrDokument")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("LTextOcrDokument")?.SetValue(_transaktionsdatensatz, value);
		}

		public string TextMetadaten
		{
			get => (string)_typeTransaktion.GetProperty("TextMetadaten")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("TextMetadaten")?.SetValue(_transaktionsdatensatz, value);
		}

		/// <summary>
		/// To add a field, copy this pattern using the record's exact property name in both the
		/// getter and the setter.
		/// </summary>
		public string TextOcrDokument
		{
			get => (string)_typeTransaktion.GetProperty("TextOcrDokument")?.GetValue(_transaktionsdatensatz);
			set => _typeTransaktion.GetProperty("TextOcrDokument")?.SetValue(_transaktionsdatensatz, value);
		}
	}
}
