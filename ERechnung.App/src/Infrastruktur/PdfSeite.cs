using System.Windows.Media.Imaging;

namespace ERechnung.App.Infrastruktur;

/// <summary>Eine gezeichnete Seite mit ihren <em>richtigen</em> Maßen, nicht mit denen ihres Bildes.</summary>
public sealed record PdfSeite(BitmapSource Bild, double BreiteDip, double HoeheDip);
