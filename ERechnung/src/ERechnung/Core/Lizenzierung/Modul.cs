/*
 * Defines the module record and a JSON converter for module id lists. On reading it accepts null,
 * strings and numbers from the old numbering: strings are trimmed and lowercased, and numbers go
 * through Lizenzmodul.AusAlterNummer. On writing it emits plain strings, so a list first read from
 * numbers is written back as string ids.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ERechnung.Core.Lizenzierung
{
    /// <summary>Ein bezahlbares Zusatzmodul.</summary>
    public sealed record Modul(string Kennung, string Name, string Inhalt, Modultyp Typ);

    /// <summary>
    /// Kennungsliste eines Modulkatalogs. Zeichenketten werden getrimmt und klein
    /// geschrieben; Zahlen aus der alten versionierten Zählung werden in Kennungen übersetzt.
    /// </summary>
    internal sealed class ModullisteKonverter : JsonConverter<IReadOnlyList<string>>
    {
        public override IReadOnlyList<string> Read(ref Utf8JsonReader reader,
            System.Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null becomes an empty list, not null.
            if (reader.TokenType == JsonTokenType.Null) return [];
            if (reader.TokenType != JsonTokenType.StartArray)
                throw new JsonException("Modulliste erwartet.");
            var kennungen = new List<string>();
            // The loop stops on EndArray and leaves the reader there. For example, [" Mahnwesen-OP
            // ", 3, 7] yields "mahnwesen-op", "projekte" and "modul-7".
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                kennungen.Add(reader.TokenType switch
                {
                    JsonTokenType.String => reader.GetString()!.Trim().ToLowerInvariant(),
                    JsonTokenType.Number => Lizenzmodul.AusAlterNummer(reader.GetInt32()),
                    _ => throw new JsonException("Ungültige Modulkennung."),
                });
            }
            return kennungen;
        }

        public override void Write(Utf8JsonWriter writer,
            IReadOnlyList<string> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            // Ids are written exactly as held, with no normalization on write.
            foreach (string k in value) writer.WriteStringValue(k);
            writer.WriteEndArray();
        }
    }
}
