// Stand-in for the base software's index client bnNETLucene.Client.dll, which can't be had here,
// with the types and members the service's wrappers look up by reflection. A written package is
// one XML exchange file in the folder transfer/ beside bin/, where the base software's index server
// would pick it up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ALVEDOR.Common.bnNETLucene.Client.Transaktionsdaten;

namespace ALVEDOR.Common.bnNETLucene.Client.Transaktionsdaten
{
	public class Archivtransaktion
	{
		public string ArchivfilerevisionBemerkung { get; set; }
		public string ArchivfilerevisionDateiendung { get; set; }
		public string ArchivfilerevisionDateiname { get; set; }
		public string ArchivfileRevisionId { get; set; }
		public string ArchivfilerevisionNurlinkurl { get; set; }
		public string ArchivfilerevisionRevision { get; set; }
		public string ArchivId { get; set; }
		public string ArchivitemAlleBezuege { get; set; }
		public string ArchivitemBemerkung { get; set; }
		public string ArchivitemBenutzerfeld1 { get; set; }
		public string ArchivitemBenutzerfeld2 { get; set; }
		public string ArchivitemBenutzerfeld3 { get; set; }
		public string ArchivitemBenutzerfeld4 { get; set; }
		public string ArchivitemBenutzerfeld5 { get; set; }
		public string ArchivitemBetreff { get; set; }
		public string ArchivitemDokumenttyp { get; set; }
		public string ArchivitemErstelltam { get; set; }
		public string ArchivitemGeaendertam { get; set; }
		public string ArchivitemId { get; set; }
		public string ArchivitemKategorie { get; set; }
		public string ArchivitemStrukturfix { get; set; }
		public string ArchivverzeichnisId { get; set; }
		public string LTextMetadaten { get; set; }
		public string LTextOcrDokument { get; set; }
		public string TextMetadaten { get; set; }
		public string TextOcrDokument { get; set; }
	}
}

namespace ALVEDOR.Common.bnNETLucene.Client.Manager
{
	public class ArchivManager
	{
		public List<Archivtransaktion> BeginnePaket(int art) => new List<Archivtransaktion>();

		public void VerarbeiteDatensatz(List<Archivtransaktion> paket, Archivtransaktion datensatz) => paket.Add(datensatz);

		/// <summary>Writes every record of the package with all its properties.</summary>
		public void SchreibePaket(List<Archivtransaktion> paket)
		{
			var folder = Path.Combine(Path.GetDirectoryName(typeof(ArchivManager).Assembly.Location), "..", "transfer");
			Directory.CreateDirectory(folder);
			var properties = typeof(Archivtransaktion).GetProperties();
			new XElement("Archivpaket",
					paket.Select(datensatz => new XElement("Archivtransaktion",
						properties.Select(property => new XElement(property.Name, property.GetValue(datensatz))))))
				.Save(Path.Combine(folder, $"Archiv_{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.xml"));
		}
	}
}
