/*
 * Books partial payments, retentions and write-offs against one posted document, and reverses
 * earlier bookings through a counter-booking. The constructor takes the paid and open amounts from
 * the passed row. Once the window has loaded, ListeLadenAsync reloads the payment list and
 * recomputes both amounts from the stored payments, and each successful booking or reversal
 * repeats that reload. The checked radio button decides which input areas are visible, the button
 * caption and whether a discount is sent. Gebucht tells the caller whether anything was written,
 * even when DialogResult stays unset.
 */
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;

namespace ERechnung.App.Fenster;

/// <summary>
/// Buchung einer Teil- oder Restzahlung auf einen gebuchten Beleg.
/// Der offene Restbetrag wird vorgeschlagen.
/// </summary>
public partial class ZahlungFenster : Wpf.Ui.Controls.FluentWindow
{
    private readonly IDatenzugriff _daten;
    private readonly Belegzeile _beleg;
    private decimal _bezahlt;
    private decimal _offen;
    /// <summary>
    /// Set after any successful booking or reversal, so the caller can refresh its data even if the
    /// window is simply closed.
    /// </summary>
    private bool _gebucht;

    public bool Gebucht => _gebucht;

    public ZahlungFenster(IDatenzugriff daten, Belegzeile beleg)
    {
        InitializeComponent();
        _daten = daten;
        _beleg = beleg;
        Title = Titelleiste.Title = "Zahlungen – " + Anzeige.Text(beleg.Art) + " " + beleg.Nummer;
        _bezahlt = beleg.Bezahlt;
        _offen = beleg.Offen;
        InfoAnzeigen();
        Datum.SelectedDate = DateTime.Today;
        // Default due date for a retention; Buchen sends it only when Einbehalt is chosen.
        FaelligAm.SelectedDate = DateTime.Today.AddYears(2);
        Betrag.Text = _offen.ToString("0.00", De);
        // Until this load completes, the info line shows the paid and open values carried in the
        // passed row.
        Loaded += async (_, _) => await ListeLadenAsync();
    }

    private void InfoAnzeigen()
    {
        Info.Text =
            $"Rechnungsbetrag {Anzeige.Euro(_beleg.Zahlbetrag)} (netto {Anzeige.Euro(_beleg.SummeNetto)}) · " +
            $"bezahlt {Anzeige.Euro(_bezahlt)} · offen {Anzeige.Euro(_offen)}";
    }

    private async Task ListeLadenAsync()
    {
        await Meldung.SicherAsync(async () =>
        {
            var zahlungen = await _daten.ZahlungenAsync(_beleg.Id);
            Liste.ItemsSource = zahlungen;
            // Paid sums amount plus discount over payments flagged MindertOffen, e.g. 950 paid
            // with 50 discount settles 1000.
            _bezahlt = zahlungen.Where(z => z.MindertOffen).Sum(z => z.Betrag + z.Skonto);
            // Clamped at zero, so an overpayment shows an open amount of 0 instead of a negative
            // one.
            _offen = Math.Max(0m, _beleg.Zahlbetrag - _bezahlt);
            InfoAnzeigen();
        });
    }

    /// <summary>
    /// With neither Einbehalt nor Ausbuchung checked, the type falls back to Zahlung.
    /// </summary>
    private Zahlungsart Art => ArtEinbehalt.IsChecked == true ? Zahlungsart.Einbehalt
        : ArtAusbuchung.IsChecked == true ? Zahlungsart.Ausbuchung : Zahlungsart.Zahlung;

    private void ArtGewechselt(object sender, RoutedEventArgs e)
    {
        if (SkontoBereich is null) return; // Initialisierungsreihenfolge
        SkontoBereich.Visibility = Art == Zahlungsart.Zahlung ? Visibility.Visible : Visibility.Collapsed;
        FaelligBereich.Visibility = Art == Zahlungsart.Einbehalt ? Visibility.Visible : Visibility.Collapsed;
        BuchenKnopf.Content = Art switch
        {
            Zahlungsart.Einbehalt => "Einbehalt buchen",
            Zahlungsart.Ausbuchung => "Ausbuchen",
            _ => "Zahlung buchen"
        };
        ArtHinweis.Text = Art switch
        {
            Zahlungsart.Einbehalt =>
                "Der Kunde behält einen Teil ein (z. B. Sicherheit für Gewährleistung). Der Betrag bleibt offen, " +
                "wird aber erst ab dem angegebenen Datum angemahnt.",
            Zahlungsart.Ausbuchung =>
                "Ausbuchen, wenn der Rest nicht mehr gefordert wird (Kleinbetrag, Forderungsverlust). " +
                "Die Ausbuchung erscheint im Änderungsprotokoll.",
            _ =>
                "Teilzahlungen einfach mit dem gezahlten Betrag buchen – der Rest bleibt offen und kann unter " +
                "„Offene Posten“ angemahnt werden."
        };
        // Re-evaluates the net-amount hint, because the hint applies only to the Zahlung type.
        BetragGeaendert(sender, e);
    }

    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Strips a euro sign and parses with German separators, so "1.234,56 €" reads as 1234.56; the
    /// result is false for empty or malformed text.
    /// </summary>
    private static bool Lesen(string text, out decimal wert) =>
        decimal.TryParse(text.Replace("€", "").Trim(), System.Globalization.NumberStyles.Number, De, out wert);

