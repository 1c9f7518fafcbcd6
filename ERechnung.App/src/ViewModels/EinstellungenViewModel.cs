/*
 * View models for the settings pages: company data with logo and archive folder, user
 * administration, and a record type for credit entries. Both view models read and write everything
 * through the injected IDatenzugriff, and wrap each write in Meldung.SicherAsync, whose boolean
 * result decides whether a success status is shown. LadenAsync has to run before the company
 * commands do anything, because they return early while Firma is still null.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using Microsoft.Win32;

namespace ERechnung.App.ViewModels;

public partial class FirmaViewModel : ObservableObject, ISeite
{
    private readonly IDatenzugriff _daten;

    public FirmaViewModel(IDatenzugriff daten)
    {
        _daten = daten;
        Kontenrahmen = Enum.GetValues<Kontenrahmen>();
        // Evaluated once at construction from the logged-in user's role, so a later role change is
        // not reflected until a new instance is created.
        DarfAendern = Rechte.Darf(_daten.Benutzer.Rolle, Recht.Verwaltung);
    }

    public IReadOnlyList<Kontenrahmen> Kontenrahmen { get; }
    public bool DarfAendern { get; }

    [ObservableProperty]
    private Firma? _firma;

    [ObservableProperty]
    private BitmapSource? _logo;

    [ObservableProperty]
    private string _archivordner = "";

    [ObservableProperty]
    private string _status = "";

    [RelayCommand]
    private async Task SchluesselNeuAsync()
    {
        if (!Meldung.Frage("Neuen Wiederherstellungsschlüssel erzeugen? Der bisherige Schlüssel wird damit ungültig."))
        {
            return;
        }
        await Meldung.SicherAsync(async () =>
        {
            // The data layer generates the new key, and the modal dialog, owned by the main
            // window, displays it.
            var fenster = new SchluesselFenster(await _daten.WiederherstellungsschluesselNeuAsync(), "aktuelle Datenbank")
            {
                Owner = System.Windows.Application.Current.MainWindow,
            };
            fenster.ShowDialog();
        });
    }

    public async Task LadenAsync()
    {
        Firma = await _daten.FirmaAsync();
        Logo = Bildkonverter.Anzeigen(Firma.Logo);
        // A missing setting becomes an empty string, so Archivordner is never null.
        Archivordner = await _daten.EinstellungAsync("Archiv.Ordner") ?? "";
    }

    [RelayCommand]
    private void LogoLaden()
    {
        if (Firma is null)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // Only the in-memory Firma changes here; nothing is persisted until SpeichernAsync
            // runs, which is why the status asks the user to save.
            Firma.Logo = Bildkonverter.AlsLogoPng(dialog.FileName, 1200);
            Logo = Bildkonverter.Anzeigen(Firma.Logo);
            Status = "Logo übernommen – bitte speichern.";
        }
        catch (Exception ex)
        {
            // The original exception stays as the inner exception, and its message is appended to
            // the user-facing text.
            Meldung.Fehler(new InvalidOperationException("Das Bild konnte nicht gelesen werden: " + ex.Message, ex));
        }
    }

    [RelayCommand]
    private void LogoEntfernen()
    {
        if (Firma is null)
        {
            return;
        }
        // Clears both the stored bytes and the preview; like a new logo, the removal only takes
        // effect after saving.
        Firma.Logo = null;
        Logo = null;
    }

    [RelayCommand]
    private void ArchivordnerWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "Archivordner wählen" };
        if (dialog.ShowDialog() == true)
        {
            // A cancelled dialog keeps the previous value.
            Archivordner = dialog.FolderName;
        }
    }

    [RelayCommand]
    private async Task SpeichernAsync()
    {
        if (Firma is null)
        {
            return;
        }
        var gespeichert = await Meldung.SicherAsync(async () =>
        {
            // Firma is replaced by the instance the save returns.
            Firma = await _daten.SpeichernAsync(Firma);
            var bisher = await _daten.EinstellungAsync("Archiv.Ordner") ?? "";
            // Trimmed, case-insensitive comparison: typing "C:\Archiv " while "c:\archiv" is
            // stored counts as unchanged, and nothing is written.
            if (!string.Equals(bisher, Archivordner.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The warning appears only if the old folder is set, exists and holds at least one
                // file anywhere in its tree. If the user declines, the old setting stays, but the
                // company data has already been saved above.
                if (bisher.Length > 0 && Directory.Exists(bisher)
                    && Directory.EnumerateFiles(bisher, "*", SearchOption.AllDirectories).Any()
                    && !Meldung.Frage(
                        "Im bisherigen Archivordner liegen bereits Belege. Diese werden NICHT verschoben und müssen " +
                        "manuell (vollständig, mit Ordnerstruktur) kopiert werden. Archivordner trotzdem ändern?"))
                {
                    return;
                }
                // Input that is empty or only whitespace is stored as null rather than as an empty
                // string.
                await _daten.EinstellungSetzenAsync(
                    "Archiv.Ordner", Archivordner.Trim().Length == 0 ? null : Archivordner.Trim());
            }
        });
        if (gespeichert)
        {
            // Shown only when SicherAsync reports success.
            Status = $"Gespeichert ({DateTime.Now:HH:mm:ss}).";
        }
    }
}

public partial class BenutzerViewModel : ObservableObject, ISeite
{
    private readonly IDatenzugriff _daten;

    public BenutzerViewModel(IDatenzugriff daten)
    {
        _daten = daten;
        Liste = new ObservableCollection<Benutzer>();
        Rollen = Enum.GetValues<Benutzerrolle>();
        // Like DarfAendern in FirmaViewModel, this is fixed at construction.
        IstAdmin = Rechte.Darf(_daten.Benutzer.Rolle, Recht.Verwaltung);
    }

    public ObservableCollection<Benutzer> Liste { get; }
    public IReadOnlyList<Benutzerrolle> Rollen { get; }
    public bool IstAdmin { get; }

    public string Rollenbeschreibung =>
        "Nur lesen: Belege und Stammdaten ansehen.\n" +
        "Sachbearbeitung: Belege erstellen, festschreiben, drucken und versenden; Kunden, Artikel, Textbausteine pflegen.\n" +
        "Buchhaltung: zusätzlich Steuersätze, Zahlungsbedingungen, Storno, Zahlungen und Export.\n" +
        "Administrator: alles, inkl. Firmendaten, Benutzer, Nummernkreise und Einstellungen.";

    [ObservableProperty]
    private Benutzer? _auswahl;

    [ObservableProperty]
    private string _neuAnmeldename = "";

    [ObservableProperty]
    private string _neuAnzeigename = "";

    [ObservableProperty]
    private Benutzerrolle _neuRolle = Benutzerrolle.Sachbearbeitung;

    [ObservableProperty]
    private string _status = "";

    public async Task LadenAsync()
    {
        // Remembers the selected id so the same user is reselected after the reload. If that user
        // is gone, the first entry is selected, or null when the list is empty.
        var id = Auswahl?.Id;
        Liste.Clear();
        foreach (var benutzer in await _daten.BenutzerAsync())
        {
            Liste.Add(benutzer);
        }
        Auswahl = Liste.FirstOrDefault(b => b.Id == id) ?? Liste.FirstOrDefault();
    }

    public async Task AnlegenAsync(string passwort)
    {
        var angelegt = await Meldung.SicherAsync(async () =>
        {
            // The display name falls back to the login name when left empty.
            await _daten.BenutzerAnlegenAsync(
                NeuAnmeldename, NeuAnzeigename.Length > 0 ? NeuAnzeigename : NeuAnmeldename,
                passwort, NeuRolle);
            // The input fields are cleared only after creation succeeded, and the reload then
            // shows the new user.
            NeuAnmeldename = NeuAnzeigename = "";
            await LadenAsync();
        });
        if (angelegt)
        {
            Status = "Benutzer angelegt.";
        }
    }

    [RelayCommand]
    private async Task AendernAsync()
    {
        if (Auswahl is not { } benutzer)
        {
            return;
        }
        var ok = await Meldung.SicherAsync(async () =>
        {
            // Sends the current values of the selected object, which the bound editors may have
            // changed in place.
            await _daten.BenutzerAendernAsync(
                benutzer.Id, benutzer.Anzeigename, benutzer.Email, benutzer.Rolle, benutzer.Aktiv);
            await LadenAsync();
        });
        if (ok)
        {
            Status = "Änderungen gespeichert.";
        }
    }

    public async Task PasswortSetzenAsync(string passwort)
    {
        if (Auswahl is not { } benutzer)
        {
            return;
        }
        // The password arrives as a parameter and is not kept in any field of this view model.
        var ok = await Meldung.SicherAsync(() => _daten.PasswortSetzenAsync(benutzer.Id, passwort));
        if (ok)
        {
            Status = "Passwort für " + benutzer.Anmeldename + " gesetzt.";
        }
    }
}

/// <summary>
/// A plain data record for one credit entry; it has no behaviour of its own.
/// </summary>
public sealed record CreditEintrag(
    string Name, string Version, string Lizenz, string Urheber, string Projekt, string Art, string Text);
