/*
 * Lists the stored form layouts sorted by document type and then name, and keeps the selection by
 * Id across reloads. The create, edit, copy and import commands open the designer as a modal
 * dialog. Each then reloads and compares Id sets to find a newly saved layout, which it offers as
 * the default. The default and active toggles fetch the record afresh, adjust the dependent flag,
 * save through Meldung.SicherAsync, and reload when that returns true. Export and import move a
 * JSON record tagged with a format string.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Liste der Formularvorlagen. Aktiv gibt die Belegvorlagen der Auswahlliste
/// frei, Standard nimmt sie für die Belegart in eigenen Belegen vorweg.
/// </summary>
public partial class FormulareViewModel : ObservableObject, ISeite
{
    private readonly IDatenzugriff _daten;

    public FormulareViewModel(IDatenzugriff daten)
    {
        _daten = daten;
        Liste = [];
        // Evaluated once in the constructor from the user's role, so the flag does not follow
        // later changes to that role.
        DarfAendern = Rechte.Darf(_daten.Benutzer.Rolle, Recht.Verwaltung);
        _status = "";
    }

    public ObservableCollection<Formularlayout> Liste { get; }

    public bool DarfAendern { get; }

    [ObservableProperty]
    private Formularlayout? _auswahl;

    [ObservableProperty]
    private string _status;

    public async Task LadenAsync()
    {
        // The Id is taken before clearing so the same layout can be picked again afterwards. If it
        // is gone or nothing was selected, the first entry is used, and the result is null for an
        // empty list.
        var id = Auswahl?.Id;
        Liste.Clear();
        foreach (var f in (await _daten.ListeAsync<Formularlayout>())
            .OrderBy(l => l.Belegart).ThenBy(l => l.Name))
        {
            Liste.Add(f);
        }

        Auswahl = Liste.FirstOrDefault(l => l.Id == id) ?? Liste.FirstOrDefault();
    }

    private async Task OeffnenAsync(Formularlayout layout, Layoutdefinition definition)
    {
        // This is a snapshot of the known Ids. After the reload, the first layout whose Id is
        // missing from it counts as the designer's new record. Editing an existing layout or
        // cancelling the dialog yields no new Id, so no question is asked.
        var vorher = Liste.Select(l => l.Id).ToHashSet();
        var fenster = new DesignerFenster(_daten, layout, definition)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        // Blocks until the designer closes, so the reload below sees what it saved.
        fenster.ShowDialog();

        await LadenAsync();
        var neu = Liste.FirstOrDefault(l => !vorher.Contains(l.Id));
        // The offer is made only when no active default without a document type exists. Such a
        // layout already covers all documents.
        if (neu is not null && !neu.Standard
            && !Liste.Any(l => l.Standard && l.Aktiv && l.Belegart is null)
            && Meldung.Frage(
                $"Soll „{neu.Name}“ als Standardformular verwendet werden?\n\n" +
                "Ohne Standard verwenden neue Belege weiterhin das eingebaute DIN-5008-Formular " +
                "(sofern nicht genau ein aktives eigenes Formular vorhanden ist)."))
        {
            await StandardSetzenAsync(neu.Id, true);
        }
    }

    private async Task StandardSetzenAsync(int id, bool standard)
    {
        // The record is loaded from the store rather than taken from the list item, so the save
        // carries the current stored Definition.
        var aktuell = await _daten.LayoutLadenAsync(id);
        aktuell.Standard = standard;
        // Der Standard ist gültig; ein inaktiver würde still übergangen
        if (standard)
        {
            aktuell.Aktiv = true;
        }

        if (await Meldung.SicherAsync(() => _daten.LayoutSpeichernAsync(
            aktuell, Layoutdefinition.AusJson(aktuell.Definition))))
        {
            await LadenAsync();
            // For example, a layout named "Rechnung" with no document type gives "„Rechnung“ ist
            // jetzt Standard für alle Belege."
            Status = standard
                ? $"„{aktuell.Name}“ ist jetzt Standard{(aktuell.Belegart is { } b ? $" für {Anzeige.Text(b)}" : " für alle Belege")}."
                : $"„{aktuell.Name}“ ist kein Standard mehr.";
        }
    }

    [RelayCommand]
    private async Task StandardUmschaltenAsync()
    {
        if (Auswahl is { } f)
        {
            await StandardSetzenAsync(f.Id, !f.Standard);
        }
    }

    [RelayCommand]
    private async Task NeuFormBAsync()
    {
        // The new layout has no stored Id yet. It becomes a record only if the designer saves it,
        // which then triggers the default offer in OeffnenAsync.
        await OeffnenAsync(new Formularlayout { Name = "DIN 5008 Form B" },
            Layoutdefinition.DinFormB(fenster: true));
    }

    [RelayCommand]
    private async Task NeuFormAAsync()
    {
        await OeffnenAsync(new Formularlayout { Name = "DIN 5008 Form A" },
            Layoutdefinition.DinFormA(fenster: true));
    }

    [RelayCommand]
    private async Task BearbeitenAsync()
    {
        if (Auswahl is not { } f)
        {
            return;
        }
        var aktuell = await _daten.LayoutLadenAsync(f.Id);
        await OeffnenAsync(aktuell, Layoutdefinition.AusJson(aktuell.Definition));
    }

    [RelayCommand]
    private async Task KopierenAsync()
    {
        if (Auswahl is not { } f)
        {
            return;
        }
        var aktuell = await _daten.LayoutLadenAsync(f.Id);
        // Only the name with " (Kopie)", the document type and the definition are carried over.
        // The Standard and Aktiv flags start fresh on the copy.
        await OeffnenAsync(new Formularlayout
        {
            Name = aktuell.Name + " (Kopie)",
            Belegart = aktuell.Belegart
        }, Layoutdefinition.AusJson(aktuell.Definition));
    }

    // ------------------------------------------------------------------
    // Austausch gestalteter Formulare

    private sealed record Exportdatei(string Name, Belegart? Belegart, string Definition,
        string Format = "ERechnung-Layout/1");

    [RelayCommand]
    private async Task ExportierenAsync()
    {
        if (Auswahl is not { } f)
        {
            return;
        }
        var aktuell = await _daten.LayoutLadenAsync(f.Id);
        var dialog = new SaveFileDialog
        {
            FileName = Festschreibung.Dateiname(aktuell.Name) + ".erlayout",
            Filter = "OBVOLIN-Kontor-Layout (*.erlayout)|*.erlayout"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The record's default Format value is written into the file, and import checks for this
        // exact value.
        var datei = new Exportdatei(aktuell.Name, aktuell.Belegart, aktuell.Definition);
        await File.WriteAllTextAsync(dialog.FileName, JsonSerializer.Serialize(datei));
        Status = $"Exportiert nach {dialog.FileName}.";
    }

    [RelayCommand]
    private async Task ImportierenAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "OBVOLIN-Kontor-Layout (*.erlayout)|*.erlayout|Alle Dateien (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Errors from reading, deserializing or the format check are handled by
        // Meldung.SicherAsync. The import only opens the designer, and nothing is stored unless
        // the designer saves.
        await Meldung.SicherAsync(async () =>
        {
            var json = await File.ReadAllTextAsync(dialog.FileName);
            var datei = JsonSerializer.Deserialize<Exportdatei>(json)
                ?? throw new InvalidOperationException("Die Datei enthält kein Layout.");
            if (datei.Format != "ERechnung-Layout/1")
            {
                throw new InvalidOperationException("Unbekanntes Layoutformat.");
            }
            await OeffnenAsync(new Formularlayout
            {
                Name = datei.Name + " (importiert)",
                Belegart = datei.Belegart
            }, Layoutdefinition.AusJson(datei.Definition));
        });
    }

    [RelayCommand]
    private async Task AktivUmschaltenAsync()
    {
        if (Auswahl is not { } f)
        {
            return;
        }
        var aktuell = await _daten.LayoutLadenAsync(f.Id);
        // Switching the form off also clears Standard. Switching it back on leaves Standard false,
        // so it must be set as default again.
        aktuell.Aktiv = !aktuell.Aktiv;
        // Ein deaktiviertes Formular darf nicht zugleich Standard bleiben
        if (!aktuell.Aktiv)
        {
            aktuell.Standard = false;
        }
        // If the save does not report success, no reload happens and the list keeps its earlier
        // state.
        if (await Meldung.SicherAsync(() => _daten.LayoutSpeichernAsync(
            aktuell, Layoutdefinition.AusJson(aktuell.Definition))))
        {
            await LadenAsync();
        }
    }
}
