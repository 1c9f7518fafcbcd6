namespace ERechnung.Core.Model;

using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Wiederkehrende Rechnung / Dauerauftrag mit Intervall, Laufzeit und
/// Positionen.
/// </summary>
public class Abo : Entitaet
{
    public int KundeId { get; set; }
    public Kunde? Kunde { get; set; }

    /// <summary>Bezeichnung des Abos.</summary>
    public string Bezeichnung { get; set; } = "";

    public Abointervall Intervall { get; set; } = Abointervall.Monatlich;

    /// <summary>Anfang der ersten Periode.</summary>
    public DateOnly Beginn { get; set; }

    /// <summary>Datum der nächsten zu erzeugenden Rechnung.</summary>
    public DateOnly NaechsteRechnungAm { get; set; }

    public Abolaufzeit Laufzeit { get; set; }
    public DateOnly? EndeAm { get; set; }
    public int? AnzahlRechnungen { get; set; }

    /// <summary>Kündigungsdatum; Perioden, die an oder nach diesem Tag beginnen, werden nicht mehr berechnet.</summary>
    public DateOnly? GekuendigtZum { get; set; }

    public bool Aktiv { get; set; } = true;

    /// <summary>Anzahl der bisher erzeugten Rechnungen.</summary>
    public int ErzeugteRechnungen { get; set; }

    public Abomodus Modus { get; set; }
    public string? Betreff { get; set; }
    public string? Kopftext { get; set; }
    public int? ZahlungsbedingungId { get; set; }

    /// <summary>Die Positionen, JSON-serialisiert.</summary>
    public string PositionenJson { get; set; } = "[]";

    [NotMapped, JsonIgnore]
    public List<Aboposition> Positionen
    {
        get => JsonSerializer.Deserialize<List<Aboposition>>(PositionenJson) ?? [];
        set => PositionenJson = JsonSerializer.Serialize(value);
    }

    /// <summary>Beginn der Periode <paramref name="n"/> (0 = erste Periode).</summary>
    public DateOnly Periodenbeginn(int n) => Beginn.AddMonths((int)Intervall * n);

    public (DateOnly Beginn, DateOnly Ende) Zeitraum(int n) =>
        (Periodenbeginn(n), Periodenbeginn(n + 1).AddDays(-1));

    /// <summary>
    /// Ob Periode <paramref name="n"/> noch zu berechnen ist — nach Aktivität,
    /// Kündigung und Laufzeit.
    /// </summary>
    public bool Berechnen(int n)
    {
        var beginn = Periodenbeginn(n);

        if (!Aktiv || GekuendigtZum is { } gekuendigt && beginn >= gekuendigt)
            return false;

        return Laufzeit switch
        {
            Abolaufzeit.BisDatum => EndeAm is { } ende && beginn <= ende,
            Abolaufzeit.AnzahlRechnungen => AnzahlRechnungen is { } anzahl && n < anzahl,
            _ => true
        };
    }
}

/// <summary>Rechnungsposition eines <see cref="Abo"/>.</summary>
public sealed class Aboposition
{
    public string Bezeichnung { get; set; } = "";
    public decimal Menge { get; set; } = 1m;
    public string Einheit { get; set; } = "MON";   // UN/ECE Rec 20: Monat
    public int? ArtikelId { get; set; }
    public string? Artikelnummer { get; set; }
    public string? Langtext { get; set; }
    public decimal EinzelpreisNetto { get; set; }
    public int? SteuersatzId { get; set; }
}
