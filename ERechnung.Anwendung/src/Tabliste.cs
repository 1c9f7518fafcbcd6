using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERechnung.Anwendung;

/// <summary>
/// Eine Seite in der Tableiste. Inhalt ist irgendeine Seite; <see cref="IstBereich"/> unterscheidet
/// die Bereiche von den übrigen Seiten, <see cref="Veraltet"/> markiert Bereiche, deren Daten sich
/// geändert haben.
/// </summary>
public sealed class Tab : INotifyPropertyChanged
{
    string _schluessel;
    bool _istAktiv;

    public Tab(string schluessel, object inhalt, bool istBereich)
    {
        _schluessel = schluessel;
        _titel = "";
        Inhalt = inhalt;
        IstBereich = istBereich;
    }

    string _titel;

    public string Titel
    {
        get => _titel;
        set { if (_titel != value) { _titel = value; Geaendert(); } }
    }

    object? _symbol;

    public object? Symbol
    {
        get => _symbol;
        set { if (!Equals(_symbol, value)) { _symbol = value; Geaendert(); } }
    }

    string? _hinweis;

    /// <summary>Erklärung zum Symbol — nebenher, nie im Titel oder im Inhalt.</summary>
    public string? Hinweis
    {
        get => _hinweis;
        set { if (_hinweis != value) { _hinweis = value; Geaendert(); } }
    }

    /// <summary>Mitgegebenes, das der Inhalt nicht selbst mitbringt.</summary>
    public object? Zusatz { get; set; }

    public object Inhalt { get; }

    public bool IstBereich { get; }

    /// <summary>Der Schlüssel des eingebetteten Inhalts (<see cref="ITabInhalt.Schluessel"/>), sonst der beim Öffnen vergebene.</summary>
    public string Schluessel => Inhalt is ITabInhalt i ? i.Schluessel : _schluessel;

    /// <summary>Der eingebettete Inhalt sagt, ob er ungespeicherte Änderungen hat.</summary>
    public bool IstGeaendert => Inhalt is ITabInhalt i && i.IstGeaendert;

    public bool Veraltet { get; set; }

