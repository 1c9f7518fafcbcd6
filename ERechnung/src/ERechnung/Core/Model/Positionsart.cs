/*
 * Defines four position kinds with implicit values 0 through 3 in declaration order.
 */
namespace ERechnung.Core.Model;

/// <summary>Art einer Belegposition.</summary>
public enum Positionsart
{
    Leistung,
    Text,
    Zwischenueberschrift,
    Zwischensumme,
}
