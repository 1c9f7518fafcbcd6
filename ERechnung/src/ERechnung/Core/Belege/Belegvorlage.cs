using ERechnung.Core.Model;

namespace ERechnung.Core.Belege;

/// <summary>
/// Kopiert die Stammdaten (Empfängeranschrift, Kontakt, Steuer-Kennungen, Bankdaten) aus Kunde, Ansprechpartner
/// und Konto in einen Beleg – ohne jemals Stammdaten zu überschreiben. Spiegelt Anschriften mit Gültig-ab-Datum
/// (§ 14 Abs. 4 UStG; ZUGFeRD-/XRechnung-Pflichtangaben auch des Empfängers).
/// </summary>
public static class Belegvorlage
{
    /// <summary>Übernimmt Empfänger, Kontakt, Steuer-Kennungen und Bankdaten des Kunden (reine Kopie).</summary>
    public static void KundeUebernehmen(Beleg b, Kunde k)
    {
        if (b.IstFestgeschrieben) throw new InvalidOperationException("Der Beleg ist festgeschrieben.");

        var ansprechpartnerRe = k.Ansprechpartner.FirstOrDefault(a => a.IstRechnungsempfaenger);

        b.KundeId = k.Id;
        b.KundeKundennummer = k.Kundennummer;
        b.KundeDebitorennummer = k.Debitorennummer;
        b.EmpfaengerName = null;
        AnschriftUebernehmen(b, k);                               // Anschrift/Firmenname gemäß Gültigkeit am Belegdatum
        if (!string.IsNullOrWhiteSpace(b.EmpfaengerFirma) && ansprechpartnerRe is not null)   // … und ggf. Ansprechpartnername
            b.EmpfaengerName = Name(ansprechpartnerRe.Anrede, ansprechpartnerRe.Vorname, ansprechpartnerRe.Nachname);
        b.EmpfaengerUStIdNr = k.UStIdNr;
        b.EmpfaengerSteuernummer = k.Steuernummer;
        b.EmpfaengerIban = k.Iban;
        b.EmpfaengerLeitwegId = k.LeitwegId;
        b.EmpfaengerEmail = !string.IsNullOrWhiteSpace(ansprechpartnerRe?.Email) ? ansprechpartnerRe.Email : k.Email;
        b.EmpfaengerIstUnternehmer = k.IstUnternehmer;
        if (!string.IsNullOrWhiteSpace(k.Kostenstelle))
            b.Kostenstelle ??= k.Kostenstelle;
    }

    /// <summary>Übernimmt die Empfängeranschrift des Kunden; bestehende Bankdaten des Belegs bleiben erhalten.</summary>
    public static void AnschriftUebernehmen(Beleg b, Kunde k)
    {
        if (b.IstFestgeschrieben) return;
        var a = k.AnschriftAm(b.Datum);
        var name = b.EmpfaengerName;
        if (!string.IsNullOrWhiteSpace(a.Firmenname))
        {
            b.EmpfaengerFirma = a.Firmenname;
            b.EmpfaengerName = name; // Ansprechpartnername (nur falls bereits gesetzt) bleibt erhalten
        }
        else
        {
            b.EmpfaengerFirma = null;
            b.EmpfaengerName = Name(a.Anrede, a.Vorname, a.Nachname); // Privatperson/Freiberufler
        }
        b.EmpfaengerStrasse = a.Strasse;
        b.EmpfaengerAdresszusatz = a.Adresszusatz;
        b.EmpfaengerPlz = a.Plz;
        b.EmpfaengerOrt = a.Ort;
        b.EmpfaengerLand = string.IsNullOrWhiteSpace(a.Land) ? "DE" : a.Land.Trim().ToUpperInvariant();
    }

    /// <summary>Übernimmt die Bankdaten eines Finanzkontos als Zahlungskonto des Belegs (null leert sie).</summary>
    public static void ZahlungskontoUebernehmen(Beleg b, Bankkonto? k)
    {
        if (b.IstFestgeschrieben) throw new InvalidOperationException("Der Beleg ist festgeschrieben.");
        if (k is null)
        {
            b.ZahlungskontoId = null;
            b.ZahlungskontoBank = null;
            b.ZahlungskontoIban = null;
            b.ZahlungskontoBic = null;
        }
        else
        {
            b.ZahlungskontoId = k.Id;
            b.ZahlungskontoBank = k.Bankname;
            b.ZahlungskontoIban = k.Iban;
            b.ZahlungskontoBic = k.Bic;
        }
    }

