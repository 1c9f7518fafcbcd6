using System;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Ein Eintrag der Exportart-Auswahlliste.
/// </summary>
public sealed record Exportart(
    string Text,
    Exportziel Ziel,
    bool SimbaAlsExtf,
    string Beschreibung);

/// <summary>
/// Ein Eintrag der Schnellauswahl der Zeitraumauswahl. Berechnet das
/// erste/letzte Datum zu einem Bezugstag.
/// </summary>
public sealed record Zeitraumwahl(
    string Text,
    Func<DateOnly, (DateOnly Von, DateOnly Bis)> Berechne);
