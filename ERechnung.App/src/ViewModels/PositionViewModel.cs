/*
 * Binds one document line to the editor. Each property setter writes straight into the wrapped
 * Belegposition, raises its own change notification, then reports to the owning editor. Text
 * fields call Geaendert, while amount-relevant fields (quantity, unit price, discount, tax rate)
 * call Neuberechnen. Entering an article number and picking an article both route to the editor's
 * ArtikelEinsetzen.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels
{
    /// <summary>Eine Position. Änderungen melden sich an den Beleg und lösen das Neuberechnen aus.</summary>
    public partial class PositionViewModel : ObservableObject
    {
        /// <summary>
        /// The owning editor receives every change report and supplies the tax rates, the company's
        /// chart of accounts and the article lookup.
        /// </summary>
        private readonly BelegEditorViewModel _editor;

        public PositionViewModel(BelegEditorViewModel editor, Belegposition p)
        { _editor = editor; Position = p; }

        public Belegposition Position { get; }

        /// <summary>
        /// Display number of the line. It lives only in the view model and is set from outside.
        /// </summary>
        [ObservableProperty] private string _nr = "";

        public Positionsart Art => Position.Art;
        public bool IstLeistung => Position.Art == Positionsart.Leistung;

        public string Bezeichnung { get => Position.Bezeichnung; set { Position.Bezeichnung = value; OnPropertyChanged(); _editor.Geaendert(); } }
        public string? Langtext { get => Position.Langtext; set { Position.Langtext = value; OnPropertyChanged(); _editor.Geaendert(); } }

        public string? Artikelnummer
        {
            get => Position.Artikelnummer;
            set
            {
                // Blank input is stored as null and other input is trimmed. An unchanged value
                // returns early, so no change is reported and no lookup runs.
                var nummer = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (nummer == Position.Artikelnummer) return;
                Position.Artikelnummer = nummer;
                OnPropertyChanged();
                _editor.Geaendert();
                // The article is inserted only when the number matches a known article different
                // from the one already linked. An unknown number stays as plain text.
                var artikel = nummer is null ? null : _editor.ArtikelZurNummer(nummer);
                if (artikel is not null && artikel.Id != Position.ArtikelId)
                    _editor.ArtikelEinsetzen(this, artikel);
            }
        }

        /// <summary>Rückweg aus dem Artikel-Feld: wird beim «Übernehmen»-Wechsel gesetzt.</summary>
        public Artikel? ArtikelAuswahl
        {
            get => null;   // das Feld zeigt immer die Nummer – zurück ist bewusst leer
            // A null selection is ignored, so clearing the field never removes the line's data.
            set { if (value is not null) _editor.ArtikelEinsetzen(this, value); }
        }

        /// <summary>Nach dem «Übernehmen» auch das Textfeld der Nummer neu laden.</summary>
        public void AllesNeu() => OnPropertyChanged(string.Empty);

        /// <summary>
        /// Quantity, price and discount trigger a recalculation rather than just a change mark,
        /// because the line total depends on them.
        /// </summary>
        public decimal Menge { get => Position.Menge; set { Position.Menge = value; OnPropertyChanged(); _editor.Neuberechnen(); } }
        public string? Einheit { get => Position.Einheit; set { Position.Einheit = value; OnPropertyChanged(); _editor.Geaendert(); } }

        public decimal Einzelpreis
        {
            get => Position.EinzelpreisNetto;
            set { Position.EinzelpreisNetto = value; OnPropertyChanged(); _editor.Neuberechnen(); }
        }

        public decimal? RabattProzent
        {
            get => Position.RabattProzent;
            set { Position.RabattProzent = value; OnPropertyChanged(); _editor.Neuberechnen(); }
        }

        public int? SteuersatzId
        {
            get => Position.SteuersatzId;
            set
            {
                // An id missing from the editor's tax rate list, including null, leaves the
                // position unchanged and raises no notification.
                var s = _editor.Steuersaetze.FirstOrDefault(x => x.Id == value);
                if (s is null) return;
                // The revenue account is reset first, then UebernehmeSteuersatz applies the chosen
                // rate using the company's chart of accounts.
                Position.Erloeskonto = null;
                Position.UebernehmeSteuersatz(s, _editor.Firma.Kontenrahmen);
                OnPropertyChanged();
                _editor.Neuberechnen();
            }
        }

        /// <summary>Berechnete Zeilensumme – wird vom Editor gesetzt.</summary>
        [ObservableProperty] private decimal _gesamt;
    }
}
