using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Wandelt Bilder in PNG-Bytes für die Speicherung und gespeicherte Bytes
/// zurück in Bilder zur Anzeige.
/// </summary>
public static class Bildkonverter
{
    /// <summary>Lädt ein Logo und wandelt es in PNG-Bytes für die Speicherung.</summary>
    /// <remarks>
    /// Höchstens maxBreite Pixel breit, auf weißem Grund.
    /// </remarks>
    public static byte[] AlsLogoPng(string datei, int maxBreite = 1200)
    {
        var bild = new BitmapImage();
        bild.BeginInit();
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.UriSource = new Uri(datei);
        bild.EndInit();
        return AlsRgbPng(bild, maxBreite);
    }

    /// <summary>
    /// Wandelt jedes Bild in ein PNG: auf weißem Grund gezeichnet und ohne
    /// Alphakanal, bei Bedarf auf maxBreite verkleinert.
    /// </summary>
    public static byte[] AlsRgbPng(BitmapSource quelle, int maxBreite = int.MaxValue)
    {
        // Bis zur Zielbreite heruntergerechnet, nie vergrößert.
        var faktor = Math.Min(1.0, (double)maxBreite / quelle.PixelWidth);
        int breite = (int)Math.Round(quelle.PixelWidth * faktor);
        int hoehe = (int)Math.Round(quelle.PixelHeight * faktor);

        var zwischen = new DrawingVisual();
        using (var zeichnung = zwischen.RenderOpen())
        {
            zeichnung.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, breite, hoehe));
            zeichnung.DrawImage(quelle, new System.Windows.Rect(0, 0, breite, hoehe));
        }

        var rendered = new RenderTargetBitmap(breite, hoehe, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(zwischen);

        var rgb = new FormatConvertedBitmap(rendered, PixelFormats.Bgr24, null, 0);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rgb));
        using var speicher = new MemoryStream();
        encoder.Save(speicher);
        return speicher.ToArray();
    }

    /// <summary>Wandelt gespeicherte Logo-Bytes zur Anzeige.</summary>
    public static BitmapSource? Anzeigen(byte[]? png)
    {
        if (png is null || png.Length == 0)
        {
            return null;
        }
        var bild = new BitmapImage();
        bild.BeginInit();
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.StreamSource = new MemoryStream(png);
        bild.EndInit();
        bild.Freeze();
        return bild;
    }
}
