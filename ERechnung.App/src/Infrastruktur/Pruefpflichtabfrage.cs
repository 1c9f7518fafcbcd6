using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.Core.Sicherheit;

namespace ERechnung.App.Infrastruktur;

internal static class Pruefpflichtabfrage
{
    /// <summary>
    /// Stellt sicher, dass der Admin Prüfpflicht und Haftung bestätigt hat –
    /// je Datenbank: Steht in der Datenbank kein Eintrag, wird ein vorhandener
    /// Setup-Nachweis übernommen. Andernfalls fragt das Programm – und ohne
    /// Zustimmung geht es nicht weiter. False: der Admin muss abgemeldet werden.
    /// </summary>
    public static async Task<bool> SicherstellenAsync(IDatenzugriff daten)
    {
        if (!Rechte.Darf(daten.Benutzer.Rolle, Recht.Verwaltung))
        {
            return true;
        }
        var pruefwert = Pruefpflicht.Pruefwert;
        try
        {
            if (await daten.PruefpflichtAsync(pruefwert) is not null)
            {
                return true;
            }
            var nachweis = Pruefpflicht.SetupnachweisLesen(pruefwert);
            if (nachweis is not null)
            {
                await daten.PruefpflichtBestaetigenAsync(pruefwert, nachweis.Beschreibung);
                return true;
            }
        }
        catch (Exception ex)
        {
            Fehlerprotokoll.Schreiben(ex);
            Meldung.Fehler(ex);
            return false;
        }
        var ok = new PruefpflichtFenster().ShowDialog() == true;
        if (!ok)
        {
            Meldung.Info("Ohne Bestätigung der Hinweise zu Prüfpflicht und Haftung kann "
                + "ein Administrator mit dieser Datenbank nicht arbeiten. Sie werden abgemeldet.");
            return false;
        }
        return await Meldung.SicherAsync(
            () => daten.PruefpflichtBestaetigenAsync(pruefwert, "im Programm"));
    }
}
