/*
 * Shows the given PDF bytes as rendered pages once the window has loaded. From here the user can
 * save the bytes unchanged or open them in an external viewer. When a Belegzeile was passed, the
 * user can also open DruckFenster for that document.
 */
using System.IO;
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

/// <summary>
/// Zeigt ein fertiges PDF innerhalb des Programms. Das PDF wird nicht wieder
/// erzeugt, sondern genau so gezeigt, wie es übergeben wurde. Gehört es zu
/// einem Beleg, kann dieser von hier aus gedruckt werden.
/// </summary>
public partial class PdfFenster : FluentWindow
{
    private readonly byte[] _pdf;
    private readonly string _titel;
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _beleg;

    public PdfFenster(byte[] pdf, string titel, IDatenzugriff daten, Belegzeile beleg = null)
    {
        InitializeComponent();
        _pdf = pdf; _titel = Titelleiste.Title = Title = titel; _daten = daten; _beleg = beleg;
        // Without a Belegzeile the print button is hidden, and Drucken checks for null as well.
        DruckenKnopf.Visibility = beleg == null ? Visibility.Collapsed : Visibility.Visible;
        Loaded += async (_, _) => await Meldung.SicherAsync(async () =>
        {
            // If rendering throws, the lambda stops before the page list and count are set.
            var seiten = await PdfDarstellung.SeitenAsync(_pdf, 130);
            Seiten.ItemsSource = seiten;
            Info.Text = $"{seiten.Count} Seite(n)";
        });
    }

    private void Drucken(object sender, RoutedEventArgs e)
    {
        if (_beleg != null)
        {
            var fenster = new DruckFenster(_daten, _beleg) { Owner = this };
            fenster.ShowDialog();
        }
    }

    private void Speichern(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = ERechnung.Anwendung.Festschreibung.Dateiname(_titel) + ".pdf",
            Filter = "PDF (*.pdf)|*.pdf",
        };
        // The stored bytes are written as given, replacing an existing file, and nothing happens
        // when the dialog is cancelled.
        if (dialog.ShowDialog(this) == true) File.WriteAllBytes(dialog.FileName, _pdf);
    }

    private void Extern(object sender, RoutedEventArgs e) =>
        PdfDarstellung.ExternOeffnen(_pdf, ERechnung.Anwendung.Festschreibung.Dateiname(_titel));
}