    public bool IstAktiv
    {
        get => _istAktiv;
        internal set
        {
            if (_istAktiv == value) return;
            _istAktiv = value;
            Geaendert();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Geaendert([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

/// <summary>Die Tableiste: die offenen Tabs und der aktive darunter.</summary>
public sealed class Tabliste : INotifyPropertyChanged
{
    public ObservableCollection<Tab> Tabs { get; } = new();

    Tab? _aktiv;

    public Tab? Aktiv
    {
        get => _aktiv;
        set
        {
            if (ReferenceEquals(_aktiv, value)) return;
            if (_aktiv is not null) _aktiv.IstAktiv = false;
            _aktiv = value;
            if (value is not null) value.IstAktiv = true;
            PropertyChanged?.Invoke(this, new(nameof(Aktiv)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Findet den Tab eines Bereichs oder Schlüssels.</summary>
    public Tab? Finde(string schluessel) => Tabs.FirstOrDefault(t => t.Schluessel == schluessel);

    /// <summary>
    /// Öffnet eine Seite als Tab oder stellt einen bereits offenen in den Vordergrund. Ein Bereich kommt
    /// ans Ende, jede andere Seite direkt rechts neben den aktiven Tab. Die Fabrik erzeugt die Seite.
    /// </summary>
    public (Tab, bool neu) Oeffnen(string schluessel, Func<object> erzeugen, bool istBereich)
    {
        if (Finde(schluessel) is { } offen)
        {
            Aktiv = offen;
            return (offen, false);
        }

        var tab = new Tab(schluessel, erzeugen(), istBereich);
        var stelle = istBereich || Aktiv is null ? Tabs.Count : Tabs.IndexOf(Aktiv) + 1;
        Tabs.Insert(stelle, tab);
        Aktiv = tab;
        return (tab, true);
    }

    /// <summary>
    /// Schließt einen Tab — ungespeicherte Änderungen werden vorher angesprochen. Gibt zurück, ob der Tab
    /// geschlossen wurde.
    /// </summary>
    public async Task<bool> SchliessenAsync(Tab tab, Func<Tab, Task<Schliessfrage>> frage)
    {
        if (!Tabs.Contains(tab)) return true;
        if (tab.IstGeaendert && tab.Inhalt is ITabInhalt inhalt)
        {
            switch (await frage(tab))
            {
                case Schliessfrage.Speichern:
                    if (!await inhalt.SpeichernAsync()) return false;
                    break;
                case Schliessfrage.Abbrechen:
                    return false;
            }
        }
        Entfernen(tab);
        return true;
    }

    /// <summary>Nimmt den Tab aus der Liste — war er der aktive, wird der Tab an seiner Stelle (oder der letzte) aktiv.</summary>
    public void Entfernen(Tab tab)
    {
        var stelle = Tabs.IndexOf(tab);
        if (stelle < 0) return;
        Tabs.RemoveAt(stelle);
        if (ReferenceEquals(Aktiv, tab))
            Aktiv = Tabs.Count == 0 ? null : Tabs[Math.Min(stelle, Tabs.Count - 1)];
    }

    /// <summary>Schließt die Tabs nacheinander, jeden mit eigener Frage. Abbrechen läßt die folgenden offen.</summary>
    public async Task<bool> SchliessenAsync(IEnumerable<Tab> tabs, Func<Tab, Task<Schliessfrage>> frage)
    {
        foreach (var tab in tabs.ToList())
            if (!await SchliessenAsync(tab, frage)) return false;
        return true;
    }

    /// <summary>Alle Tabs außer dem angegebenen.</summary>
    public IEnumerable<Tab> Andere(Tab tab) => Tabs.Where(t => !ReferenceEquals(t, tab));

    /// <summary>Die Tabs rechts vom angeklickten.</summary>
    public IEnumerable<Tab> RechtsVon(Tab tab) => Tabs.Skip(Tabs.IndexOf(tab) + 1);

    /// <summary>Tabs ohne ungespeicherte Änderungen.</summary>
    public IEnumerable<Tab> Gespeicherte => Tabs.Where(t => !t.IstGeaendert);

    /// <summary>Tabs mit offener Eingabe, links nach rechts.</summary>
    public IReadOnlyList<Tab> Ungespeicherte => Tabs.Where(t => t.IstGeaendert).ToList();

    /// <summary>Den nächsten/vorigen Tab in den Vordergrund holen, ringsum.</summary>
    public void Wechseln(int richtung)
    {
        if (Tabs.Count == 0) return;
        var stelle = Aktiv is null ? 0 : Tabs.IndexOf(Aktiv);
        Aktiv = Tabs[((stelle + richtung) % Tabs.Count + Tabs.Count) % Tabs.Count];
    }

    /// <summary>Den Tab an der Stelle in den Vordergrund holen: 1-8 an diese Stelle, 9 an die letzte.</summary>
    public void Nummer(int nummer)
    {
        if (Tabs.Count == 0 || nummer < 1) return;
        Aktiv = nummer < 9 ? Tabs[Math.Min(nummer, Tabs.Count) - 1] : Tabs[^1];
    }

    /// <summary>Den Tab an den Platz des anderen holen.</summary>
    public void Verschieben(Tab tab, Tab ziel)
    {
        var von = Tabs.IndexOf(tab);
        var nach = Tabs.IndexOf(ziel);
        if (von < 0 || nach < 0 || von == nach) return;
        Tabs.Move(von, nach);
    }

    /// <summary>Die ausgewählten Bereiche als veraltet markieren.</summary>
    public void BereicheVeraltet(Func<Tab, bool> auswahl)
    {
        foreach (var tab in Tabs.Where(t => t.IstBereich && auswahl(t)))
            tab.Veraltet = true;
    }
}
