using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ERechnung.Core.Sicherheit;

/// <summary>
/// Zugang für den Hersteller: Der Mandant erzeugt eine Anfrage mit einem
/// Zufallswert (nonce), der Hersteller antwortet darauf mit einem Code, der mit
/// seinem privaten Schlüssel signiert und an genau diese Anfrage gebunden ist.
/// Der Code ist nur kurze Zeit gültig.
/// </summary>
public static class Herstellerzugang
{
    private static readonly DateOnly Bezug = new(2025, 1, 1);

    /// <summary>Anfrage des Mandanten (binäre Nutzdaten 16 Byte: Datenbankkennung 8 + Tage seit Bezugstag 2 + nonce 6).</summary>
    public sealed record Anfrage(byte[] Daten)
    {
        /// <summary>Der anzuzeigende Code (5er-Gruppen).</summary>
        public string Code => Gruppen(Base32(Daten));

        /// <summary>Der Tag, an dem die Anfrage erzeugt wurde.</summary>
        public DateOnly Datum => Bezug.AddDays(BitConverter.ToUInt16(Daten, 8));
    }

    /// <summary>Erzeugt eine neue, zufällige Anfrage für die angegebene Datenbank.</summary>
    public static Anfrage NeueAnfrage(Guid datenbank, DateOnly heute)
    {
        byte[] nutz = new byte[16];
        datenbank.ToByteArray().AsSpan(0, 8).CopyTo(nutz);
        BitConverter.TryWriteBytes(nutz.AsSpan(8, 2), (ushort)(heute.DayNumber - Bezug.DayNumber));
        RandomNumberGenerator.Fill(nutz.AsSpan(10, 6));
        return new Anfrage(nutz);
    }

    /// <summary>Liest eine Anfrage (tolerant ggü. Eingabe: Großbuchstaben, ignorierte Bindestriche/Leerzeichen). Null, wenn die Länge falsch ist.</summary>
    public static Anfrage? AnfrageLesen(string code)
    {
        var daten = Base32Lesen(code);
        return daten is { Length: 16 } ? new Anfrage(daten) : null;
    }

    private static byte[] Signaturinhalt(byte[] anfrage, Herstelleraktion aktion)
    {
        byte[] kontext = Encoding.ASCII.GetBytes("SelvoNix|Herstellerzugang|");
        byte[] inhalt = new byte[1 + kontext.Length + anfrage.Length];
        kontext.CopyTo(inhalt, 0);
        anfrage.CopyTo(inhalt, kontext.Length);
        inhalt[kontext.Length + anfrage.Length] = (byte)aktion;
        return inhalt;
    }

    /// <summary>Erzeugt den Antwortcode des Herstellers auf eine Anfrage (signiert mit dem privaten Schlüssel).</summary>
    public static string Antwort(string anfragecode, Herstelleraktion aktion, ECDsa privat)
    {
        var anfrage = AnfrageLesen(anfragecode) ?? throw new ArgumentException("Der Anfragecode ist ungültig.");
        byte[] signatur = privat.SignData(Signaturinhalt(anfrage.Daten, aktion), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        byte[] daten = new byte[1 + signatur.Length];
        daten[0] = (byte)aktion;
        signatur.CopyTo(daten, 1);
        return Gruppen(Base32(daten));
    }

    /// <summary>
    /// Prüft einen Herstellercode gegen eine eigene offene Anfrage.
    /// Liefert die freigegebene Aktion oder null (ungültig/abgelaufen).
    /// </summary>
    public static Herstelleraktion? Pruefe(string antwortcode, Anfrage offeneAnfrage,
        DateOnly heute, string oeffentlicherSchluessel)
    {
        if (string.IsNullOrWhiteSpace(oeffentlicherSchluessel))
            return null;
        int alter = heute.DayNumber - offeneAnfrage.Datum.DayNumber;
        if (alter < 0 || alter > 1) // abgelaufen oder ungültige Uhr
            return null;

        var daten = Base32Lesen(antwortcode);
        if (daten is not { Length: 65 })
            return null;
        var aktion = (Herstelleraktion)daten[0];
        if (!Enum.IsDefined(aktion))
            return null;

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(oeffentlicherSchluessel), out _);
        return ecdsa.VerifyData(Signaturinhalt(offeneAnfrage.Daten, aktion), daten[1..], HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? aktion : null;
    }

    // ---------- Base32 (ohne Polsterung, Großbuchstaben; I/L→1, O→0 beim Lesen) ----------

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static string Gruppen(string s, int laenge = 5) =>
        string.Join("-", Enumerable.Range(0, (s.Length + laenge - 1) / laenge)
            .Select(i => s.Substring(i * laenge, Math.Min(laenge, s.Length - i * laenge))));

    private static string Base32(ReadOnlySpan<byte> daten)
    {
        var sb = new StringBuilder();
        int bits = 0, wert = 0;
        foreach (byte b in daten)
        {
            wert = (wert << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(wert >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
            sb.Append(Alphabet[(wert << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[]? Base32Lesen(string code)
    {
        var ausgabe = new List<byte>();
        int bits = 0, wert = 0;
        foreach (char roh in code.ToUpperInvariant())
        {
            if (roh is ' ' or '-') continue;
            char zeichen = roh switch { 'I' or 'L' => '1', 'O' => '0', _ => roh };
            int v = Alphabet.IndexOf(zeichen);
            if (v < 0)
                return null; // Code unbrauchbar – jeder andere Wert zählt als ungültig

            wert = (wert << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                ausgabe.Add((byte)(wert >> (bits - 8)));
                bits -= 8;
            }
        }
        return ausgabe.ToArray();
    }
}
