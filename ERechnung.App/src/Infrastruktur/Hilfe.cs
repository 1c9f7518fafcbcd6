using System.Diagnostics;
using System.IO;
using ERechnung.App.ViewModels;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Öffnet das Benutzerhandbuch (HTML-Datei) an der jeweils passenden Stelle. Der
/// Abschnitt wird anhand der gerade gezeigten Ansicht gewählt; die Datei selbst wird
/// mit dem Standardprogramm des Systems geöffnet (der Browser).
/// </summary>
public static class Hilfe
{
    /// <summary>Pfad der Handbuch-Datei neben dem Programm.</summary>
    public static string Handbuch => Path.Combine(AppContext.BaseDirectory, "Dokumentation", "Benutzerhandbuch.html");

    /// <summary>Anker im Handbuch zur gerade gezeigten Ansicht.</summary>
    public static string Abschnitt(object? seite) => seite switch
    {
        BelegeViewModel or BelegEditorViewModel => "belege",
        OffenePostenViewModel or MahnwesenViewModel => "zahlungen",
        ExportViewModel => "datev",
        ProjekteViewModel => "projekte",
        AboViewModel => "abo",
        DienstViewModel => "dienst",
        FormulareViewModel => "designer",
        EmailViewModel => "email",
        BenutzerViewModel => "benutzer",
        NetzwerkViewModel => "netzwerk",
        DatensicherungViewModel => "sicherung",
        NummernkreiseViewModel or SteuersaetzeViewModel => "nummernkreise",
        TextbausteineViewModel or ZahlungsbedingungenViewModel => "texte",
        FirmaViewModel or BankkontenViewModel => "firma",
        KundenViewModel => "kunden",
        ArtikelViewModel => "artikel",
        LizenzViewModel => "lizenz",
        InfoViewModel => "start",
        null => "erste-schritte",
        _ => "stammdaten",
    };

    public static void Oeffnen(string abschnitt)
    {
        if (!File.Exists(Handbuch))
        {
            Meldung.Info("Das Benutzerhandbuch wurde nicht gefunden (Ordner „Dokumentation“ neben dem Programm).");
            return;
        }
        // Anker im Pfad (Dateiadresse mit „#“), damit der Browser direkt dorthin springt.
        var adresse = new Uri(Handbuch).AbsoluteUri + "#" + abschnitt;
        // Über eine kleine Weiterleitungsseite öffnen, weil nicht jeder Browser einen
        // Anker in einem mit dem Programm gestarteten Prozess zuverlässig anspringt.
        var zwischen = Path.Combine(Path.GetTempPath(), "OBVOLIN-Kontor", "hilfe.html");
        Directory.CreateDirectory(Path.GetDirectoryName(zwischen)!);
        File.WriteAllText(zwischen,
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
            $"<meta http-equiv=\"refresh\" content=\"0;url={adresse}\"><title>Hilfe</title></head>" +
            $"<body><a href=\"{adresse}\">Benutzerhandbuch öffnen</a></body></html>");
        try { Process.Start(new ProcessStartInfo(zwischen) { UseShellExecute = true }); }
        catch (Exception ex) { Meldung.Fehler(ex); }
    }
}
