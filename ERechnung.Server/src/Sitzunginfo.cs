namespace ERechnung.Server;

/// <summary>Eine angemeldete Arbeitsplatz-Sitzung, für die Anzeige im Server-Hauptfenster.</summary>
public sealed record Sitzunginfo(string Benutzer, string Rolle, string Client, string Adresse,
    DateTime Angemeldet, DateTime LetzteAktivitaet, int Aufrufe);
