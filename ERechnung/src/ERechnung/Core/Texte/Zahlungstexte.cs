/*
 * Builds German payment texts that hold {placeholder} fields and [[ ]] sections, copies a payment
 * condition into a document, and checks payment data. Standardvorlage picks the text from the
 * document's kind and fields: the credit-note text, the direct-debit text, or a due text followed
 * by any discount tiers and the bank line. UebernehmeIn copies a condition's due days, discount
 * tiers and text into a document that is not finalised, and clears its due date. Both check entry
 * points build on the numeric Pruefe. The condition check adds unknown placeholders in its text.
 * The document check adds direct-debit, IBAN and per-field placeholder findings.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Core.Texte;

/// <summary>Vorgaben zur Zahlung, Bankverbindung, Skonto, Pflichtangaben.</summary>
public static partial class Zahlungstexte
{
    /// <summary>Vorgabe „Zahlbar innerhalb X Tagen ohne Abzug“.</summary>
    public const string Ziel = "Bitte zahlen Sie den Betrag von {Zahlbetrag} bis zum {Faellig.Datum} ohne Abzug.";

    /// <summary>Vorgabe für Zielwert 0.</summary>
    public const string Sofort = "Der Betrag von {Zahlbetrag} ist sofort ohne Abzug zur Zahlung fällig.";

    /// <summary>Bankverbindung des Leistungserbringers.</summary>
    public const string Bankverbindung =
        "[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]\nVerwendungszweck: {Beleg.Nummer}";

    /// <summary>Pflichtangaben des Leistenden.</summary>
    public const string Pflichtangaben =
        "{Firma.Name} · {Firma.Strasse} · {Firma.Plz} {Firma.Ort}" +
        "[[ · Geschäftsführung: {Firma.Geschaeftsfuehrer}]]" +
        "[[ · {Firma.Handelsregister}]]\n" +
        "[[Steuernummer {Firma.Steuernummer}]][[ · USt-IdNr. {Firma.UStIdNr}]]\n" +
        "[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]";

    /// <summary>Vorgabe für das SEPA-Lastschriftmandat.</summary>
    public const string Lastschrift =
        "Den Betrag von {Zahlbetrag} ziehen wir am {Lastschrift.Datum} per {Lastschrift.Art} von Ihrem Konto {Lastschrift.Iban} ein.\n" +
        "Mandatsreferenz: {Lastschrift.Mandat} · Gläubiger-Identifikationsnummer: {Firma.GlaeubigerId}\n" +
        "Bitte sorgen Sie für ausreichende Deckung. Eine Überweisung ist nicht nötig.";

    /// <summary>Vorgabe für Gutschriften: Ausgleich wird überwiesen.</summary>
    public const string Gutschrift =
        "Den Betrag von {Zahlbetrag} überweisen wir" +
        "[[ bis zum {Faellig.Datum}]]" +
        "[[ auf Ihr Konto IBAN {Kunde.Iban}]].";

    /// <summary>Vorgabe einer Skontostufe.</summary>
    public static string Skonto(int stufe) =>
        $"Bei Zahlung bis zum {{Skonto{stufe}.Datum}} ({{Skonto{stufe}.Tage}} Tage) gewähren wir {{Skonto{stufe}.Prozent}} % Skonto " +
        $"({{Skonto{stufe}.Betrag}}), zu zahlen sind dann {{Skonto{stufe}.Zahlbetrag}}.";

    /// <summary>Zahlungstext für die Standard-Zahlungsbedingung (Vorschlag aus den Feldern).</summary>
    public static string Standardvorlage(int? zielTage, bool skonto1, bool skonto2)
    {
        // A zielTage of null or 0 chooses Sofort. For example, zielTage 14 with skonto1 true joins
        // Ziel, Skonto(1) and Bankverbindung with newlines.
        var zeilen = new List<string> { zielTage is null or 0 ? Sofort : Ziel };
        if (skonto1) zeilen.Add(Skonto(1));
        if (skonto2) zeilen.Add(Skonto(2));
        zeilen.Add(Bankverbindung);
        return string.Join("\n", zeilen);
    }

    /// <summary>Zahlungstext eines Belegs aus seinen Feldern: Gutschrift, Lastschrift oder Ziel mit Skonto.</summary>
    public static string Standardvorlage(Beleg b) =>
        b.Art == Belegart.Gutschrift ? Gutschrift
        : b.Lastschrift ? Lastschrift
        : Standardvorlage(b.ZahlungszielTage, b.SkontoProzent != null, b.Skonto2Prozent != null);

    /// <summary>Zahlungstext einer Zahlungsbedingung: ihr eigener Text, sonst der Vorschlag aus den Feldern.</summary>
    private static string Vorlage(Zahlungsbedingung z) =>
        string.IsNullOrWhiteSpace(z.Text) ? Standardvorlage(z.ZielTage, z.Skonto1Prozent != null, z.Skonto2Prozent != null) : z.Text;

    /// <summary>
    /// Fixed to de-DE so that percentages print with a decimal comma whatever the machine's culture
    /// is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Kurzbeschreibung für Listen: „7 Tage 3 % Skonto, 14 Tage netto“.</summary>
    public static string Kurzbezeichnung(this Zahlungsbedingung z)
    {
        var teile = new List<string>();
        // A tier appears only when both percent and days are set. With "0.##", 3.00 prints as "3"
        // and 2.5 prints as "2,5", so 7 days at 2.5 gives "7 Tage 2,5 % Skonto".
        if (z.Skonto1Prozent is { } p1 && z.Skonto1Tage is { } t1)
            teile.Add($"{t1} Tage {p1.ToString("0.##", De)} % Skonto");
        if (z.Skonto2Prozent is { } p2 && z.Skonto2Tage is { } t2)
            teile.Add($"{t2} Tage {p2.ToString("0.##", De)} % Skonto");
        teile.Add(z.ZielTage == 0 ? "sofort ohne Abzug" : $"{z.ZielTage} Tage netto");
        return string.Join(", ", teile);
    }

    /// <summary>Übernimmt die Vorlage in einen Beleg (Felder + Zahlungstext). Fälligkeit bleibt zunächst offen.</summary>
    public static void UebernehmeIn(this Zahlungsbedingung z, Beleg b)
    {
        // Throws before any field is written, so a refused call leaves the document unchanged.
        if (b.IstFestgeschrieben)
            throw new System.InvalidOperationException("Der Beleg ist festgeschrieben.");

        b.ZahlungsbedingungId = z.Id;
        b.ZahlungszielTage = z.ZielTage;
        // With the due date cleared, PruefeBeleg passes ZahlungszielTage into the checks again,
        // because it only does so when Faelligkeit is null.
        b.Faelligkeit = null;
        // Skonto auf eine Gutschrift gibt es nicht.
        var skontoErlaubt = b.Art != Belegart.Gutschrift;
        b.SkontoProzent = skontoErlaubt ? z.Skonto1Prozent : null;
        b.SkontoTage = skontoErlaubt ? z.Skonto1Tage : null;
        b.Skonto2Prozent = skontoErlaubt ? z.Skonto2Prozent : null;
        b.Skonto2Tage = skontoErlaubt ? z.Skonto2Tage : null;
        // A credit note always gets the Gutschrift text, even when the condition has a text of its
        // own.
        b.Zahlungstext = b.Art == Belegart.Gutschrift ? Gutschrift : Vorlage(z);
    }

    /// <summary>Prüfmeldungen zu den Zahlungsdaten – auch ohne Beleg (Stammdaten).</summary>
    public static IReadOnlyList<Pruefmeldung> Pruefe(int? zielTage,
        decimal? p1, int? t1, decimal? p2, int? t2)
    {
        var m = new List<Pruefmeldung>();

        // A null zielTage does not match the pattern, so a missing target is not reported.
        if (zielTage is < 0)
            m.Add(new(Schwere.Fehler, "Das Zahlungsziel darf nicht negativ sein."));

        void Stufe(int nr, decimal? prozent, int? tage)
        {
            // A tier with neither value is unused and produces no message.
            if (prozent is null && tage is null) return;
            if (prozent is null || tage is null)
            {
                m.Add(new(Schwere.Fehler, $"Skontostufe {nr}: Prozentsatz und Tage angeben."));
                return;
            }
            // Both bounds are excluded: 0 and 100 are errors, while 0.5 and 99.9 pass.
            if (prozent is <= 0 or >= 100)
                m.Add(new(Schwere.Fehler, $"Skontostufe {nr}: Prozentsatz muss zwischen 0 und 100 liegen."));
            if (tage < 0)
                m.Add(new(Schwere.Fehler, $"Skontostufe {nr}: Tage dürfen nicht negativ sein."));
            // This applies only to a positive target. With zielTage 10 and 14 tier days you get a
            // warning, while a target of 0 or null never warns.
            if (zielTage is > 0 && tage > zielTage)
                m.Add(new(Schwere.Warnung, $"Skontostufe {nr}: Skontofrist ({tage} Tage) ist länger als das Zahlungsziel ({zielTage} Tage)."));
        }

        Stufe(1, p1, t1);
        Stufe(2, p2, t2);
        // Stufe(1) stays silent when p1 and t1 are both null, so this line is the only message for
        // a second tier without a first.
        if (p2 is not null && p1 is null)
            m.Add(new(Schwere.Fehler, "Skontostufe 2 nur zusammen mit Stufe 1."));
        // The two tiers are compared only when all four values are set. For example, tier 1 at 14
        // days and tier 2 at 10 days is an error, and tier 2 at 3 % against tier 1 at 2 % adds a
        // warning.
        if (p1 is { } a1 && t1 is { } ta && p2 is { } b1 && t2 is { } tb)
        {
            if (tb <= ta)
                m.Add(new(Schwere.Fehler, "Skontostufe 2 muss eine längere Frist haben als Stufe 1."));
            if (b1 >= a1)
                m.Add(new(Schwere.Warnung, "Skontostufe 2 hat üblicherweise einen kleineren Prozentsatz als Stufe 1."));
        }

        return m;
    }

    /// <summary>Prüfung der Zahlungsbedingung selbst (unabhängig von einem Beleg).</summary>
    public static IReadOnlyList<Pruefmeldung> Pruefe(this Zahlungsbedingung z)
    {
        // The result is copied into a List so that placeholder errors can be appended to the
        // numeric findings.
        var meldungen = Pruefe(z.ZielTage, z.Skonto1Prozent, z.Skonto1Tage, z.Skonto2Prozent, z.Skonto2Tage).ToList();
        foreach (var fehlt in Platzhalter.Unbekannte(z.Text))
            meldungen.Add(new(Schwere.Fehler, $"Unbekannter Platzhalter {{{fehlt}}} im Zahlungstext."));
        return meldungen;
    }

    /// <summary>Prüfung vor der Festschreibung eines Belegs.</summary>
    public static IReadOnlyList<Pruefmeldung> PruefeBeleg(Beleg b, Firma f, Belegsummen s, string? pflichtangabentext = null)
    {
        // When the document has an explicit due date, zielTage goes in as null, which skips the
        // negative-target and longer-than-target checks.
        var meldungen = Pruefe(b.Faelligkeit is null ? b.ZahlungszielTage : null,
            b.SkontoProzent, b.SkontoTage, b.Skonto2Prozent, b.Skonto2Tage).ToList();
        // Documents marked IstMuster skip every direct-debit requirement.
        if (b.Lastschrift && !b.IstMuster)
        {
            if (!Zahlung.Glaeubiger.IstGueltig(f.GlaeubigerId))
                meldungen.Add(new(Schwere.Fehler, "Für die Lastschrift fehlt eine gültige Gläubiger-Identifikationsnummer in den Firmendaten."));
            if (string.IsNullOrWhiteSpace(b.MandatsReferenz) || b.MandatDatum is null)
                meldungen.Add(new(Schwere.Fehler, "Für die Lastschrift fehlen Mandatsreferenz oder Datum des Mandats."));
            if (!Zahlung.Iban.IstGueltig(b.LastschriftIban))
                meldungen.Add(new(Schwere.Fehler, "Die IBAN des Zahlers für die Lastschrift ist ungültig."));
            // A missing collection date and one before the document date give the same error.
            if (b.Einzugsdatum is not { } einzug || einzug < b.Datum)
                meldungen.Add(new(Schwere.Fehler, "Das Einzugsdatum der Lastschrift fehlt oder liegt vor dem Rechnungsdatum."));
        }
        // A blank company IBAN gives no message. An invalid one only warns, and only when the
        // document is not a direct debit.
        if (!b.IstMuster && !b.Lastschrift && !string.IsNullOrWhiteSpace(f.Iban)
            && !Zahlung.Iban.IstGueltig(f.Iban))
            meldungen.Add(new(Schwere.Warnung, $"Die IBAN der Firma ({f.Iban}) ist ungültig (Prüfziffer) – kein QR-Code für die Überweisung."));

        // One context serves all four fields, so the empty-placeholder findings are judged against
        // this document, company and totals.
        var kontext = new Textkontext(b, f, s);
        var felder = new (string Name, string Text)[]
        {
            ("Kopftext", b.Kopftext),
            ("Fußtext", b.Fusstext),
            ("Zahlungstext", b.Zahlungstext),
            ("Pflichtangaben", pflichtangabentext ?? b.Pflichtangabentext),
        };
        // Each field is checked first for unknown placeholders (errors) and then for empty ones
        // (warnings). Every message is prefixed with the field's display name.
        foreach (var (feld, text) in felder)
        {
            foreach (var fehlt in Platzhalter.Unbekannte(text))
                meldungen.Add(new(Schwere.Fehler, $"{feld}: unbekannter Platzhalter {{{fehlt}}}."));
            foreach (var leer in Platzhalter.Leere(text, kontext))
                meldungen.Add(new(Schwere.Warnung, $"{feld}: Platzhalter {{{leer}}} ist für diesen Beleg leer (ggf. in [[ … ]] setzen)."));
        }
        return meldungen;
    }
}
