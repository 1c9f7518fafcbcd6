using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Liest einen Lizenzschlüssel: zwei Base64-Teile, durch einen Punkt getrennt – die Lizenz als JSON und ihre
/// ECDSA-Signatur (P-256, SHA-256) mit dem privaten Schlüssel des Herstellers. Geprüft wird mit dem
/// öffentlichen Schlüssel, den das Programm mitbringt.
/// </summary>
public static class Lizenzschluessel
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Nachricht ausschließlich zum Signieren.
    private static readonly byte[] Kontext = Encoding.UTF8.GetBytes("AVO-Kontor|Lizenz|v1|");

    /// <summary>Die Lizenz des Schlüssels.</summary>
    /// <returns>Null, wenn der Schlüssel leer, fremd signiert, gefälscht oder für ein anderes Produkt ist.</returns>
    public static Lizenz? Lesen(string? schluessel, string oeffentlicherSchluessel, string? produkt = null)
    {
        if (string.IsNullOrWhiteSpace(schluessel)) return null;
        string[] teile = new string(schluessel.Where(c => !char.IsWhiteSpace(c)).ToArray()).Split('.');
        if (teile.Length != 2) return null;
        try
        {
            byte[] roh = Convert.FromBase64String(teile[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(oeffentlicherSchluessel), out _);
            if (!ecdsa.VerifyData(Kontext.Concat(roh).ToArray(), Convert.FromBase64String(teile[1]),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            var lizenz = JsonSerializer.Deserialize<Lizenz>(roh, Json);
            return lizenz is not null && (produkt is null || lizenz.GehoertZu(produkt)) ? lizenz : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
