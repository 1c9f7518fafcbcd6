/*
 * Tests the payment texts. Zahlungstexte picks a default template per document, and
 * Platzhalter.Ersetze fills {Gruppe.Feld} placeholders from a Textkontext built from the document,
 * the company and the computed totals. Zahlungstexte.Pruefe checks payment terms and returns
 * messages with a severity.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Core.Texte;

namespace ERechnung.Tests.Core;

public class TexteTests
{
    [Fact]
    public void Standardvorlage_des_Belegs_wird_mit_seinen_Daten_gefuellt()
    {
        // 2 % Skonto on 119,00 € is 2,38 €, which leaves 116,62 € to pay in the expected text.
        var b = Belege.Rechnung();
        (b.SkontoProzent, b.SkontoTage) = (2m, 7);

        Assert.Equal("""
            Bitte zahlen Sie den Betrag von 119,00 € bis zum 16.03.2026 ohne Abzug.
            Bei Zahlung bis zum 09.03.2026 (7 Tage) gewähren wir 2 % Skonto (2,38 €), zu zahlen sind dann 116,62 €.
            Bankverbindung: Commerzbank · IBAN DE89 3704 0044 0532 0130 00 · BIC COBADEFFXXX
            Verwendungszweck: RE-2026-0001
            """, Platzhalter.Ersetze(Zahlungstexte.Standardvorlage(b), new Textkontext(b, Belege.Firma(), Belegrechner.Berechne(b))));
    }

    [Theory]
    [InlineData(Belegart.Gutschrift, false, Zahlungstexte.Gutschrift)]
    [InlineData(Belegart.Rechnung, true, Zahlungstexte.Lastschrift)]
    public void Standardvorlage_waehlt_Gutschrift_und_Lastschrift(Belegart art, bool lastschrift, string vorlage)
    {
        var b = Belege.Rechnung();
        (b.Art, b.Lastschrift) = (art, lastschrift);
        Assert.Equal(vorlage, Zahlungstexte.Standardvorlage(b));
    }

    /// <summary>
    /// A [[...]] section is dropped whole, together with its line breaks, when a placeholder inside
    /// it is empty. Names match regardless of case, as {kunde.name} shows. Unknown placeholders and
    /// an unclosed [[ are kept as written.
    /// </summary>
    [Theory]
    [InlineData("{Beleg.Nummer}[[, Skonto {Skonto.Prozent} %]] an {kunde.name}", "RE-2026-0001 an Muster GmbH")]
    [InlineData("[[Bank {Firma.Bank} · ]]IBAN {Firma.Iban}", "IBAN DE89 3704 0044 0532 0130 00")]
    [InlineData("Netto {Summe.Netto} {Unbekannt}", "Netto 100,00 € {Unbekannt}")]
    [InlineData("offen [[{Beleg.Nummer}", "offen [[RE-2026-0001")]
    [InlineData("{Beleg.Nummer}[[, Skonto {Skonto.Prozent} %\nbis {Skonto.Datum}]]\n\nGruß", "RE-2026-0001\n\nGruß")]
    public void Ersetze_laesst_Abschnitte_mit_leeren_Feldern_weg_und_Unbekanntes_stehen(string text, string erwartet)
    {
        var b = Belege.Rechnung();
        var f = Belege.Firma();
        // Clearing the bank name empties {Firma.Bank}, so the [[Bank ...]] section in the second
        // case disappears.
        f.Bankname = null;
        Assert.Equal(erwartet, Platzhalter.Ersetze(text, new Textkontext(b, f, Belegrechner.Berechne(b))));
    }

    /// <summary>
    /// Only messages of severity Fehler are counted. The errors here are a negative payment target,
    /// a skonto rate without days, a second level with a shorter period than the first, and a
    /// second level without a first. A skonto period longer than the target is only a warning.
    /// </summary>
    [Theory]
    [InlineData(14, null, null, null, null, 0)]
    [InlineData(-1, null, null, null, null, 1)]
    [InlineData(14, 2.0, null, null, null, 1)]     // Stufe ohne Tage
    [InlineData(14, 2.0, 21, null, null, 0)]       // Frist länger als Ziel: nur Warnung
    [InlineData(30, 2.0, 10, 3.0, 5, 1)]           // Stufe 2 mit kürzerer Frist
    [InlineData(30, null, null, 1.0, 20, 1)]       // Stufe 2 ohne Stufe 1
    public void Pruefe_meldet_fehlerhafte_Zahlungsbedingungen(int ziel, double? p1, int? t1, double? p2, int? t2, int fehler)
        => Assert.Equal(fehler, Zahlungstexte.Pruefe(ziel, (decimal?)p1, t1, (decimal?)p2, t2).Count(m => m.Schwere == Schwere.Fehler));
}
