namespace ERechnung.Core;

/// <summary>
/// Kennzeichnung des Produkts. Der Name wird nur hier festgelegt; alle anderen Stellen
/// lesen ihn von hier. Der frühere Datenordner bleibt in <see cref="AlterOrdner"/> erhalten,
/// damit der Bestand auffindbar bleibt.
/// </summary>
public static class Produkt
{
    /// <summary>Anzeigename, etwa im Fenstertitel und auf dem Startbildschirm.</summary>
    public const string Name = "AVO-Kontor";

    /// <summary>Kennung für technische Fälle: Einstellungsschlüssel, Eigenschaften, Hinweise.</summary>
    public const string Kennung = "avo-kontor";

    /// <summary>Untertitel unter dem Namen im Anmeldebildschirm.</summary>
    public const string Untertitel = "Rechnungen · E-Rechnung · Buchhaltung";

    /// <summary>Name des Unterordners unter %LOCALAPPDATA%.</summary>
    public const string Ordner = "AVO-Kontor";

    /// <summary>Früherer Name des Unterordners unter %LOCALAPPDATA%.</summary>
    public const string AlterOrdner = "ERechnung";

    /// <summary>Standard-Dateiendung für die Datenbankdatei.</summary>
    public const string Dateiendung = ".avokontor";

    /// <summary>Vorherige Dateiendung, damit bestehende Datenbankdateien weiter geöffnet werden können.</summary>
    public const string AlteDateiendung = ".erechnung";

    /// <summary>
    /// Azure-Client-ID für Outlook. Bleibt leer, bis sie vergeben ist.
    /// </summary>
    public const string MicrosoftClientId = "";

    /// <summary>Google-Client-ID für Gmail. Siehe <see cref="MicrosoftClientId"/>.</summary>
    public const string GoogleClientId = "";

    /// <summary>Google Client Secret für Google-Anwendungen.</summary>
    public const string GoogleClientSecret = "";

    /// <summary>Öffentlicher Herstellerschlüssel zur Prüfung der Lizenzen.</summary>
    public const string HerstellerSchluessel =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMIZNeVrS7jmO1AH3HI7HGI+VQu8HSArtVf4z/7y1lIveZXcnDVxhUQ11"
        + "G3CiaMg/4XjzgxZacWxuiuP0EahIsg==";

    /// <summary>
    /// Dateifilter für den Datei-öffnen-/speichern-Dialog: neue und alte Endung gemeinsam,
    /// danach alle Dateien.
    /// </summary>
    public const string Dateifilter =
        "AVO-Kontor-Datenbank (*.avokontor; *.erechnung)|*.avokontor;*.erechnung|Alle Dateien (*.*)|*.*";

    /// <summary>
    /// Ende der Probezeit.
    /// </summary>
    public static readonly DateOnly Probeende = new(2027, 5, 31);
}
