using ERechnung.Core.Export;
using ERechnung.Core.Model;
using ERechnung.Data;

using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>Ein Exportauftrag.</summary>
/// <param name="Ziel">Die Schnittstelle, in deren Format exportiert wird.</param>
/// <param name="Von">Anfang des Zeitraums.</param>
/// <param name="Bis">Ende des Zeitraums.</param>
public sealed record Exportauftrag(Exportziel Ziel, DateOnly Von, DateOnly Bis)
{
	/// <summary>Auch bereits exportierte Rechnungen erneut erfassen (Nachlieferung).</summary>
	public bool BereitsExportierteEinbeziehen { get; init; }

	/// <summary>Fehlerhafte Belege von der Auswahl ausschließen.</summary>
	public bool FehlerhafteAuslassen { get; init; }

	/// <summary>Den Export für SIMBA im EXTF-Format ausgeben.</summary>
	public bool SimbaAlsExtf { get; init; }
}
