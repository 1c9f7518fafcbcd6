using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ERechnung.Core.Model;

namespace ERechnung.Anwendung.Netz;

/// <summary>
/// Der Fernzugriff einer weiteren Verkaufsstelle ohne eigene Datenbank.
///
/// <para>Ein Aufruf ist der Name einer Methode des Datenzugriffs und ihre Argumente als JSON. Der Name ist
/// ein Schlüssel mit Signatur: Methodenname <c>/</c> Anzahl der Parameter ohne das CancellationToken
/// (z.B. <c>ArtikelSuchenAsync/2</c>). Das erlaubt genau eine Überladung je Methodenname und Parameterzahl.</para>
/// </summary>
public static class Rpc
{
    /// <summary>Die Protokollversion.</summary>
    public const int Protokollversion = 1;

    public const int StandardPort = 5080;

    public const string Pfad = "/api/rpc";

    /// <summary>
    /// Der Protokoll-Schlüssel einer Methode: Methodenname, Schrägstrich und die Anzahl ihrer Parameter
    /// ohne CancellationToken.
    /// </summary>
    public static string Schluessel(MethodInfo m) =>
        (m.Name + '/' + m.GetParameters().Count(p => p.ParameterType != typeof(CancellationToken)));

    /// <summary>Der Ergebnistyp einer Methode, die einen Wert liefert (Task&lt;T>), sonst <c>null</c>.</summary>
    public static Type? Ergebnistyp(MethodInfo m) =>
        m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
            ? m.ReturnType.GetGenericArguments()[0] : null;

    public static string Programmversion =>
        typeof(Rpc).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Die JSON-Einstellungen des Protokolls: Web-Standard, Aufzählungen als Zeichenketten, Zyklen im
    /// Objektbaum werden ausgelassen, Felder werden mit übertragen.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },

        ReferenceHandler = ReferenceHandler.IgnoreCycles,

        IncludeFields = true,
        MaxDepth = 64,
    };

    /// <summary>Protokoll-Schlüssel (<see cref="Schluessel"/>) → Methode des Datenzugriffs.</summary>
    public static readonly IReadOnlyDictionary<string, MethodInfo> Methoden =
        typeof(IDatenzugriff).GetMethods()
            .Where(m => !m.IsSpecialName)
            .ToDictionary(Schluessel, m => m);

    /// <summary>Typname → Entitätsklassen-Typ, für alle nicht abstrakten Unterklassen von <see cref="Entitaet"/>.</summary>
    public static readonly IReadOnlyDictionary<string, Type> Entitaetstypen =
        typeof(Entitaet).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Entitaet)) && !t.IsAbstract)
            .ToDictionary(t => t.Name, t => t);
}
