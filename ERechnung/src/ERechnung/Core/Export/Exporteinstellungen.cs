/*
 * Immutable export settings whose init-only properties carry defaults, so an instance created with
 * an empty initializer already names the folder and stack "Ausgangsrechnungen" and turns on the
 * filing structure, account assignment and document images.
 */
using System.Text.Json.Serialization;
using ERechnung.Core.Model;

namespace ERechnung.Core.Export;

/// <summary>
/// Schalter für den Export der Ausgangsrechnungen.
/// </summary>
public sealed record Exporteinstellungen
{
    /// <summary>Ausgabeordner.</summary>
    public string Exportordner { get; init; } = "";

    /// <summary>
    /// Defaults to empty, like Exportordner.
    /// </summary>
    public string SimbaExportordner { get; init; } = "";

    /// <summary>Bezeichnung des Ausgabeordners.</summary>
    public string Ordnerbezeichnung { get; init; } = "Ausgangsrechnungen";

    public bool Ablagestruktur { get; init; } = true;

    /// <summary>
    /// Stays at the enum's zero value unless it is set.
    /// </summary>
    public Zeilenbildung Zeilenbildung { get; init; }

    public Buchungstextquelle Buchungstext { get; init; }

    public bool KontierungMitliefern { get; init; } = true;

    /// <summary>
    /// Stays false unless it is set.
    /// </summary>
    public bool ZahlungsauftragFalse { get; init; }

    public bool BelegbilderMitliefern { get; init; } = true;

    public string Stapelbezeichnung { get; init; } = "Ausgangsrechnungen";

    /// <summary>Stapel anschließend festschreiben.</summary>
    public bool StapelFestschreiben { get; init; }

    /// <summary>
    /// Has the same default text as Ordnerbezeichnung and Stapelbezeichnung.
    /// </summary>
    public string Diktatkuerzel { get; init; } = "Ausgangsrechnungen";
}
