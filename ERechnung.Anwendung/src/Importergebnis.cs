using ERechnung.Core.Model;
using ERechnung.Data;

using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;


/// <summary>Ergebnis eines CSV-Imports.</summary>
/// <param name="Neu">Anzahl neu angelegter Datensätze.</param>
/// <param name="Aktualisiert">Anzahl aktualisierter vorhandener Datensätze.</param>
public sealed record Importergebnis(int Neu, int Aktualisiert);
