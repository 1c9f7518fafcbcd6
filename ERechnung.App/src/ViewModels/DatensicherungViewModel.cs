/*
 * Backs up, verifies and restores the data, and remembers a backup target folder for each user.
 * LadenAsync reads the saved folder, falling back to a folder under Documents, and builds the
 * "last backup" line. The backup command saves a changed folder choice, creates the zip on a pool
 * thread, verifies that zip and calls LadenAsync again. Restore never writes over the open
 * database: it asks for a zip and a local folder, refuses network paths, restores into that folder
 * and then selects the result in Explorer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Diagnostics;
using ERechnung.Data;

namespace ERechnung.App.ViewModels;

/// <summary>Sicherung: Datensicherung erstellen und prüfen – Zielordner im Benutzerkonto.</summary>
public partial class DatensicherungViewModel(IDatenzugriff daten, IDbContextFactory<ERechnungDbContext> factory) : ObservableObject, ISeite
{
    /// <summary>Einstellungs-Schlüssel des Sicherungsordners (benutzerbezogen).</summary>
    public const string SchluesselOrdner = "Sicherung.Ordner";

    [ObservableProperty] public partial string Ordner { get; set; } = Standardordner;
    [ObservableProperty] public partial string Letzte { get; set; } = "";
    [ObservableProperty] public partial string Ergebnis { get; set; } = "";
    [ObservableProperty] public partial bool Beschaeftigt { get; set; }

    /// <summary>Standardzielordner im Ordner Dokumente.</summary>
    public static string Standardordner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "OBVOLIN-Kontor-Sicherungen");

    public async Task LadenAsync()
    {
        var gespeichert = await daten.EinstellungAsync(SchluesselOrdner);
        // A null setting means the user never stored a folder, so the default folder under
        // Documents is used.
        Ordner = gespeichert ?? Standardordner;
        var letzte = await Datensicherung.LetzteAsync(factory);
        // The tuple pattern matches only when a previous backup is found. Days counts whole days
        // only, so a backup made 3 days and 20 hours ago shows as "3 Tage her".
        Letzte = letzte is (var zeit, var datei)
            ? $"Letzte Sicherung: {zeit:dd.MM.yyyy HH:mm} ({(DateTime.Now - zeit).Days} Tage her) – {datei}"
            : "Es wurde noch keine Sicherung mit diesem Programm erstellt.";
    }

    [RelayCommand]
    private void OrdnerWaehlen()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Ordner für Datensicherungen (am besten externer Datenträger oder Netzlaufwerk)",
        };
        // ShowDialog returns a nullable bool, so only a confirmed dialog changes Ordner.
        // Cancelling keeps the current folder.
        if (dialog.ShowDialog() == true)
            Ordner = dialog.FolderName;
    }

    [RelayCommand]
    private async Task SichernAsync()
    {
        Beschaeftigt = true;
        // The finally block clears the busy flag even if the wrapped work throws.
        try
        {
            await Meldung.SicherAsync(async () =>
            {
                // Wahl des Ordners merken (pro Benutzer im Konto).
                if (Ordner != (await daten.EinstellungAsync(SchluesselOrdner) ?? Standardordner))
                    await daten.EinstellungSetzenAsync(SchluesselOrdner, Ordner);
                // Task.Run moves creation off the UI thread. The current user's login name is
                // passed along with the backup.
                var zip = await Task.Run(() => Datensicherung.ErstellenAsync(factory, Ordner, daten.Benutzer.Anmeldename));
                var pruefung = await Datensicherung.PruefenAsync(zip);
                // The size is bytes divided by 1024 twice, so 5,242,880 bytes shows as "5.0 MB".
                // Verification messages are added only when the check failed.
                Ergebnis = $"Sicherung erstellt und geprüft: {zip}\n"
                    + $"{pruefung.Info.Belege} Belege ({pruefung.Info.Festgeschrieben} festgeschrieben), "
                    + $"{pruefung.Info.ArchivDateien} Archivdateien, "
                    + $"{new FileInfo(zip).Length / 1024.0 / 1024.0:N1} MB."
                    + (pruefung.Ok ? "" : "\nACHTUNG: " + string.Join(" ", pruefung.Meldungen));
                // Reloading refreshes Letzte so that it shows the backup just created.
                await LadenAsync();
            });
        }
        finally { Beschaeftigt = false; }
    }

    private static string? ZipWaehlen()
    {
        // The picker always opens in the default folder, not in the folder the user chose.
        var dialog = new OpenFileDialog { Filter = "OBVOLIN-Kontor-Sicherung (*.zip)|*.zip", InitialDirectory = Standardordner };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    [RelayCommand]
    private async Task PruefenAsync()
    {
        var zip = ZipWaehlen();
        // A cancelled picker returns without touching Ergebnis.
        if (zip is null) return;
        await Meldung.SicherAsync(async () =>
        {
            var pruefung = await Datensicherung.PruefenAsync(zip);
            Ergebnis = $"{Path.GetFileName(zip)}: {(pruefung.Ok ? "in Ordnung" : "FEHLERHAFT")}\n"
                + $"Erstellt {pruefung.Info.Zeitpunkt:dd.MM.yyyy HH:mm} von {pruefung.Info.Benutzer} mit Version {pruefung.Info.Programmversion} – {pruefung.Info.Firma}: {pruefung.Info.Belege} Belege, {pruefung.Info.ArchivDateien} Archivdateien."
                + (pruefung.Ok ? "" : "\n" + string.Join("\n", pruefung.Meldungen));
        });
    }

    /// <summary>Wiederherstellung: neue Datenbank – nie die vorhandene überschreiben.</summary>
    [RelayCommand]
    private async Task WiederherstellenAsync()
    {
        var zip = ZipWaehlen();
        if (zip is null) return;
        var dialog = new OpenFolderDialog { Title = "Zielordner (lokale Festplatte) – darin wird ein neuer Unterordner angelegt" };
        if (dialog.ShowDialog() != true) return;
        // The check runs before any restore work starts. A network target ends the command after
        // showing a hint.
        if (Datenbank.LiegtAufNetzlaufwerk(dialog.FolderName))
        {
            Meldung.Info("Die wiederhergestellte Datenbank darf nicht auf einem Netzlaufwerk liegen. Bitte einen lokalen Ordner wählen.");
            return;
        }
        await Meldung.SicherAsync(async () =>
        {
            // Restore runs on a pool thread and returns the path of the new database, which is
            // used for the message and for Explorer.
            var ziel = await Task.Run(() => Datensicherung.WiederherstellenAsync(zip, dialog.FolderName));
            Ergebnis = $"Wiederhergestellt nach: {ziel}";
            Meldung.Info($"Die Sicherung wurde wiederhergestellt:\n{ziel}\n\n"
                + "Die bisherige Datenbank bleibt unverändert. Zum Arbeiten mit der wiederhergestellten Datenbank: „Andere Datenbank …“ → „Vorhandene Datenbank öffnen“.");
            // The /select switch opens Explorer with the restored path already selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{ziel}\"") { UseShellExecute = true });
        });
    }
}
