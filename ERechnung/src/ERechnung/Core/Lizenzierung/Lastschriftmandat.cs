using System.Text.Json.Serialization;
using ERechnung.Core.Model;

namespace ERechnung.Core.Lizenzierung;

public enum Modultyp { Public, Custom, Privat }

/// <summary>Anlass des Online-Abgleichs.</summary>
public enum Onlinegrund
{
    Keiner,
    /// <summary>An anderem Rechner aktiviert.</summary>
    AnderswoAktiviert,
    Gesperrt,
    AbgleichFehlt,
}

/// <summary>Rückgabe-Code des Online-Abgleichs.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Abgleichstatus>))]
public enum Abgleichstatus
{
    Probe,
    Aktiviert,
    AnderswoAktiviert,
    Gesperrt,
    /// <summary>Nicht (mehr) bekannt.</summary>
    Unbekannt,
    Freigegeben,
}
