/*
 * Decides which roles may perform which actions and which permission saving each entity type
 * needs. Darf compares roles with >=, so it depends on the numeric order of Benutzerrolle; Pruefe
 * turns a refusal into a KeineBerechtigungException whose message uses the Bezeichnung texts.
 * ZumSchreiben matches only the type's simple name, and any type not listed needs Verwaltung.
 */
using System;
using ERechnung.Core.Model;

namespace ERechnung.Core.Sicherheit;

/// <summary>Wird ausgelöst, wenn die Rolle des Benutzers eine Aktion nicht erlaubt.</summary>
public class KeineBerechtigungException(string text) : UnauthorizedAccessException(text);

/// <summary>Rechte der Benutzerrollen.</summary>
public static class Rechte
{
    /// <summary>
    /// Lesen is open to every role; Verwaltung and any other unlisted Recht need exactly
    /// Administrator.
    /// </summary>
    public static bool Darf(Benutzerrolle rolle, Recht recht) => recht switch
    {
        Recht.Lesen => true,
        Recht.BelegeBearbeiten or Recht.Stammdaten => rolle >= Benutzerrolle.Sachbearbeitung,
        Recht.Buchhaltung => rolle >= Benutzerrolle.Buchhaltung,
        _ => rolle == Benutzerrolle.Administrator,
    };

    public static void Pruefe(Benutzerrolle rolle, Recht recht)
    {
        if (!Darf(rolle, recht))
            throw new KeineBerechtigungException(
                $"Für diese Aktion fehlt die Berechtigung „{Bezeichnung(recht)}“ (Ihre Rolle: {Bezeichnung(rolle)}).");
    }

    /// <summary>Welche Berechtigung wird zum Speichern eines Entitätstyps gebraucht?</summary>
    public static Recht ZumSchreiben(Type typ) => typ.Name switch
    {
        "Kunde" or "Ansprechpartner" or "Kundenanschrift" or "Artikel"
            or "Projekt" or "Textbaustein" => Recht.Stammdaten,
        "Zahlung" or "Steuersatz" or "Zahlungsbedingung" or "Bankkonto" => Recht.Buchhaltung,
        "Beleg" or "Belegposition" => Recht.BelegeBearbeiten,
        _ => Recht.Verwaltung,
    };

    /// <summary>
    /// Unlisted Recht values are labelled Verwaltung.
    /// </summary>
    public static string Bezeichnung(Recht r) => r switch
    {
        Recht.Lesen => "Lesen",
        Recht.BelegeBearbeiten => "Belege bearbeiten",
        Recht.Stammdaten => "Stammdaten pflegen",
        Recht.Buchhaltung => "Buchhaltung",
        _ => "Verwaltung",
    };

    /// <summary>
    /// Any role value not listed falls to Administrator, only as a label here.
    /// </summary>
    public static string Bezeichnung(Benutzerrolle r) => r switch
    {
        Benutzerrolle.NurLesen => "Nur lesen",
        Benutzerrolle.Sachbearbeitung => "Sachbearbeitung",
        Benutzerrolle.Buchhaltung => "Buchhaltung",
        _ => "Administrator",
    };
}
