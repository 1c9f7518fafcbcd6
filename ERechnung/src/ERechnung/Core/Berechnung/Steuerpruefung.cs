/*
 * Checks VAT rate master records and documents before export and returns lists of findings graded
 * Fehler, Warnung or Hinweis instead of throwing, so callers see every problem at once.
 * PruefeSteuersatz validates one rate on its own. PruefeBeleg walks the service positions of a
 * document, checks each against its tax category, the firm's data and the recipient's country and
 * VAT ID. When a rate list is passed, it calls GueltigerSatz to suggest a replacement for rates
 * not valid at the service date. Both use the shared EuLaender set to tell EU from third-country
 * recipients.
 */
using ERechnung.Core.Model;

namespace ERechnung.Core.Berechnung;

/// <summary>Prüfungen der Umsatzsteuer- und Beleg-Compliance (EN 16931-/XRechnung-Business-Rules; ZUGFeRD-Profile).</summary>
public static class Steuerpruefung
{
    /// <summary>Mitgliedstaaten der Europäischen Union.</summary>
    public static readonly IReadOnlySet<string> EuLaender = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE", "IT",
        "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK"
    };

    /// <summary>Prüft einen Steuersatz-Stamm­eintrag auf kategorie-konsistente Pflichtangaben.</summary>
    public static IReadOnlyList<Pruefmeldung> PruefeSteuersatz(Steuersatz s)
    {
        // All checks run and add to this list; an empty result means the rate passed every rule.
        var meldungen = new List<Pruefmeldung>();
        if (string.IsNullOrWhiteSpace(s.Bezeichnung)) meldungen.Add(new(Schwere.Fehler, "Bezeichnung fehlt."));
        // Both bounds are inclusive: 0 and 99.99 pass, while 100 or -0.5 are flagged.
        if (s.Prozent < 0 || s.Prozent > 99.99m) meldungen.Add(new(Schwere.Fehler, "Der Prozentsatz muss zwischen 0 und 99,99 liegen."));
        // Rounding changes the value only when it has more than two decimals: 19.125 differs after
        // rounding and is flagged, 19.10 stays equal and passes.
        if (decimal.Round(s.Prozent, 2) != s.Prozent) meldungen.Add(new(Schwere.Fehler, "Höchstens 2 Nachkommastellen."));

        // A category with no case here gets only the general checks above and below.
        switch (s.Kategorie)
        {
            case Steuerkategorie.S:
                if (s.Prozent == 0) meldungen.Add(new(Schwere.Fehler, "Kategorie S (Standard) mit 0 % ist unzulässig – für 0 % Kategorie Z oder eine Befreiung wählen."));
                break;
            case Steuerkategorie.Z:
                if (s.Prozent != 0) meldungen.Add(new(Schwere.Fehler, "Kategorie Z (Nullsatz) erfordert 0 %."));
                break;
            // These exempt-type categories share one rule set: exactly 0 % plus a reason, where
            // either the text or the code alone is enough.
            case Steuerkategorie.E:
            case Steuerkategorie.AE:
            case Steuerkategorie.K:
            case Steuerkategorie.G:
            case Steuerkategorie.O:
                if (s.Prozent != 0)
                    meldungen.Add(new(Schwere.Fehler, $"Kategorie {s.Kategorie} erfordert 0 %."));
                if (string.IsNullOrWhiteSpace(s.BefreiungsgrundText) && string.IsNullOrWhiteSpace(s.BefreiungsgrundCode))
                    meldungen.Add(new(Schwere.Fehler, $"Kategorie {s.Kategorie} erfordert einen Befreiungsgrund (Text oder VATEX-Code)."));
                break;
        }
        // Only checked when both bounds are set; an open bound never conflicts, and equal dates
        // pass.
        if (s.GueltigAb is { } von && s.GueltigBis is { } bis && bis < von)
            meldungen.Add(new(Schwere.Fehler, "„Gültig bis“ liegt vor „Gültig ab“."));
        // Only the length is checked, so lower case such as "de" is accepted here.
        if (s.Land.Length != 2)
            meldungen.Add(new(Schwere.Fehler, "Land als zweistelliger ISO-Code angeben (z. B. DE)."));
        return meldungen;
    }

    /// <summary>
    /// Prüft, ob der für eine Position gewählte Steuersatz am Leistungsdatum gültig ist; schlägt sonst einen
    /// passenden gültigen Satz derselben Kategorie/desselben Landes vor.
    /// </summary>
    public static Steuersatz? GueltigerSatz(Steuersatz gewaehlt, IEnumerable<Steuersatz> alle, DateOnly leistungsdatum)
    {
        // A rate valid at the date is returned as is; the Aktiv filter applies only to the
        // alternatives below.
        if (gewaehlt.IstGueltigAm(leistungsdatum)) return gewaehlt;
        // Candidates must share category and country (case-insensitive) and be valid at the date,
        // then the closest percentage wins. Example: chosen 16 % has expired, candidates 19 % and
        // 7 % give distances 3 and 9, so 19 % is suggested. Returns null when nothing matches.
        return alle.Where(s => s.Aktiv && s.Kategorie == gewaehlt.Kategorie
                               && string.Equals(s.Land, gewaehlt.Land, StringComparison.OrdinalIgnoreCase)
                               && s.IstGueltigAm(leistungsdatum))
                   .OrderBy(s => Math.Abs(s.Prozent - gewaehlt.Prozent))
                   .FirstOrDefault();
    }

    /// <summary>
    /// Prüft einen (kopierten) Beleg, bevor er als E-Rechnung exportiert wird: Pflichtangaben der
    /// XRechnung-/ZUGFeRD-Business-Rules (EN 16931), Kleinunternehmer, §-13b-, OSS- und
    /// innergemeinschaftliche Lieferung, Gültigkeit der Steuersätze am Leistungsdatum.
    /// </summary>
    public static IReadOnlyList<Pruefmeldung> PruefeBeleg(Beleg b, Firma firma, IEnumerable<Steuersatz>? steuersaetze = null)
    {
        var meldungen = new List<Pruefmeldung>();
        // Text, subtotal and heading lines are ignored; sorting by Reihenfolge makes per-position
        // messages follow document order.
        var pos = b.Positionen.Where(p => p.Art == Positionsart.Leistung).OrderBy(p => p.Reihenfolge).ToList();
        if (b.IstRechnungsbeleg && pos.Count == 0)
            meldungen.Add(new(Schwere.Fehler, "Der Beleg enthält keine Leistungsposition."));

        // "DE" is in the EU set, so a German recipient is neither "other EU" nor third country.
        // Example: "FR" gives InEu true, Drittland false; "CH" gives Drittland true.
        bool empfaengerInEu = !string.Equals(b.EmpfaengerLand, "DE", StringComparison.OrdinalIgnoreCase) && EuLaender.Contains(b.EmpfaengerLand);
        bool empfaengerDrittland = !EuLaender.Contains(b.EmpfaengerLand);
        bool hatEmpfaengerUStId = !string.IsNullOrWhiteSpace(b.EmpfaengerUStIdNr);
        // End of the service period is preferred, then its start, then the document date; used
        // only for rate validity checks.
        var leistungsdatum = b.LeistungsdatumBis ?? b.LeistungsdatumVon ?? b.Datum;
        // Materialised once for repeated lookups; when null, all validity checks are skipped.
        var alle = steuersaetze?.ToList();
        var istGutschrift = b.Art == Belegart.Gutschrift;

        // Besonderheiten der Abrechnung durch den Leistungsempfänger (§ 14 Abs. 2 Satz 2 UStG):
        // Steuernummer bzw. USt-IdNr. des leistenden Unternehmers – hier der Kunde – sind Pflicht (§ 14 Abs. 4 Nr. 2 UStG).
        if (istGutschrift)
        {
            // On a credit note the customer is the supplier, so its tax number or VAT ID is
            // required; either one satisfies the check.
            if (string.IsNullOrWhiteSpace(b.EmpfaengerSteuernummer) && string.IsNullOrWhiteSpace(b.EmpfaengerUStIdNr))
                meldungen.Add(new(Schwere.Fehler, "Gutschrift: Steuernummer oder USt-IdNr. des leistenden Unternehmers (Empfänger der Gutschrift) fehlt (§ 14 Abs. 4 Nr. 2 UStG) – bitte beim Kunden/Lieferanten hinterlegen."));
            if (!b.EmpfaengerIstUnternehmer)
                meldungen.Add(new(Schwere.Fehler, "Eine Gutschrift im Sinne des § 14 Abs. 2 Satz 2 UStG ist nur gegenüber Unternehmern möglich."));
        }

        foreach (var p in pos)
        {
            // The position number is attached to each message so it points at its line. The
            // small-business rule below is skipped for credit notes.
            int nr = p.Reihenfolge;
            // Kleinunternehmer: Kategorie E "ohne" MwSt.
            if (!istGutschrift && firma.Kleinunternehmer && p.SteuerKategorie != Steuerkategorie.E)
                meldungen.Add(new(Schwere.Fehler, "Als Kleinunternehmer (§ 19 UStG) darf keine Umsatzsteuer ausgewiesen werden – Steuersatz „Kleinunternehmer § 19 UStG“ verwenden.", nr));

            switch (p.SteuerKategorie)
            {
                case Steuerkategorie.S:
                    // A standard rate of another country is treated as OSS: its country must match
                    // the recipient's, and a business recipient with VAT ID only produces a
                    // warning. German rates skip both checks.
                    if (p.SteuerProzent == 0)
                        meldungen.Add(new(Schwere.Fehler, "Kategorie S mit 0 % ist unzulässig.", nr));
                    else if (!string.Equals(p.SteuerLand, "DE", StringComparison.OrdinalIgnoreCase))
                    {
                        // OSS-Verfahren: Lieferungen an Privatkunden im EU-Ausland mit dem dortigen Satz.
                        if (!string.Equals(p.SteuerLand, b.EmpfaengerLand, StringComparison.OrdinalIgnoreCase))
                            meldungen.Add(new(Schwere.Fehler, $"OSS: Steuersatz für {p.SteuerLand}, der Kunde sitzt aber in {b.EmpfaengerLand}.", nr));
                        if (b.EmpfaengerIstUnternehmer && hatEmpfaengerUStId)
                            meldungen.Add(new(Schwere.Warnung, "OSS gilt für Privatkunden; bei Unternehmern mit USt-IdNr. meist innergemeinschaftliche Lieferung/§ 13b prüfen.", nr));
                    }
                    break;
                // A missing recipient VAT ID is only a warning, whereas a missing tax ID of the
                // issuer or a non-business recipient is an error.
                case Steuerkategorie.AE: // Reverse Charge § 13b (Kategorie AE)
                    if (!hatEmpfaengerUStId)
                        meldungen.Add(new(Schwere.Warnung, "§ 13b: Für Reverse Charge sollte die USt-IdNr. des Leistungsempfängers angegeben werden (EN 16931 BR-AE-02).", nr));
                    if (string.IsNullOrWhiteSpace(firma.UStIdNr) && string.IsNullOrWhiteSpace(firma.Steuernummer))
                        meldungen.Add(new(Schwere.Fehler, "§ 13b: Steuernummer oder USt-IdNr. des Rechnungsstellers fehlt (BR-AE-03).", nr));
                    if (!b.EmpfaengerIstUnternehmer)
                        meldungen.Add(new(Schwere.Fehler, "§ 13b ist nur gegenüber Unternehmern möglich.", nr));
                    break;
                case Steuerkategorie.K: // Innergemeinschaftliche Lieferung (steuerfrei, Kategorie K)
                    if (!hatEmpfaengerUStId)
                        meldungen.Add(new(Schwere.Fehler, "Innergemeinschaftliche Lieferung: USt-IdNr. des Kunden fehlt (BR-IC-02).", nr));
                    if (string.IsNullOrWhiteSpace(firma.UStIdNr))
                        meldungen.Add(new(Schwere.Fehler, "Innergemeinschaftliche Lieferung: eigene USt-IdNr. fehlt (BR-IC-02).", nr));
                    // Uses empfaengerInEu, so both a German recipient and a third-country
                    // recipient fail this check.
                    if (!empfaengerInEu)
                        meldungen.Add(new(Schwere.Fehler, "Innergemeinschaftliche Lieferung ist nur an Kunden in einem anderen EU-Mitgliedstaat möglich.", nr));
                    if (b.LeistungsdatumVon is null && b.LeistungsdatumBis is null)
                        meldungen.Add(new(Schwere.Fehler, "Innergemeinschaftliche Lieferung: Liefer-/Leistungsdatum fehlt (BR-IC-11).", nr));
                    break;
                case Steuerkategorie.G: // Ausfuhr (steuerfrei, Kategorie G)
                    // Only a warning, since the category may still be intended.
                    if (!empfaengerDrittland)
                        meldungen.Add(new(Schwere.Warnung, "Ausfuhrlieferung: Der Kunde sitzt in einem EU-Staat – Kategorie prüfen (ggf. innergemeinschaftliche Lieferung).", nr));
                    break;
            }
            // Runs after the switch for every exempt-type category; the rule name embeds the
            // category, e.g. "BR-K-10" for category K.
            if (p.SteuerKategorie is Steuerkategorie.E or Steuerkategorie.AE or Steuerkategorie.K or Steuerkategorie.G or Steuerkategorie.O
                && string.IsNullOrWhiteSpace(p.BefreiungsgrundText) && string.IsNullOrWhiteSpace(p.BefreiungsgrundCode))
                meldungen.Add(new(Schwere.Fehler, $"Kategorie {p.SteuerKategorie}: Befreiungsgrund fehlt (BR-{p.SteuerKategorie}-10).", nr));

            // Satzgültigkeit am Leistungsdatum
            if (alle is not null && p.SteuersatzId is { } sid)
            {
                // An id missing from the list is skipped silently.
                var satz = alle.FirstOrDefault(s => s.Id == sid);
                if (satz is not null && !satz.IstGueltigAm(leistungsdatum))
                {
                    // The suggestion is appended to the message only when GueltigerSatz finds one.
                    var vorschlag = GueltigerSatz(satz, alle, leistungsdatum);
                    meldungen.Add(new(Schwere.Warnung,
                        $"Steuersatz „{satz.Bezeichnung}“ ist am Leistungsdatum {leistungsdatum:dd.MM.yyyy} nicht gültig" +
                        (vorschlag is null ? "." : $" – Vorschlag: „{vorschlag.Bezeichnung}“."), nr));
                }
            }
        }

        // EU-Ausland mit USt-IdNr., dennoch Kategorie S mit deutschem Satz → möglicherweise falsch (nicht als Fehler, zur Prüfung).
        if (empfaengerInEu && hatEmpfaengerUStId
            && pos.Any(p => p.SteuerKategorie == Steuerkategorie.S && p.SteuerLand == "DE"))
            meldungen.Add(new(Schwere.Hinweis, "Kunde im EU-Ausland mit USt-IdNr.: Prüfen, ob eine innergemeinschaftliche Lieferung bzw. § 13b vorliegt."));

        // Only a hint, because the document date then serves as service date, as in the fallback
        // computed above.
        if (b.IstRechnungsbeleg && b.LeistungsdatumVon is null && b.LeistungsdatumBis is null)
            meldungen.Add(new(Schwere.Hinweis, "Kein Leistungsdatum angegeben – es gilt das Rechnungsdatum. Ggf. „Leistungsdatum entspricht Rechnungsdatum“ vermerken (§ 14 Abs. 4 Nr. 6 UStG)."));
        // Messages come in order: credit-note errors, then per position, then the cross-position
        // hint, then the missing-date hint.
        return meldungen;
    }
}
