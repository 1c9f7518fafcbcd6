/*
 * Holds one outgoing Beleg together with its own copies of recipient, payment account, terms,
 * direct debit, reminder and archive data, so the Beleg keeps the values it was issued with. Links
 * to other Belege are kept as plain ids, while Positionen, Zahlungen and Versandprotokolle hold
 * the child records. IstRechnungsbeleg and IstFestgeschrieben are worked out on each read from Art
 * and FestgeschriebenAm. Firma.FuerBeleg reads IstMuster and the Zahlungskonto fields to pick the
 * bank data that is printed.
 */
namespace ERechnung.Core.Model;

/// <summary>Rechnung, Gutschrift, Korrektur, Storno.</summary>
public class Beleg : Entitaet
{
    public Belegart Art { get; set; }
    public Belegstatus Status { get; set; }
    public string? Nummer { get; set; }
    public DateOnly Datum { get; set; }
    public DateOnly? LeistungsdatumVon { get; set; }
    public DateOnly? LeistungsdatumBis { get; set; }
    public Leistungsangabe Leistungsangabe { get; set; }
    public DateOnly? Faelligkeit { get; set; }
    /// <summary>
    /// Every new Beleg starts in EUR; nothing in this class converts amounts.
    /// </summary>
    public string Waehrung { get; set; } = "EUR";

    // Empfänger-Snapshot
    public int? KundeId { get; set; }
    /// <summary>
    /// When true, Firma.FuerBeleg returns a copy of the firm that carries a sample bank account in
    /// place of the firm's real bank data and Bankkonten.
    /// </summary>
    public bool IstMuster { get; set; }
    public Kunde? Kunde { get; set; }
    public string? KundeKundennummer { get; set; }
    public long? KundeDebitorennummer { get; set; }
    public string? EmpfaengerFirma { get; set; }
    public string? EmpfaengerName { get; set; }
    public string? EmpfaengerStrasse { get; set; }
    public string? EmpfaengerAdresszusatz { get; set; }
    public string? EmpfaengerPlz { get; set; }
    public string? EmpfaengerOrt { get; set; }
    /// <summary>
    /// The recipient country defaults to "DE", and EmpfaengerIstUnternehmer defaults to true, so a
    /// new Beleg treats its recipient as a German business until these are set.
    /// </summary>
    public string EmpfaengerLand { get; set; } = "DE";
    public string? EmpfaengerUStIdNr { get; set; }
    public string? EmpfaengerSteuernummer { get; set; }
    public bool EmpfaengerIstUnternehmer { get; set; } = true;
    public string? EmpfaengerIban { get; set; }
    public string? EmpfaengerLeitwegId { get; set; }
    public string? EmpfaengerEmail { get; set; }

    // Bezüge zum Empfänger
    public string? Bestellnummer { get; set; }
    public string? Auftragsnummer { get; set; }
    public string? Lieferscheinnummer { get; set; }

    /// <summary>Welches Bankkonto des Ausstellers angegeben wird – der Snapshot friert es ein.</summary>
    public int? ZahlungskontoId { get; set; }
    // Zahlungskonto
    public string? ZahlungskontoBank { get; set; }
    /// <summary>
    /// If ZahlungskontoIban is null or whitespace, Firma.FuerBeleg returns the firm unchanged.
    /// Otherwise it copies the firm and puts ZahlungskontoBank, ZahlungskontoIban and
    /// ZahlungskontoBic into its Bankname, Iban and Bic, taking bank and BIC as they are, even when
    /// they are null.
    /// </summary>
    public string? ZahlungskontoIban { get; set; }
    public string? ZahlungskontoBic { get; set; }

    // ERP / DATEV
    public string? Kostenstelle { get; set; }

    // Texte und Konditionen
    public string? Betreff { get; set; }
    public string? Kopftext { get; set; }
    public string? Fusstext { get; set; }
    public int? ZahlungsbedingungId { get; set; }
    public int? ZahlungszielTage { get; set; }
    public decimal? SkontoProzent { get; set; }
    public int? SkontoTage { get; set; }
    public decimal? Skonto2Prozent { get; set; }
    public int? Skonto2Tage { get; set; }
    public string? Zahlungstext { get; set; }
    public string? Pflichtangabentext { get; set; }

    // Spezialfälle
    public int? ProjektId { get; set; }
    public Projekt? Projekt { get; set; }
    public int? AbschlagNummer { get; set; }

    // Lastschrift
    public bool Lastschrift { get; set; }
    public string? MandatsReferenz { get; set; }
    public DateOnly? MandatDatum { get; set; }
    public string? LastschriftIban { get; set; }
    public string? LastschriftBic { get; set; }
    public Lastschriftart Lastschriftart { get; set; }
    public DateOnly? Einzugsdatum { get; set; }
    public DateTime? LastschriftDateiAm { get; set; }
    public int? AboId { get; set; }

    // Bezüge
    public int? BezugBelegId { get; set; }
    /// <summary>
    /// These links to other Belege are plain ids with no navigation properties, so loading the
    /// linked Beleg is left to the caller.
    /// </summary>
    public int? HerkunftBelegId { get; set; }
    public int? StorniertDurchBelegId { get; set; }
    public int? VerrechnetInBelegId { get; set; }
    public DateOnly? GueltigBis { get; set; }

    // Mahnwesen
    public int? Mahnstufe { get; set; }
    public DateOnly? LetzteMahnungAm { get; set; }

    // Festschreibung
    public DateTime? FestgeschriebenAm { get; set; }
    /// <summary>Ob der Beleg festgeschrieben und damit unveränderlich ist.</summary>
    public bool IstFestgeschrieben => FestgeschriebenAm != null;
    /// <summary>
    /// This is stored next to FestgeschriebenAm, but only FestgeschriebenAm decides
    /// IstFestgeschrieben.
    /// </summary>
    public string? FestgeschriebenVon { get; set; }

    // Archivierung
    public string? ArchivPdfPfad { get; set; }
    public string? ArchivXmlPfad { get; set; }
    public string? ArchivHash { get; set; }

    // Layout
    public int? LayoutversionId { get; set; }

    /// <summary>Eindeutige Guid des Belegs.</summary>
    public Guid ExportGuid { get; set; } = Guid.NewGuid();

    // Summen
    public decimal SummeNetto { get; set; }
    /// <summary>
    /// The sums are plain stored values; this class never derives them from Positionen, so whoever
    /// changes the positions must also update them.
    /// </summary>
    public decimal SummeSteuer { get; set; }
    public decimal SummeBrutto { get; set; }
    public decimal Vorauszahlung { get; set; }
    public decimal Zahlbetrag { get; set; }

    /// <summary>
    /// All three lists start empty, so a new Beleg can take children without a null check.
    /// </summary>
    public List<Belegposition> Positionen { get; set; } = new();
    public List<Zahlung> Zahlungen { get; set; } = new();
    public List<Versandprotokoll> Versandprotokolle { get; set; } = new();

    /// <summary>Belegarten, die als Rechnung gelten.</summary>
    public bool IstRechnungsbeleg => Art is Belegart.Rechnung or Belegart.Gutschrift or Belegart.Rechnungskorrektur
        or Belegart.Teilschlussrechnung or Belegart.Abschlagsrechnung or Belegart.Schlussrechnung;
}
