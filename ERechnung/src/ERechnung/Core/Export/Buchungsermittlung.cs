/*
 * Builds the booking lines of a document for the accounting export, together with hard defects
 * (maengel) and soft notes (hinweise). Ermitteln totals the document with Belegrechner, gives each
 * service position its net amount and revenue account (the position's own, else the default from
 * StandardErloeskonto), then splits each tax group into lines, one per position or one per
 * identical account assignment. Deductions for earlier advance invoices are appended as negative
 * lines, zero lines are dropped, and the remaining lines are checked against the document.
 * Abzugsgrundlage runs Ermitteln on an advance invoice with per-rate line forming; those lines are
 * meant to be passed back as abzuege when the final invoice is exported.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Core.Export;

/// <summary>
/// Ermittelt die Buchungszeile(n) eines Belegs.
/// </summary>
public static class Buchungsermittlung
{
    /// <summary>Belegarten, die als Wirtschaftsvorgang in die Buchhaltung gehören.</summary>
    public static bool IstExportart(Belegart a) => a is Belegart.Rechnung
        or Belegart.Rechnungskorrektur or Belegart.Gutschrift or Belegart.Abschlagsrechnung
        or Belegart.Schlussrechnung or Belegart.Teilschlussrechnung;

    /// <summary>Standarderlöskonto je Steuerkategorie/Steuersatz (SKR03/SKR04).</summary>
    public static int? StandardErloeskonto(Kontenrahmen r, Steuerkategorie k, decimal prozent, bool kleinunternehmer) =>
        (r == ERechnung.Core.Model.Kontenrahmen.SKR03, k) switch
        {
            (true, Steuerkategorie.S) => prozent == 19m ? 8400 : prozent == 7m ? 8300 : null,
            (true, Steuerkategorie.K) => 8125,
            (true, Steuerkategorie.AE) => 8337,
            (true, Steuerkategorie.G) => 8120,
            (true, Steuerkategorie.E) => kleinunternehmer ? 8195 : 8100,
            (true, Steuerkategorie.Z) => 8100,
            (false, Steuerkategorie.S) => prozent == 19m ? 4400 : prozent == 7m ? 4300 : null,
            (false, Steuerkategorie.K) => 4125,
            (false, Steuerkategorie.AE) => 4337,
            (false, Steuerkategorie.G) => 4120,
            (false, Steuerkategorie.E) => kleinunternehmer ? 4185 : 4100,
            (false, Steuerkategorie.Z) => 4100,
            _ => null,
        };

    /// <summary>Ermittelt Buchungszeilen, Mängel und Hinweise eines Belegs für den Export.</summary>
    public static Exportbeleg Ermitteln(Beleg b, Firma f, Exporteinstellungen e, IReadOnlyList<Buchungszeile>? abzuege = null, string? bezugNummer = null)
    {
        // Defects describe conditions under which the export would fail; notes only warn.
        var maengel = new List<string>();
        var hinweise = new List<string>();

        // Taxes and totals per group are taken from the full calculation including the prepayment,
        // so the booking lines add up to the same figures the document shows.
        var sum = Belegrechner.Berechne(b, b.Vorauszahlung);
        // Keyed by Reihenfolge; ToDictionary throws if two computed positions share the same
        // Reihenfolge.
        var werte = sum.Positionen.ToDictionary(w => w.Reihenfolge);

        // Only positions of type Leistung are booked; the net falls back to a single-position
        // calculation when the full result has no entry for that Reihenfolge. The account stays
        // null when neither an explicit nor a default account exists, for example standard rate
        // 16.
        var teile = b.Positionen.Where(p => p.Art == Positionsart.Leistung).OrderBy(p => p.Reihenfolge)
            .Select(p => new Teil(p, werte.TryGetValue(p.Reihenfolge, out var w) ? w.Netto : Belegrechner.BerechnePosition(p).Netto,
                p.Erloeskonto ?? StandardErloeskonto(f.Kontenrahmen, p.SteuerKategorie, p.SteuerProzent, f.Kleinunternehmer)))
            .ToList();

        var zeilenListe = new List<Buchungszeile>();
        foreach (var g in sum.Steuergruppen)
        {
            // Positionen dieser Steuergruppe; JeSteuersatz fasst Teile mit gleicher Kontierung zu einer Zeile zusammen.
            var gruppenTeile = teile.Where(t => t.P.SteuerKategorie == g.Kategorie && t.P.SteuerProzent == g.Prozent).ToList();
            // With JePosition every part forms its own line; otherwise parts sharing account, BU
            // key, tax country and cost center (the position's, else the document's) are merged.
            var bundles = e.Zeilenbildung == Zeilenbildung.JePosition
                ? gruppenTeile.Select(t => new List<Teil> { t }).ToList()
                : gruppenTeile.GroupBy(t => (t.Konto, t.P.BuSchluessel, t.P.SteuerLand, t.P.Kostenstelle ?? b.Kostenstelle)).Select(x => x.ToList()).ToList();

            var zuVerteilen = g.Basis;
            var steuerRest = g.Steuer;
            for (var n = 0; n < bundles.Count; n++)
            {
                var bundle = bundles[n];
                var bundleBetrag = bundle.Sum(t => t.Netto);
                // Group tax is spread by net share and the last bundle takes the remainder, so
                // rounding never changes the group total. Example: base 300, tax 57, bundles 100
                // and 200 give 19 and 57 − 19 = 38. With base 0, the last bundle receives the
                // whole tax.
                var bundleSteuer = n == bundles.Count - 1 ? steuerRest : zuVerteilen == 0 ? 0 : Belegrechner.Runden(g.Steuer * bundleBetrag / zuVerteilen);
                steuerRest -= bundleSteuer;

                var p0 = bundle[0].P;
                // A text is produced only per position or when positions are the chosen text
                // source; repeated names appear once.
                var text = e.Zeilenbildung == Zeilenbildung.JePosition || e.Buchungstext == Buchungstextquelle.Positionen
                    ? string.Join(", ", bundle.Select(t => t.P.Bezeichnung).Distinct())
                    : "";
                // Gross is net plus the bundle's share of tax; country, BU key and cost center are
                // taken from the bundle's first part.
                zeilenListe.Add(new Buchungszeile(bundleBetrag + bundleSteuer, bundleBetrag, g.Prozent, g.Kategorie,
                    p0.SteuerLand, bundle[0].Konto, p0.BuSchluessel, text, p0.Kostenstelle ?? b.Kostenstelle));
            }
        }

        // Abschlagsrechnungen des Vorgangs (Schlusszeilen) werden abgezogen.
        if (abzuege is { Count: > 0 })
        {
            // Deductions are summed per rate, category, country, account and BU key; the cost
            // center comes from the first line of each group.
            foreach (var gr in abzuege.GroupBy(a => (a.SteuerProzent, a.Kategorie, a.SteuerLand, a.Konto, a.BuSchluessel)))
            {
                var summeBrutto = gr.Sum(x => x.Betrag);
                // Groups whose gross cancels out to zero produce no deduction line.
                if (summeBrutto == 0) continue;
                zeilenListe.Add(new Buchungszeile(-summeBrutto, -gr.Sum(x => x.Netto), gr.Key.SteuerProzent, gr.Key.Kategorie,
                    gr.Key.SteuerLand, gr.Key.Konto, gr.Key.BuSchluessel, "Abzug Abschlagsrechnungen", gr.First().Kostenstelle));
            }
        }

        // Zero lines are removed before the total is formed, so they cannot affect the checks
        // below.
        var ohneNullbetrag = zeilenListe.Where(z => z.Betrag != 0).ToList();
        if (ohneNullbetrag.Count < zeilenListe.Count) hinweise.Add("Zeilen mit Betrag 0,00 werden nicht übertragen.");
        zeilenListe = ohneNullbetrag;
        var gesamt = zeilenListe.Sum(z => z.Betrag);

        // Mängel (Hard fails) – was den Export sicher scheitern ließe.
        if (!IstExportart(b.Art)) maengel.Add($"{b.Art} wird nicht in die Buchhaltung exportiert.");
        if (!b.IstFestgeschrieben) maengel.Add("Beleg ist nicht festgeschrieben.");
        // The comparison with Zahlbetrag applies only to finalized documents, because an
        // unfinalized one is already a defect.
        if (gesamt == 0) maengel.Add("Gesamtbetrag 0,00 – DATEV lässt keine Belege ohne Betrag zu.");
        else if (b.IstFestgeschrieben && gesamt != b.Zahlbetrag)
            maengel.Add($"Summe der Buchungszeilen ({gesamt:0.00}) weicht vom Zahlbetrag ({b.Zahlbetrag:0.00}) ab.");

        // Hinweise (Weich-Warnungen) – Chance zum Beheben.
        if (b.Waehrung != "EUR") hinweise.Add("Währung " + b.Waehrung + " – Kurs bitte in der Buchhaltung prüfen.");
        if (e.KontierungMitliefern)
        {
            // When the account assignment is delivered, a debtor number between 10000 and
            // 999999999 is required.
            if (!(b.KundeDebitorennummer is { } deb))
                maengel.Add("Debitorennummer des Kunden fehlt.");
            else if (deb is < 10000 or > 999999999)
                maengel.Add($"Debitorennummer {deb} liegt nicht im Bereich 10000–999999999.");
            if (zeilenListe.Any(z => z.Konto is null))
                hinweise.Add("Für mindestens eine Zeile ist kein Erlöskonto bekannt – Kontierung durch den Steuerberater.");
        }

        // Innergemeinschaftliche Lieferung: beide USt-IdNr. nötig.
        if (zeilenListe.Any(z => z.Kategorie == Steuerkategorie.K))
        {
            // Category K requires both the customer's and the company's VAT ID.
            if (string.IsNullOrWhiteSpace(b.EmpfaengerUStIdNr)) maengel.Add("Innergemeinschaftliche Lieferung ohne USt-IdNr. des Kunden.");
            if (string.IsNullOrWhiteSpace(f.UStIdNr)) maengel.Add("Innergemeinschaftliche Lieferung ohne eigene USt-IdNr.");
        }
        // § 13b-Umsatz an ausländische Kunden ohne USt-IdNr.
        if (zeilenListe.Any(z => z.Kategorie == Steuerkategorie.AE) && string.IsNullOrWhiteSpace(b.EmpfaengerUStIdNr) && b.EmpfaengerLand != "DE")
            hinweise.Add("§ 13b-Umsatz an ausländischen Kunden ohne USt-IdNr.");
        // Positive Rechnungskorrektur (Nachberechnung) als Hinweis.
        if (b.Art == Belegart.Rechnungskorrektur && gesamt > 0)
            hinweise.Add("Rechnungskorrektur mit positivem Betrag (Nachberechnung) – wird als Rechnung übertragen.");

        // The paid date is the latest payment date, set only when the status is Bezahlt and at
        // least one payment exists; the cast lets Max return DateOnly?.
        var bezahltAm = b.Status == Belegstatus.Bezahlt && b.Zahlungen.Count > 0 ? b.Zahlungen.Max(z => (DateOnly?)z.Datum) : null;

        return new Exportbeleg(b, zeilenListe, bezahltAm, bezugNummer, maengel, hinweise);
    }

    /// <summary>
    /// One service position with its resolved net amount and its account, which may be null.
    /// </summary>
    private sealed record Teil(Belegposition P, decimal Netto, int? Konto);
    /// <summary>Buchungszeilen eines Abschlags je Steuersatz – Grundlage für den Abzug in der Schlussrechnung.</summary>
    public static IReadOnlyList<Buchungszeile> Abzugsgrundlage(Beleg abschlag, Firma f, Exporteinstellungen e) =>
        Ermitteln(abschlag, f, e with { Zeilenbildung = Zeilenbildung.JeSteuersatz }).Zeilen;
}
