/*
 * Converts a one-off document into a template for a recurring subscription and returns it together
 * with user notices. Article positions are copied in document order, with any discount folded into
 * the net unit price. Text and heading lines are only counted and reported in a single notice.
 * Interval, term and mode come from the supplied header, while customer, intro text and payment
 * terms come from the document.
 */
using ERechnung.Core.Model;

namespace ERechnung.Core.Belege;

/// <summary>Beleg-&gt;Vorlage: Einmalbeleg als Abo-Vorlage verwenden</summary>
public static class Abovorlage
{
    public sealed record Ergebnis(Abo Abo, IReadOnlyList<string> Hinweise);

    /// <summary>Abo aus den Artikelpositionen des Belegs; Rabatte werden in den Preis eingerechnet,
    /// Text-/Überschriftzeilen entfallen (jeweils mit Hinweis)</summary>
    public static Ergebnis AusBeleg(Beleg beleg, Abo kopf)
    {
        List<string> hinweise = [];
        List<Aboposition> pos = [];
        int text = 0;
        // Sorting by Reihenfolge keeps the subscription positions in document order. Any Art value
        // without a case here is skipped without a notice.
        foreach (Belegposition p in beleg.Positionen.OrderBy(p => p.Reihenfolge))
            switch (p.Art)
            {
                case Positionsart.Leistung:
                    decimal preis = p.EinzelpreisNetto;
                    // A null or zero discount leaves the price unchanged and adds no notice.
                    if (p.RabattProzent is { } up && up != 0)
                    {
                        // Example: 12.35 at 50 % gives 6.175, which rounds away from zero to 6.18.
                        preis = Math.Round(preis * (100 - up) / 100, 2, MidpointRounding.AwayFromZero);
                        hinweise.Add($"„{p.Bezeichnung}“: Rabatt {up:0.##} % ist in den Preis eingerechnet ({preis:N2} €).");
                    }
                    // A fixed discount applies to the whole line, so each unit carries its share.
                    if (p.RabattBetrag is { } fix && fix != 0 && p.Menge != 0)
                    {
                        preis = Math.Round(preis - fix / p.Menge, 2, MidpointRounding.AwayFromZero);
                        hinweise.Add($"„{p.Bezeichnung}“: Rabatt {fix:N2} € ist in den Preis eingerechnet ({preis:N2} €).");
                    }
                    pos.Add(new Aboposition
                    {
                        ArtikelId = p.ArtikelId,
                        Artikelnummer = p.Artikelnummer,
                        Bezeichnung = p.Bezeichnung,
                        Langtext = p.Langtext,
                        Menge = p.Menge,
                        Einheit = p.Einheit,
                        EinzelpreisNetto = preis,
                        SteuersatzId = p.SteuersatzId
                    });
                    break;
                case Positionsart.Text:
                case Positionsart.Zwischenueberschrift:
                    // These lines are dropped. Only their count is kept, for one combined notice
                    // after the loop.
                    text++;
                    break;
            }

        if (text > 0)
            hinweise.Add($"{text} Text-/Überschriftzeile(n) werden in Abo-Rechnungen nicht übernommen (bei Bedarf in den Kopftext schreiben).");

        // The name comes from the header's name, else the document subject, else the first
        // article's name, else an empty string.
        string bez = !string.IsNullOrWhiteSpace(kopf.Bezeichnung) ? kopf.Bezeichnung.Trim()
            : string.IsNullOrWhiteSpace(beleg.Betreff) ? pos.FirstOrDefault()?.Bezeichnung ?? ""
            : beleg.Betreff.Trim();
        // A document without a customer yields KundeId 0, and the subscription always starts
        // active.
        return new Ergebnis(new Abo
        {
            Bezeichnung = bez,
            KundeId = beleg.KundeId ?? 0,
            Intervall = kopf.Intervall,
            Beginn = kopf.Beginn,
            Laufzeit = kopf.Laufzeit,
            EndeAm = kopf.EndeAm,
            AnzahlRechnungen = kopf.AnzahlRechnungen,
            Modus = kopf.Modus,
            Aktiv = true,
            Betreff = string.IsNullOrWhiteSpace(kopf.Betreff) ? null : kopf.Betreff.Trim(),
            Kopftext = string.IsNullOrWhiteSpace(beleg.Kopftext) ? null : beleg.Kopftext,
            ZahlungsbedingungId = beleg.ZahlungsbedingungId,
            Positionen = pos
        }, hinweise);
    }

    /// <summary>Vorschlag fuer den Beginn: Erster des Folgemonats</summary>
    public static DateOnly BeginnVorschlag(DateOnly heute) =>
        new DateOnly(heute.Year, heute.Month, 1).AddMonths(1);
}