    private static string? Name(params string?[] teile)
    {
        var s = string.Join(" ", teile.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));
        return s.Length == 0 ? null : s;
    }

    /// <summary>Erzeugt eine Rechnungsposition aus einem Artikel: Bezeichnung, Einheit, Preis, Menge 1, Erlöskonto übernommen, Steuersatz nach Stammdaten/Kontenrahmen abgeleitet.</summary>
    public static Belegposition PositionAusArtikel(Artikel a, Steuersatz? satz, Kontenrahmen rahmen)
    {
        var p = new Belegposition
        {
            ArtikelId = a.Id > 0 ? a.Id : null,
            Artikelnummer = a.Artikelnummer,
            Bezeichnung = a.Bezeichnung,
            Langtext = a.Langtext,
            Einheit = a.Einheit,
            EinzelpreisNetto = a.PreisNetto,
            Menge = 1,
            Erloeskonto = a.Erloeskonto,
        };
        p.UebernehmeSteuersatz(satz, rahmen);
        return p;
    }

    /// <summary>Belegt eine Position mit einem Artikel: setzt Art auf Leistung und übernimmt die Artikelfelder.</summary>
    public static void ArtikelEinsetzen(Belegposition p, Artikel a, Steuersatz? satz, Kontenrahmen rahmen)
    {
        p.Art = Positionsart.Leistung;
        p.ArtikelId = a.Id > 0 ? a.Id : null;
        p.Artikelnummer = a.Artikelnummer;
        p.Bezeichnung = a.Bezeichnung;
        p.Langtext = a.Langtext;
        p.Einheit = a.Einheit;
        p.EinzelpreisNetto = a.PreisNetto;
        if (p.Menge == 0) p.Menge = 1;
        p.Erloeskonto = a.Erloeskonto;
        p.UebernehmeSteuersatz(satz, rahmen);
    }

    /// <summary>Liefert <see langword="true"/> für Leistungs-, Kommentar-, Zwischensumme- und Titelpositionen – die einzigen Arten mit übernehmbaren Inhaltsfeldern.</summary>
    public static bool IstUebernehmbar(Belegposition p)
        => p.Art is Positionsart.Leistung or Positionsart.Text or Positionsart.Zwischensumme or Positionsart.Zwischenueberschrift;

    /// <summary>
    /// Schreibt eine bestehende Position um: übernimmt Preis und Erlöskonto des zugehörigen Artikels (falls vorhanden)
    /// und bei Leistungspositionen den aktuellen Stamm-Steuersatz; alle übrigen Felder bleiben erhalten.
    /// </summary>
    public static Belegposition PositionUebernehmen(Belegposition alt, Artikel? artikel, Steuersatz? satz, Kontenrahmen rahmen)
    {
        var neu = new Belegposition
        {
            Art = alt.Art,
            ArtikelId = alt.ArtikelId,
            Artikelnummer = alt.Artikelnummer,
            Bezeichnung = alt.Bezeichnung,
            Langtext = alt.Langtext,
            Menge = alt.Menge,
            Einheit = alt.Einheit,
            EinzelpreisNetto = artikel?.PreisNetto ?? alt.EinzelpreisNetto,
            RabattProzent = alt.RabattProzent,
            RabattBetrag = alt.RabattBetrag,
            Kostenstelle = alt.Kostenstelle,
            Erloeskonto = artikel is not null ? artikel.Erloeskonto : alt.Erloeskonto,
            SteuersatzId = alt.SteuersatzId,
            SteuerProzent = alt.SteuerProzent,
            SteuerKategorie = alt.SteuerKategorie,
            BefreiungsgrundCode = alt.BefreiungsgrundCode,
            BefreiungsgrundText = alt.BefreiungsgrundText,
            SteuerHinweistext = alt.SteuerHinweistext,
            SteuerLand = alt.SteuerLand,
            BuSchluessel = alt.BuSchluessel,
        };
        if (alt.Art == Positionsart.Leistung && satz is not null)
        {
            // Ohne Erlöskonto am Artikel bleibt das bisherige nur bei unverändertem Steuersatz erhalten.
            neu.Erloeskonto = artikel?.Erloeskonto ?? (satz.Id == alt.SteuersatzId ? alt.Erloeskonto : null);
            neu.UebernehmeSteuersatz(satz, rahmen);
        }
        return neu;
    }

    /// <summary>Erzeugt einen Artikel aus einer Position (Bezeichnung, Langtext, Einheit, Netto-Preis und Steuersatz der Position).</summary>
    public static Artikel ArtikelAusPosition(Belegposition p) => new()
    {
        Artikelnummer = p.Artikelnummer,
        Bezeichnung = p.Bezeichnung,
        Langtext = p.Langtext,
        Einheit = p.Einheit,
        PreisNetto = p.EinzelpreisNetto,
        SteuersatzId = p.SteuersatzId,
    };

    /// <summary>Vergibt die Positionsreihenfolge neu als 1..n in der aktuellen Reihenfolge.</summary>
    public static void Neunummerieren(IList<Belegposition> positionen)
    {
        for (int i = 0; i < positionen.Count; i++)
            positionen[i].Reihenfolge = i + 1;
    }

    /// <summary>Ermittelt den bevorzugten Steuersatz zum Einfügen einer Position: Befreiung (Kategorie E) für Kleinunternehmer, sonst markierter Standardsatz bzw. erster Satz der Kategorie S.</summary>
    public static Steuersatz? StandardSteuersatz(IEnumerable<Steuersatz> saetze, Firma f, DateOnly datum)
    {
        var alle = saetze.Where(s => s.Aktiv && s.IstGueltigAm(datum)).ToList();
        if (f.Kleinunternehmer)
            return alle.FirstOrDefault(s => s.Kategorie == Steuerkategorie.E && (s.BefreiungsgrundText ?? s.Bezeichnung).Contains("19"))
                   ?? alle.FirstOrDefault(s => s.Kategorie == Steuerkategorie.E);
        return alle.FirstOrDefault(s => s.Standard)
               ?? alle.FirstOrDefault(s => s.Kategorie == Steuerkategorie.S);
    }
}
