/*
 * Turns PDF bytes into one frozen WPF bitmap per page through Windows.Data.Pdf, and builds the
 * other operations on top of that. SeitenAsync copies the bytes into an in-memory WinRT stream,
 * loads the document and renders each page at the requested resolution, keeping the page size in
 * DIPs next to the bitmap. DruckenAsync renders at 300 dpi and puts each bitmap on a FixedPage of
 * that DIP size, so the printed size does not depend on the resolution. It then sends the
 * FixedDocument to the chosen queue through PrintDialog. The remaining helpers list printers, read
 * the default printer name and open the PDF in its associated program through a temporary file.
 */
using Windows.Data.Pdf;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Storage.Streams;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Rendert PDF-Dateien selbst: über Windows.Data.Pdf (WinRT) wird jede Seite
/// zu einem Bild, das angezeigt oder zum Druck an einen Windows-Drucker
/// geschickt werden kann.
/// </summary>
public static class PdfDarstellung
{
    /// <summary>Rendert das PDF zu Bildern – eines je Seite, bei dpi Auflösung.</summary>
    public static async Task<IReadOnlyList<PdfSeite>> SeitenAsync(byte[] pdf, double dpi = 120)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(pdf));
        // Writing leaves the position at the end, so the stream is rewound before the document is
        // loaded from it.
        stream.Seek(0);
        var dokument = await PdfDocument.LoadFromStreamAsync(stream);
        var seiten = new List<PdfSeite>();
        for (uint i = 0; i < dokument.PageCount; i++)
        {
            using var seite = dokument.GetPage(i);
            using var bild = new InMemoryRandomAccessStream();
            // Page sizes are in DIPs (1/96 inch), so an A4 width of about 793.7 DIPs at 120 dpi
            // gives 793.7 * 120 / 96 ≈ 992 pixels.
            await seite.RenderToStreamAsync(bild, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(seite.Size.Width * dpi / 96),
                DestinationHeight = (uint)Math.Round(seite.Size.Height * dpi / 96),
            });
            bild.Seek(0);
            var quelle = new BitmapImage();
            quelle.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the per-page stream can be disposed
            // at the end of the iteration, and Freeze lets the bitmap be used from other threads.
            quelle.CacheOption = BitmapCacheOption.OnLoad;
            quelle.StreamSource = bild.AsStream();
            quelle.EndInit();
            quelle.Freeze();
            seiten.Add(new PdfSeite(quelle, seite.Size.Width, seite.Size.Height));
        }
        return seiten;
    }

    /// <summary>
    /// Druckt eine PDF an einen Windows-Drucker – skaliert auf die Seite.
    /// </summary>
    public static async Task DruckenAsync(byte[] pdf, PrintQueue drucker, string titel, int kopien = 1)
    {
        // 300 dpi gives print sharpness: the A4 width becomes about 2480 pixels.
        var seitenBilder = await SeitenAsync(pdf, 300);
        var dokument = new FixedDocument();
        foreach (var seite in seitenBilder)
        {
            var festeSeite = new FixedPage { Width = seite.BreiteDip, Height = seite.HoeheDip, Background = Brushes.White };
            // Stretch.Fill with the page's own size maps the bitmap exactly onto the whole
            // FixedPage.
            var bild = new Image { Source = seite.Bild, Width = seite.BreiteDip, Height = seite.HoeheDip, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(bild, BitmapScalingMode.HighQuality);
            festeSeite.Children.Add(bild);
            var inhalt = new PageContent();
            ((System.Windows.Markup.IAddChild)inhalt).AddChild(festeSeite);
            dokument.Pages.Add(inhalt);
        }
        var dialog = new PrintDialog { PrintQueue = drucker };
        // The user's print settings are preferred, and the queue defaults are used when there are
        // none.
        dialog.PrintTicket = drucker.UserPrintTicket ?? drucker.DefaultPrintTicket;
        // Zero or negative copy counts are raised to one.
        dialog.PrintTicket.CopyCount = Math.Max(1, kopien);
        dialog.PrintDocument(dokument.DocumentPaginator, titel);
    }

    /// <summary>Die eingerichteten Drucker des Rechners.</summary>
    public static IReadOnlyList<PrintQueue> Drucker()
    {
        using var server = new LocalPrintServer();
        // Connections adds printers that are connected over the network to the local ones; ToList
        // materializes them before the server is disposed.
        return server.GetPrintQueues(
            [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
            .ToList();
    }

    /// <summary>Der Windows-Standarddrucker, falls einer eingerichtet ist.</summary>
    public static string? Standarddrucker()
    {
        // Any exception while querying the default queue is reported as null.
        try
        {
            return LocalPrintServer.GetDefaultPrintQueue().FullName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Öffnet die PDF über eine temporäre Datei im Standardprogramm.
    /// </summary>
    public static void ExternOeffnen(byte[] pdf, string name)
    {
        var ordner = Path.Combine(Path.GetTempPath(), "OBVOLIN-Kontor");
        Directory.CreateDirectory(ordner);
        // The time stamp separates repeated opens of the same name, but only to the second.
        var datei = Path.Combine(ordner, $"{name}-{DateTime.Now:HHmmss}.pdf");
        File.WriteAllBytes(datei, pdf);
        // UseShellExecute is needed so Windows opens the PDF with its associated program rather
        // than trying to run it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(datei) { UseShellExecute = true });
    }
}
