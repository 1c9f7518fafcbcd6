using System;
using System.Text.Json;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung.Netz;

/// <summary>
/// Erste Nachricht nach Verbindungsaufbau: Serverinformationen.
/// </summary>
public sealed record Serverinfo(int Protokollversion, string Programmversion, string Name);

/// <summary>
/// Anmeldeanfrage des Clients.
/// </summary>
public sealed record Anmeldeanfrage(
    string Benutzer,
    string Passwort,
    string Client,
    int Protokollversion,
    string Programmversion);

/// <summary>
/// Antwort des Servers auf die Anmeldung.
/// </summary>
public sealed record Anmeldeantwort(string Token, Benutzer Benutzer, string Server);

/// <summary>
/// Ein Methodenaufruf.
/// </summary>
/// <param name="Methode">Name der Methode laut <see cref="Rpc.Methoden"/>.</param>
/// <param name="Typ">Ziel-Typ (nur bei generischen Methoden, <c>null</c> sonst).</param>
/// <param name="Argumente">Argumente als JSON-Elemente.</param>
public sealed record Aufruf(string Methode, string? Typ, JsonElement[] Argumente);

/// <summary>
/// Antwort auf einen Methodenaufruf oder Ereignis.
///   Antwort:    Ok=true,  Wert gesetzt (oder leer bei Funktionen ohne Rückgabe)
///   Pruefung:   Ok=false, Pruefung gesetzt: Fachliche Prüfmeldungen
///   DbFehler:   Ok=false, Fehlertyp="DbValidation" + Fehler-Liste
///   Zugriff:    Ok=false, Fehlertyp="Zugriff"      + Meldung
///   Fehler:     Ok=false, Fehlertyp="Anwendung"    + Meldung
///   Fehler:     Ok=false, Fehlertyp="Netzwerk"
///   Ereignis:   Ok=true, Wert=Nutzdaten (nur Server→Client, siehe <see cref="Netzwerk.Ereignistyp"/>)
/// </summary>
public sealed record Antwort(
    bool Ok,
    JsonElement? Wert = null,
    string? Fehlertyp = null,
    string? Meldung = null,
    System.Collections.Generic.List<string>? Fehler = null,
    System.Collections.Generic.List<Pruefmeldung>? Pruefung = null);

/// <summary>
/// Von der gesamten Netzwerkschicht geworfene Ausnahmen.
/// </summary>
public class NetzwerkException(string meldung, Exception? inner = null) : Exception(meldung, inner);

/// <summary>
/// Die Sitzung an der Hauptinstanz gilt nicht mehr (abgelaufen oder Hauptinstanz neu gestartet).
/// </summary>
public class SitzungAbgelaufenException() : NetzwerkException("Die Sitzung ist abgelaufen. Bitte neu anmelden.");
