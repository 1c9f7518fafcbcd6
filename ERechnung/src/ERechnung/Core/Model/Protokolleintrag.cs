/*
 * Records one logged change; the entity is named by Entitaet text and optional EntitaetId, not by
 * reference, and Id is long.
 */
namespace ERechnung.Core.Model;

/// <summary>Änderungsprotokoll: wer hat wann was geändert (GoBD-Belegsicherheit).</summary>
public class Protokolleintrag
{
    public long Id { get; set; }
    public DateTime Zeitpunkt { get; set; }
    public string Benutzer { get; set; } = "";
    public string Entitaet { get; set; } = "";
    public int? EntitaetId { get; set; }
    public Protokollaktion Aktion { get; set; }
    public string? Details { get; set; }
}
