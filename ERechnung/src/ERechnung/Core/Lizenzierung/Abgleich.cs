/*
 * Serializes a reconciliation reply to JSON with web defaults, signs that JSON with a fixed
 * context prefix placed in front, and packs the JSON and the signature as two Base64 parts joined
 * by a dot. Lesen reverses this: it verifies the signature against a Base64 SubjectPublicKeyInfo
 * key before it deserializes, and returns null for malformed or unverifiable input. Requests
 * travel as unsigned JSON through AnfrageJson and AnfrageLesen. Small helpers create a random
 * nonce and derive a short display number from the 64-hex-character installation identifier.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ERechnung.Core.Lizenzierung
{
    /// <summary>Anfrage einer Installation nach dem Lizenzstand.</summary>
    public sealed record Abgleichanfrage(string Installation, string Lizenznummer,
        string Version, string Nonce, bool Freigeben = false, string? Produktkennung = null);

    /// <summary>Antwort des Abgleichs.</summary>
    public sealed record Abgleichantwort(string Installation, string Nonce, Abgleichstatus Status,
        DateTime Serverzeit, DateOnly Probeende, string? Lizenznummer = null,
        string? Lizenzschluessel = null, string? Meldung = null);

    /// <summary>Signierte Lizenz-Antwort: Encoding, Signatur, Lesen.</summary>
    public static class Abgleich
    {
        /// <summary>Karenztage.</summary>
        public const int KarenzTage = 7;

        /// <summary>Ab wann der Hinweis erscheint.</summary>
        public const int HinweisAbTag = 5;

        /// <summary>Rechnerwechsel pro Nummer je Jahr: drei.</summary>
        public const int RechnerwechselJeJahr = 3;

        /// <summary>
        /// Web defaults mean camelCase names and case-insensitive reading, and signing and reading
        /// both use these options, so property names written by Signieren are the ones Lesen
        /// expects.
        /// </summary>
        private static readonly JsonSerializerOptions Json =
            new(JsonSerializerDefaults.Web);
        // Nachricht ausschließlich zum Signieren.
        private static readonly byte[] Kontext = Encoding.UTF8.GetBytes("AVO-Kontor|Abgleich|v1|");

        /// <summary>Signierte Antwort als eine Zeile.</summary>
        public static string Signieren(Abgleichantwort antwort, Func<byte[], byte[]> signieren)
        {
            byte[] roh = JsonSerializer.SerializeToUtf8Bytes(antwort, Json);
            // The context prefix is signed but never sent; Lesen prepends it again, so a signature
            // made over the bare JSON does not verify.
            byte[] nachricht = Kontext.Concat(roh).ToArray();
            // Base64 never contains a dot, so the dot splits the line into exactly two parts for
            // Lesen.
            return Convert.ToBase64String(roh) + "." + Convert.ToBase64String(signieren(nachricht));
        }

        /// <summary>
        /// The raw fixed-field r||s format and SHA-256 must match the arguments to VerifyData in
        /// Lesen, or no line will verify.
        /// </summary>
        public static string Signieren(Abgleichantwort antwort, ECDsa privat)
            => Signieren(antwort, d => privat.SignData(
                d, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        /// <summary>Signierte Antwort lesen.</summary>
        /// <returns>Null, wenn die Zeile leer, fremd signiert oder gefälscht ist.</returns>
        public static Abgleichantwort? Lesen(string signiert, string oeffentlicherSchluessel)
        {
            if (string.IsNullOrWhiteSpace(signiert)) return null;
            // Trim lets a trailing newline pass, and any count of dot-separated parts other than
            // two is rejected.
            string[] teile = signiert.Trim().Split('.');
            if (teile.Length != 2) return null;

            byte[]? roh;
            try
            {
                roh = Convert.FromBase64String(teile[0]);
                using var ecdsa = ECDsa.Create();
                // A malformed key throws FormatException or CryptographicException and so yields
                // null, just like a forged line.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(oeffentlicherSchluessel), out _);
                byte[] nachricht = Kontext.Concat(roh).ToArray();
                // The signature is checked before any JSON is parsed, so unsigned content never
                // reaches the deserializer.
                if (!ecdsa.VerifyData(nachricht, Convert.FromBase64String(teile[1]),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return null;
                return JsonSerializer.Deserialize<Abgleichantwort>(roh, Json);
            }
            catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
            {
                // Only format, JSON and cryptography failures become null; any other exception
                // propagates to the caller.
                return null;
            }
        }

        /// <summary>Neue Zufallsnonce eines Versands.</summary>
        public static string NeueNonce()
            => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        public static string AnfrageJson(Abgleichanfrage a)
            => JsonSerializer.Serialize(a, Json);

        public static Abgleichanfrage? AnfrageLesen(string json)
        {
            // Only JsonException is caught, so a null argument still throws ArgumentNullException.
            try { return JsonSerializer.Deserialize<Abgleichanfrage>(json, Json); }
            catch (JsonException) { return null; }
        }

        /// <summary>Sind 64 Hexzeichen (32 Byte) — die Form der Installation.</summary>
        public static bool IstInstallation(string? s)
            => s is { Length: 64 } && s.All(Uri.IsHexDigit);

        private const string Maschinenalphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Aus der Installation abgeleitete, anzeigbare Nummer — stabil je Rechner.
        /// 12 Zeichen in drei Viererblöcken.
        /// </summary>
        public static string Installationsnummer(string installation)
        {
            // Only the first 16 hex characters (8 bytes) are used, and BitConverter reads them in
            // the machine's byte order.
            byte[] rohe = Convert.FromHexString(installation[..16]);
            var sb = new StringBuilder();
            ulong zahl = BitConverter.ToUInt64(rohe);
            for (int i = 0; i < 12; i++)
            {
                // Each step takes the lowest 5 bits, so 12 symbols cover 60 of the 64 bits, least
                // significant first; for zahl = 33 the result is "1100-0000-0000".
                sb.Append(Maschinenalphabet[(int)(zahl % 32)]);
                zahl /= 32;
                // The dashes after the fourth and eighth symbols give the XXXX-XXXX-XXXX layout.
                if (i is 3 or 7) sb.Append('-');
            }
            return sb.ToString();
        }
    }
}
