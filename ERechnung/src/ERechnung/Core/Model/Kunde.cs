namespace ERechnung.Core.Model;

using ERechnung.Core.Zahlung;

public class Kunde : Entitaet
{
    public string Kundennummer { get; set; } = "";
    public long? Debitorennummer { get; set; }
    public DateOnly? AnschriftGueltigAb { get; set; }

    /// <summary>Bankverbindung des Kunden.</summary>
    public int? BankkontoId { get; set; }

    // Firma ODER Person
    public string? Firmenname { get; set; }
    public string? Anrede { get; set; }
    public string? Vorname { get; set; }
    public string? Nachname { get; set; }

    public string? Adresszusatz { get; set; }

    public List<Kundenanschrift> Anschriften { get; set; } = [];

    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";
    public string? Email { get; set; }
    public string? EmailCc { get; set; }
    public string? Telefon { get; set; }

    public string? UStIdNr { get; set; }
    public string? Steuernummer { get; set; }
    public string? LeitwegId { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }

    /// <summary>Mandatsreferenz für SEPA-Lastschrift — der Einzug setzt ein Mandat voraus.</summary>
    public string? MandatsReferenz { get; set; }
    public DateOnly? MandatDatum { get; set; }
    public Lastschriftart Lastschriftart { get; set; }
    public bool IstUnternehmer { get; set; } = true;

    /// <summary>
    /// Ein Mandat liegt erst vor, wenn es belegt ist — Referenz UND Datum —
    /// und die IBAN gültig lautet.
    /// </summary>
    public bool HatMandat =>
        !string.IsNullOrWhiteSpace(MandatsReferenz) &&
        MandatDatum is not null &&
        ERechnung.Core.Zahlung.Iban.IstGueltig(Iban);
    public int? ZahlungszielTage { get; set; }
    public int? ZahlungsbedingungId { get; set; }
    public int? FormularlayoutId { get; set; }
    public bool IstMuster { get; set; }
    public string? Kostenstelle { get; set; }
    public string? Notiz { get; set; }
    public bool Aktiv { get; set; } = true;
    public List<Ansprechpartner> Ansprechpartner { get; set; } = [];

    /// <summary>Eine Leitweg-ID am Kunden markiert ihn als öffentlichen Auftraggeber.</summary>
    public bool IstOeffentlicherAuftraggeber =>
        !string.IsNullOrWhiteSpace(LeitwegId);

    /// <summary>
    /// Anschrift, die an einem Stichtag galt. Liegt der Stichtag vor dem
    /// Umstellungstag der laufenden Anschrift, kommt die früheste abgelöste
    /// Fassung, die bis zum Stichtag noch gültig war; passt keine, die jüngste.
    /// </summary>
    public Anschrift AnschriftAm(DateOnly stichtag)
    {
        if (AnschriftGueltigAb is { } gueltigAb && stichtag < gueltigAb)
        {
            var alt = Anschriften
                .Where(a => a.GueltigBis >= stichtag)
                .OrderBy(a => a.GueltigBis)
                .FirstOrDefault()
                ?? Anschriften.OrderByDescending(a => a.GueltigBis).FirstOrDefault();

            if (alt is not null)
                return alt.AlsAnschrift();
        }

        return new Anschrift(Firmenname, Anrede, Vorname, Nachname,
                             Adresszusatz, Strasse, Plz, Ort, Land);
    }

    /// <summary>
    /// Ändert die Rechnungsanschrift ab einem Datum: die bisherige wird als
    /// Kopie mit Gültigkeitsende aufbewahrt, die neue gilt ab dem Datum.
    /// </summary>
    public void AnschriftAendern(DateOnly gueltigAb)
    {
        if (AnschriftGueltigAb is { } alt && gueltigAb <= alt)
            throw new InvalidOperationException(
                $"Die neue Anschrift muss nach dem {alt:dd.MM.yyyy} beginnen (ab dann gilt die aktuelle Anschrift).");

        Anschriften.Add(new Kundenanschrift
        {
            KundeId = Id,
            GueltigBis = gueltigAb.AddDays(-1),
            Firmenname = Firmenname,
            Anrede = Anrede,
            Vorname = Vorname,
            Nachname = Nachname,
            Adresszusatz = Adresszusatz,
            Strasse = Strasse,
            Plz = Plz,
            Ort = Ort,
            Land = Land
        });
        AnschriftGueltigAb = gueltigAb;
    }

    public string Anzeigename =>
        string.IsNullOrWhiteSpace(Firmenname)
            ? string.Join(" ", new[] { Vorname, Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : Firmenname!;
}
