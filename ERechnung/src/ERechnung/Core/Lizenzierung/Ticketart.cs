/*
 * Support ticket kinds, serialized to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace ERechnung.Core.Lizenzierung;

[JsonConverter(typeof(JsonStringEnumConverter<Ticketart>))]
public enum Ticketart
{
    Fehler = 0,
    Wunsch = 1,
    Frage = 2,
}