    private void BetragGeaendert(object sender, RoutedEventArgs e)
    {
        if (NettoHinweis is null) return; // Initialisierungsreihenfolge
        // Oft wird nur der Nettobetrag überwiesen. Trifft die Summe der Zahlungen genau den Netto-Wert,
        // weist das Fenster darauf hin.
        var nettoTreffer = Art == Zahlungsart.Zahlung && Lesen(Betrag.Text, out var eingabe)
            && _beleg.SummeNetto != _beleg.Zahlbetrag
            && Math.Abs(_bezahlt + eingabe - _beleg.SummeNetto) < 0.005m;
        // Example: gross 1190, net 1000, already paid 400; entering 600 gives 1000, within half a
        // cent of net, so the hint shows. When net equals gross it never shows.
        NettoHinweis.Visibility = nettoTreffer ? Visibility.Visible : Visibility.Collapsed;
        if (nettoTreffer)
            NettoHinweis.Text = "Gezahlt wurde genau der Nettobetrag – die Umsatzsteuer (" +
                Anzeige.Euro(_beleg.Zahlbetrag - _beleg.SummeNetto) + ") fehlt. Nach dem Buchen bleibt sie offen und " +
                "kann unter „Offene Posten → Rest anmahnen“ angemahnt werden.";
    }

    private async void Buchen(object sender, RoutedEventArgs e)
    {
        // Both fields must parse, including the discount field for a retention or write-off, where
        // its value is then replaced by 0.
        if (!Lesen(Betrag.Text, out var betrag) || !Lesen(Skonto.Text, out var skonto))
        {
            Meldung.Info("Bitte gültige Beträge eingeben (z. B. 1.234,56).");
            return;
        }
        var art = Art; // im UI-Thread lesen
        // The follow-up steps run only when SicherAsync reports success.
        if (await Meldung.SicherAsync(() => _daten.ZahlungErfassenAsync(_beleg.Id, new Zahlung
            {
                Datum = DateOnly.FromDateTime(Datum.SelectedDate ?? DateTime.Today),
                Betrag = betrag,
                Skonto = art == Zahlungsart.Zahlung ? skonto : 0,
                Art = art,
                FaelligAm = art == Zahlungsart.Einbehalt && FaelligAm.SelectedDate is { } f
                    ? DateOnly.FromDateTime(f) : null,
                Bemerkung = string.IsNullOrWhiteSpace(Bemerkung.Text) ? null : Bemerkung.Text.Trim()
            })))
        {
            _gebucht = true;
            await ListeLadenAsync();
            // After the reload, the amount field is prefilled with the new open amount for the
            // next booking.
            Betrag.Text = _offen.ToString("0.00", De);
            Bemerkung.Text = "";
            Skonto.Text = "0,00";
            // The half-cent tolerance absorbs rounding left over from decimal sums.
            if (_offen <= 0.005m) DialogResult = true; // vollständig bezahlt → Fenster kann schließen
        }
    }

    /// <summary>Storniert die (zuvor markierte) Buchung per Gegenbuchung mit Grund.</summary>
    private async void Stornieren(object sender, RoutedEventArgs e)
    {
        // A reversal needs a selected payment that is not already reversed and a non-empty reason,
        // checked in that order before the confirmation prompt.
        if (Liste.SelectedItem is not Zahlung zahlung)
        {
            Meldung.Info("Bitte die zu stornierende Buchung in der Liste wählen.");
            return;
        }
        if (zahlung.Storniert)
        {
            Meldung.Info("Diese Buchung ist bereits storniert bzw. selbst eine Stornobuchung.");
            return;
        }
        if (string.IsNullOrWhiteSpace(StornoGrund.Text))
        {
            Meldung.Info("Bitte einen Grund für das Storno eingeben.");
            StornoGrund.Focus();
            return;
        }
        if (!Meldung.Frage($"Buchung vom {zahlung.Datum:dd.MM.yyyy} über {Anzeige.Euro(zahlung.Betrag)} stornieren? " +
            "Es wird eine Gegenbuchung angelegt."))
            return;
        // The reason is passed trimmed; the reload then lists the counter-booking and updates the
        // paid and open amounts.
        if (await Meldung.SicherAsync(() => _daten.ZahlungStornierenAsync(zahlung.Id, StornoGrund.Text.Trim())))
        {
            _gebucht = true;
            StornoGrund.Text = "";
            await ListeLadenAsync();
        }
    }
}
