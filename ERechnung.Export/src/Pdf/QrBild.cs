/*
 * Builds a QR code from a text with QRCoder and offers it either as a module matrix or as a PNG.
 * Png scales the matrix into RGB scanlines, and PngSchreiber zlib-compresses them and wraps them
 * in signature, IHDR, IDAT and IEND chunks, each closed with a CRC computed by hand.
 */
using System.IO.Compression;
using QRCoder;

namespace ERechnung.Export.Pdf;

/// <summary>
/// QR-Code aus dem GiroCode-Inhalt, als Modulmatrix oder als PNG.
/// </summary>
public static class QrBild
{
  /// <summary>
  /// QR-Matrix als Boolean-Matrix (true = dunkles Modul), Index [x, y].
  /// </summary>
  public static bool[,] Matrix(string inhalt)
  {
    // Fehlerkorrektur M (GiroCode-Empfehlung), Inhalt als UTF-8 kodiert.
    using var erzeuger = new QRCodeGenerator();
    // Error correction level M; forceUtf8 encodes the content as UTF-8.
    using var data = erzeuger.CreateQrCode(inhalt, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
    var groesse = data.ModuleMatrix.Count;
    var m = new bool[groesse, groesse];
    // QRCoder stores rows as [y][x]; the result is transposed into [x, y] indexing.
    for (var y = 0; y < groesse; y++)
      for (var x = 0; x < groesse; x++)
        m[x, y] = data.ModuleMatrix[y][x];
    return m;
  }

  /// <summary>
  /// QR-Code als RGB-PNG, erzeugt ohne Bildbibliothek. Aufrufer sollen nach Möglichkeit
  /// <see cref="Matrix(string)"/> nehmen.
  /// </summary>
  public static byte[] Png(string inhalt, int pixelProModul = 8)
  {
    var matrix = Matrix(inhalt);
    // The matrix is square, e.g. 25 modules at 8 pixels each give a 200×200 image.
    var groesse = matrix.GetLength(0) * pixelProModul;
    var gefiltert = new MemoryStream();
    // With 200 pixels a row is 1 + 200 × 3 = 601 bytes.
    var zeile = new byte[1 + groesse * 3]; // 1 Filterbyte + RGB je Pixel
    for (var y = 0; y < groesse; y++)
    {
      // Filter type 0 leaves the row bytes unchanged.
      zeile[0] = 0;
      for (var x = 0; x < groesse; x++)
      {
        // Integer division maps each pixel to its module, e.g. pixel 17 at 8 pixels per module
        // lies in module 2.
        var schwarz = matrix[x / pixelProModul, y / pixelProModul];
        var grau = schwarz ? (byte)0 : (byte)255;
        zeile[1 + x * 3] = zeile[2 + x * 3] = zeile[3 + x * 3] = grau;
      }
      gefiltert.Write(zeile);
    }
    return PngSchreiber.Rgb(groesse, groesse, gefiltert.ToArray());
  }
}

/// <summary>Winziger RGB-PNG-Schreiber ohne Bildbibliothek.</summary>
internal static class PngSchreiber
{
  public static byte[] Rgb(int breite, int hoehe, byte[] gefilterteZeilen)
  {
    var komprimiert = new MemoryStream();
    // Disposing the zlib stream flushes its trailer; leaveOpen keeps the buffer readable
    // afterwards.
    using (var zlib = new ZLibStream(komprimiert, CompressionLevel.Optimal, leaveOpen: true))
      zlib.Write(gefilterteZeilen);

    var ausgabe = new MemoryStream();
    ausgabe.Write([137, 80, 78, 71, 13, 10, 26, 10]);

    var ihdr = new byte[13];
    BigEndian(ihdr, 0, (uint)breite);
    BigEndian(ihdr, 4, (uint)hoehe);
    // The remaining IHDR bytes (compression, filter, interlace) stay 0, the only defined
    // compression and filter values plus no interlacing.
    ihdr[8] = 8; // Bittiefe
    ihdr[9] = 2; // Farbtyp RGB
    Chunk("IHDR", ihdr);

    Chunk("IDAT", komprimiert.ToArray());
    Chunk("IEND", []);

    return ausgabe.ToArray();

    void Chunk(string typ, byte[] daten)
    {
      var länge = new byte[4];
      BigEndian(länge, 0, (uint)daten.Length);
      ausgabe.Write(länge);
      // The CRC covers type and data, but not the length field.
      var typUndDaten = new byte[4 + daten.Length];
      System.Text.Encoding.ASCII.GetBytes(typ, 0, 4, typUndDaten, 0);
      daten.CopyTo(typUndDaten, 4);
      ausgabe.Write(typUndDaten);
      var kontrolle = new byte[4];
      BigEndian(kontrolle, 0, Crc32(typUndDaten));
      ausgabe.Write(kontrolle);
    }
  }

  private static void BigEndian(byte[] ziel, int pos, uint wert)
  {
    ziel[pos] = (byte)(wert >> 24);
    ziel[pos + 1] = (byte)(wert >> 16);
    ziel[pos + 2] = (byte)(wert >> 8);
    ziel[pos + 3] = (byte)wert;
  }

  /// <summary>PNG-CRC-32 (ISO 3309), von Hand berechnet.</summary>
  private static uint Crc32(byte[] daten)
  {
    // Bitwise CRC-32 with the reflected polynomial, starting from all ones and inverted at the
    // end.
    var crc = 0xFFFFFFFFu;
    foreach (var b in daten)
    {
      crc ^= b;
      for (var i = 0; i < 8; i++)
        crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
  }
}
