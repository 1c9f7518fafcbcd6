using System.Text;

namespace ERechnung.Mail;

/// <summary>
/// Versand über das Mailprogramm des Nutzers (mailto:).
/// </summary>
/// <remarks>
/// Anhänge lassen sich per „mailto:“ nicht mitgeben. Deshalb werden sie vorher in einen Ablageordner
/// geschrieben, aus dem der Nutzer sie in die Mail übernehmen kann.
/// </remarks>
public static class Mailprogramm
{
    /// <summary>
    /// Größte Länge des mailto-Aufrufs; wird sie mit dem Text überschritten, wird der Text weggelassen.
    /// </summary>
    public const int MaxLinkLaenge = 2000;

    /// <summary>Baut den „mailto:“-Aufruf und sagt, ob der Text mit eingehängt wurde.</summary>
    public static (string Link, bool TextMitgegeben) MailtoLink(
        Nachricht n, int maxLaenge = MaxLinkLaenge)
    {
        static string Liste(IEnumerable<string> adressen) =>
            string.Join(",", adressen.Select(a => Uri.EscapeDataString(a.Trim())));

        string Bauen(bool mitText)
        {
            var teile = new List<string>();
            if (n.Cc.Count > 0) teile.Add("cc=" + Liste(n.Cc));
            if (n.Bcc.Count > 0) teile.Add("bcc=" + Liste(n.Bcc));
            if (!string.IsNullOrEmpty(n.Betreff)) teile.Add("subject=" + Uri.EscapeDataString(n.Betreff));
            if (mitText && !string.IsNullOrEmpty(n.Text))
                teile.Add("body=" + Uri.EscapeDataString(Zeilenumbrueche(n.Text)));

            return "mailto:" + Liste(n.An) + (teile.Count > 0 ? "?" + string.Join("&", teile) : "");
        }

        var link = Bauen(mitText: true);
        if (link.Length <= maxLaenge || string.IsNullOrEmpty(n.Text))
            return (link, true);

        // Der Text ist zu lang für die Adresszeile – dann ohne ihn öffnen.
        return (Bauen(mitText: false), false);
    }

    /// <summary>Vereinheitlicht die Zeilenumbrüche auf CRLF.</summary>
    public static string Zeilenumbrueche(string text) =>
        text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

    /// <summary>Ablageordner für den Versand im temporären Ordner.</summary>
    public static string Standardordner =>
        Path.Combine(Path.GetTempPath(), "OBVOLIN-Kontor", "Versand");

    /// <summary>
    /// Schreibt die Anhänge in einen eigenen Versandordner und liefert die vollständigen Pfade.
    /// </summary>
    public static IReadOnlyList<string> AnhaengeAblegen(
        IReadOnlyList<Anhang> anhaenge, string bezeichnung,
        string? basisordner = null, DateTime? jetzt = null)
    {
        var basis = basisordner ?? Standardordner;

        // Bei zwei Versänden derselben Rechnung in einer Sekunde bleiben die Ordner auseinander.
        var zeitmarke = (jetzt ?? DateTime.Now).ToString("yyyyMMdd-HHmmss");
        string zielordner;
        for (var i = 0; ; i++)
        {
            var name = Dateiname(bezeichnung, "Versand") + "_" + zeitmarke;
            if (i > 0) name += "-" + (i + 1);

            zielordner = Path.Combine(basis, name);
            if (!Directory.Exists(zielordner)) break;
        }

        Directory.CreateDirectory(zielordner);

        var pfade = new List<string>();
        var vergeben = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var anhang in anhaenge)
        {
            // Doppelte Namen würden einander überschreiben – dann bliebe einer auf der Strecke, obwohl die
            // Mail ihn trägt.
            var datei = Dateiname(anhang.Dateiname, "Anhang");
            var grund = Path.GetFileNameWithoutExtension(datei);
            var endung = Path.GetExtension(datei);
            for (var i = 2; !vergeben.Add(datei); i++) datei = $"{grund} ({i}){endung}";

            var pfad = Path.Combine(zielordner, datei);
            File.WriteAllBytes(pfad, anhang.Inhalt);
            pfade.Add(pfad);
        }

        return pfade;
    }

    /// <summary>
    /// Löscht Versandordner, die älter sind als <paramref name="alter"/> (Standard: 7 Tage), und liefert
    /// ihre Anzahl.
    /// </summary>
    public static int Aufraeumen(string? basisordner = null, TimeSpan? alter = null, DateTime? jetzt = null)
    {
        var basis = basisordner ?? Standardordner;
        if (!Directory.Exists(basis)) return 0;

        var grenze = (jetzt ?? DateTime.Now) - (alter ?? TimeSpan.FromDays(7));
        var geloescht = 0;
        foreach (var ordner in new DirectoryInfo(basis).EnumerateDirectories())
        {
            try
            {
                if (ordner.LastWriteTime >= grenze) continue;
                ordner.Delete(recursive: true);
                geloescht++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ein noch offener Anhang (das Mailprogramm hält die Datei) lässt sich nicht wegräumen; das
                // ist nicht schlimm, der Ordner bleibt einfach bis zum nächsten Durchgang stehen.
            }
        }

        return geloescht;
    }

    /// <summary>Macht aus einem Rechnungsnamen einen sicheren Dateinamen.</summary>
    public static string Dateiname(string name, string ersatz)
    {
        var ungueltig = Path.GetInvalidFileNameChars()
            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' })
            .ToHashSet();

        var sb = new StringBuilder();
        foreach (var c in name.Trim())
            sb.Append(ungueltig.Contains(c) || char.IsControl(c) ? '_' : c);

        var ergebnis = sb.ToString().Trim(' ', '.');
        return ergebnis.Length > 0 ? ergebnis : ersatz;
    }
}
