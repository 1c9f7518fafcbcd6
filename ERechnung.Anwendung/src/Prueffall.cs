using System.Text.Json;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;
/// <summary>Ein Prüffall mit Nummer, Titel, Prüfung und den zugehörigen Dateien.</summary>
public sealed record Prueffall(string? Nr, string? Titel, string? Pruefung, IReadOnlyList<string> Dateien);
