using System.Globalization;
using System.Text;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Core.Zahlung;

/// <summary>
/// Aufbau des Textes für den EPC-QR-Code nach EPC069-12: Version 002,
/// Zeichensatz 1 = UTF-8, SEPA-Überweisung (SCT).
/// </summary>
public static class EpcQrCode
{
    /// <summary>Größte zulässige Länge des QR-Inhalts in Byte.</summary>
    public const int MaxBytes = 331;

    /// <summary>Der QR-Inhalt, oder null, wenn keiner erzeugt wird: keine Überweisung
    /// möglich, keine Belegnummer oder zu langer Inhalt.</summary>
    public static string? Erzeuge(Beleg b, Firma f, Belegsummen s)
    {
        if (!Moeglich(b, f, s) || OhneNummer(b)) return null;

        // Verwendungszweck: Belegnummer, bei bekannter Kundennummer um diese ergänzt.
        var verwendungszweck = !string.IsNullOrWhiteSpace(b.KundeKundennummer)
            ? b.Nummer + " Kd-Nr. " + b.KundeKundennummer
            : b.Nummer ?? "";
        string[] z =
        [
            "BCD",                                                          // 1 Service-Tag
            "002",                                                          // 2 Version
            "1",                                                            // 3 Zeichensatz UTF-8
            "SCT",                                                          // 4 Überweisung
            (f.Bic ?? "").Replace(" ", "").ToUpperInvariant(),              // 5 BIC (optional)
            Kuerze(f.Name, 70),                                             // 6 Empfänger
            Iban.Normalisiere(f.Iban),                                      // 7 IBAN
            "EUR" + s.Zahlbetrag.ToString("0.00", CultureInfo.InvariantCulture), // 8 Betrag
            "",                                                             // 9 Zweck (leer)
            "",                                                             // 10 Referenz (leer)
            Kuerze(verwendungszweck, 140),                                  // 11 Verwendungszweck
        ];
        var text = string.Join("\n", z);
        return Encoding.UTF8.GetByteCount(text) > MaxBytes ? null : text;
    }

    /// <summary>Entwurf und <c>PRUEFUNG</c> haben keine Belegnummer.</summary>
    public static bool OhneNummer(Beleg b) =>
        string.IsNullOrWhiteSpace(b.Nummer) || b.Nummer is "ENTWURF" or "PRUEFUNG";

    /// <summary>
    /// Ob für den Beleg ein QR-Code zur Überweisung in Euro erzeugt werden kann.
    /// </summary>
    public static bool Moeglich(Beleg b, Firma f, Belegsummen s)
    {
        // Nur Rechnungsbelege und Mahnungen werden überwiesen.
        if (!b.IstRechnungsbeleg && b.Art != Belegart.Mahnung) return false;
        if (b.Art == Belegart.Gutschrift) return false; // Gutschrift fordert nicht ein
        if (b.Lastschrift) return false; // der Kunde zahlt per Last, man überweist nicht
        if (s.Zahlbetrag <= 0) return false;
        if (s.Zahlbetrag > MaxBetrag) return false; // SEPA-Obergrenze EUR 999.999.999,99
        if (!string.Equals(b.Waehrung, "EUR", StringComparison.OrdinalIgnoreCase)) return false;
        if (b.IstMuster) return true; // Musterbelege zeigen den Code auch ohne gültige IBAN

        // Kein QR-Code mit ungültiger IBAN.
        return Iban.IstGueltig(f.Iban);
    }

    /// <summary>Höchstbetrag im EPC-QR-Code (999.999.999,99 €); darüber wird kein
    /// QR-Code erzeugt.</summary>
    public const decimal MaxBetrag = 999999999.99m;

    private static string Kuerze(string? s, int max)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= max ? s : s[..max];
    }
}
