namespace ERechnung.Core.Model;

/// <summary>Art der Buchung auf dem Debitorenkonto.</summary>
public enum Zahlungsart
{
    /// <summary>Tatsächlich eingegangenes Geld — reduziert die Offene Forderung.</summary>
    Zahlung,
    /// <summary>Skonto oder sonstiger Einbehalt.</summary>
    Einbehalt,
    /// <summary>Nicht zahlungswirksame Ausbuchung.</summary>
    Ausbuchung,
}
