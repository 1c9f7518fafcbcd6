using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ERechnung.Server;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Einrichten und Entfernen des Windows-Dienstes aus dem laufenden Programm heraus. Das
/// Programm selbst läuft ohne Administratorrechte; die Arbeit am Dienst wird daher in einem
/// erhöhten zweiten Programmstart erledigt (Windows fragt nach Administratorrechten).
/// </summary>
internal static class Dienststeuerung
{
    /// <summary>Erhöhten Programmstart ausführen und auf das Ergebnis warten.
    /// Gibt zurück, ob er erfolgreich war; sonst wird eine Meldung gezeigt.</summary>
    public static bool Erhoeht(string argumente)
    {
        try
        {
            var hilfe = new ProcessStartInfo(Environment.ProcessPath!, argumente)
            {
                UseShellExecute = true, Verb = "runas"
            };
            using var hilfsprozess = Process.Start(hilfe)!;
            hilfsprozess.WaitForExit();
            if (hilfsprozess.ExitCode == 0) return true;
            Meldung.Info("Der Dienst konnte nicht eingerichtet bzw. entfernt werden (siehe vorherige Meldung).");
            return false;
        }
        catch (Win32Exception)
        {
            Meldung.Info("Ohne Administratorrechte lässt sich der Dienst nicht einrichten bzw. entfernen.");
            return false;
        }
    }

    /// <summary>Den Dienst entfernen und den Betrieb ohne Dienst vorbereiten.</summary>
    public static string? Entfernen(StartKonfig start)
    {
        if (!Meldung.Frage(
                "Den Windows-Dienst entfernen und wieder ohne Dienst arbeiten?\n\n" +
                "Die Datenbank bleibt erhalten und wird danach direkt von diesem Programm geöffnet. " +
                "Die Arbeitsplätze können dann nur arbeiten, solange dieses Programm geöffnet ist. " +
                "Windows fragt nach Administratorrechten."))
            return null;

        var konfiguration = Dienstkonfiguration.Laden();
        if (!Erhoeht(
            $"--dienst-entfernen \"{Environment.UserDomainName}\\{Environment.UserName}\""))
            return null;

        var datenbank = konfiguration?.Datenbank is { } pfad && File.Exists(pfad) ? pfad : null;
        if (datenbank != null) start.DatenbankMerken(datenbank);
        start.NetzwerkZuletzt = false;
        start.Speichern();
        return datenbank ?? "";
    }
}
