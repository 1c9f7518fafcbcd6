using System.IO;
using System.Windows;
using ERechnung.Anwendung;
using ERechnung.Mail;

namespace ERechnung.App.Infrastruktur;

/// <summary>Meldungen an den Benutzer – auf deutsch, knapp und durchgehend in diesem Ton.</summary>
public static class Meldung
{
    /// <summary>Zeigt eine Fehlermeldung. Bekannte Fälle (Eingabefehler, abgelehnte Prüfung)
    /// werden als das gezeigt, was sie sind, alles andere mit dem Text der Ausnahme.</summary>
    public static void Fehler(Exception ex)
    {
        string text = ex switch
        {
            EingabeFehlerException eingabe =>
                "Bitte prüfen:\n\n• " + string.Join("\n• ", eingabe.Fehler),

            ERechnung.Anwendung.PruefungFehlgeschlagenException pruef =>
                "Der Beleg kann so nicht festgeschrieben werden:\n\n• "
                + string.Join("\n• ", pruef.Meldungen
                    .Where(m => m.Schwere == ERechnung.Core.Berechnung.Schwere.Fehler).Select(m => m.Text)),

            AggregateException { InnerException: { } innen } =>
                // Bei Tasks landen Ausnahmen oft in einer Sammlung – das eigentlich
                // Beschriebene steckt im Inneren.
                innen.Message,
            _ => ex.Message,
        };

        var bild = ex is ERechnung.Core.Sicherheit.KeineBerechtigungException
            ? MessageBoxImage.Warning : MessageBoxImage.Error;

        Window? fenster = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? (Application.Current?.MainWindow is { IsVisible: true } hauptwindow ? hauptwindow : null);
        if (fenster is null)
            MessageBox.Show(text, "OBVOLIN-Kontor", MessageBoxButton.OK, bild);
        else
            MessageBox.Show(fenster, text, "OBVOLIN-Kontor", MessageBoxButton.OK, bild);
    }

    public static void Info(string text) =>
        MessageBox.Show(text, "OBVOLIN-Kontor", MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Frage(string text) =>
        MessageBox.Show(text, "OBVOLIN-Kontor", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
        == MessageBoxResult.Yes;

    /// <summary>Führt eine Aktion aus und zeigt Fehler in der Meldung statt sie zu verschlucken.</summary>
    public static async Task<bool> SicherAsync(Func<Task> aktion)
    {
        try
        {
            await aktion();
            return true;
        }
        catch (Exception ex)
        {
            Fehler(ex);
            return false;
        }
    }
}

/// <summary>Ein einziger Hinweis auf Datenübertragung, beim ersten Start.</summary>
public static class Datenschutzhinweis
{
    private static string Merkstelle =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBVOLIN-Kontor", "online-hinweis-gezeigt.txt");

    public static void EinmalZeigen()
    {
        if (Onlinelizenz.Standard is null || File.Exists(Merkstelle)) return;
        Meldung.Info("OBVOLIN-Kontor prüft die Lizenz bzw. die Beta regelmäßig online " +
                     "(beim Start, höchstens einmal täglich).\n\nÜbertragen werden nur: eine Installationskennung " +
                     "(Hashwert aus Merkmalen des Rechners), die Lizenznummer (falls eingespielt) und die " +
                     "Programmversion. Rechnungen, Kunden, Beträge und Firmendaten werden nicht übertragen.\n\n" +
                     "Ohne Internet läuft das Programm weiter – mit Lizenz bis zu 7 Tage seit dem letzten " +
                     "Abgleich. Einzelheiten: Info → Datenschutz.");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Merkstelle)!);
            File.WriteAllText(Merkstelle, DateTime.Now.ToString("O"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
