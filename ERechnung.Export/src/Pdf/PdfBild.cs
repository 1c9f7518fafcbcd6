using PdfSharp.Drawing;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Prüft Bilder (z.B. Logo) und bereitet sie als eingebettete base64-Quelle für MigraDoc auf,
/// damit das PDF keine Datei aus dem Dateisystem braucht.
/// </summary>
public static class PdfBild
{
  /// <summary>
  /// Prüft, ob PDFsharp das Bild dekodieren kann, bevor es ins Dokument wandert –
  /// sonst bricht ein PDF-Druck erst beim Rendern ab.
  /// </summary>
  public static bool IstLesbar(byte[] bild)
  {
    // Empty or null input is rejected before the decoder is touched.
    if (bild is not { Length: > 0 })
      return false;

    // Shares the PDF lock because PDFsharp image decoding runs against the same global state.
    lock (PdfA3.Sperre)
      try
      {
        using var ms = new MemoryStream(bild, writable: false);
        using var img = XImage.FromStream(ms);
        return img.PixelWidth > 0 && img.PixelHeight > 0;
      }
      catch (Exception)
      {
        return false;
      }
  }

  /// <summary>Pixelmaße des Bildes (0x0, wenn es nicht dekodiert werden kann).</summary>
  public static (int Breite, int Hoehe) Groesse(byte[] bild)
  {
    // Unlike IstLesbar, null here throws outside the try.
    lock (PdfA3.Sperre)
      try
      {
        using var ms = new MemoryStream(bild, writable: false);
        using var img = XImage.FromStream(ms);
        return (img.PixelWidth, img.PixelHeight);
      }
      catch (Exception)
      {
        return (0, 0);
      }
  }

  /// <summary>
  /// Übergabeformat ins Dokumentmodell: "base64:&lt;Base64-Daten&gt;", das Bild wird also direkt
  /// als Zeichenkette eingebettet.
  /// </summary>
  /// <exception cref="InvalidOperationException">Das Bild kann nicht gelesen werden.</exception>
  public static string Quelle(byte[] bild, string bezeichnung)
  {
    // Checking here moves a decode failure from render time to the point the image is added.
    if (!IstLesbar(bild))
      throw new InvalidOperationException(
        bezeichnung + " kann nicht in das PDF übernommen werden (Bildformat nicht unterstützt). Bitte als PNG oder JPG (RGB) neu speichern.");

    return "base64:" + Convert.ToBase64String(bild);
  }
}
