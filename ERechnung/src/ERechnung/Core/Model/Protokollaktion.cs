namespace ERechnung.Core.Model;

/// <summary>§146 AO-Grundsatz: Jede Änderung wird mit Änderungsdatum protokolliert.</summary>
public enum Protokollaktion
{
    Angelegt,
    Geaendert,
    Geloescht,
    Deaktiviert,
    Festgeschrieben,
    Versendet,
    Storniert,
    Bezahlt,
    Exportiert,
    Angemeldet,
    Importiert,
    Geprueft,
}
