/*
 * Wraps one partial invoice as a checkbox entry for the final invoice. Its check state starts from
 * the line's existing assignment, and its display text is built from the line's figures.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.Fenster;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels
{
    /// <summary>Ein Abschlag (Teilrechnung) zur Schlussrechnung – zum Einbeziehen per Häkchen.</summary>
    public partial class AbschlagAuswahl : ObservableObject
    {
        public AbschlagAuswahl(Abschlagzeile zeile) { Zeile = zeile; _gewaehlt = zeile.Zugeordnet; }
        public Abschlagzeile Zeile { get; }
        [ObservableProperty] private bool _gewaehlt;
        /// <summary>
        /// The ordinal prefix appears only when AbschlagNummer has a value. Unpaid lines show the
        /// open amount as gross minus paid, so 1190 gross with 500 paid shows 690 open.
        /// </summary>
        public string Text => (Zeile.AbschlagNummer is int nr ? $"{nr}. Abschlag " : "") +
                              $"{Zeile.Nummer} vom {Zeile.Datum:dd.MM.yyyy} – " +
                              $"netto {Anzeige.Euro(Zeile.Netto)}, USt {Anzeige.Euro(Zeile.Steuer)}, brutto {Anzeige.Euro(Zeile.Brutto)}" +
                              (Zeile.IstBezahlt ? " – bezahlt" : $" – offen {Anzeige.Euro(Zeile.Brutto - Zeile.Bezahlt)}");
    }

}
