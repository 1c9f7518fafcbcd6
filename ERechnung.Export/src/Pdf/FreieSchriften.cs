/*
 * Implements PdfSharp's font resolver using Liberation TrueType files found in the system and user
 * font folders. The constructor indexes every `Liberation*.ttf` by its file stem and fails if it
 * finds none. `ResolveTypeface` maps a family name and style to a stem such as
 * "LiberationSans-Bold". `GetFont` later receives that stem and returns the file's bytes.
 */
using PdfSharp.Fonts;

namespace ERechnung.Export.Pdf;

/// <summary>
/// Bezieht die Liberation-Schriften aus den Schriftordnern des Betriebssystems und bildet gängige
/// Schriftnamen auf sie ab.
/// </summary>
internal sealed class FreieSchriften : IFontResolver
{
    /// <summary>Schriftordner: System- und Nutzerverzeichnis.</summary>
    private static readonly string[] Ordner =
    [
        "/usr/share/fonts", "/usr/local/share/fonts",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")
    ];

    /// <summary>Gängige Schriftarten und ihr Liberation-Ersatz; alles übrige fällt auf Liberation
    /// Sans zurück.</summary>
    private static readonly Dictionary<string, string> Ersatz =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "LiberationSans",       ["Helvetica"] = "LiberationSans",
            ["Segoe UI"] = "LiberationSans",    ["Calibri"] = "LiberationSans",
            ["Verdana"] = "LiberationSans",     ["Tahoma"] = "LiberationSans",
            ["Times New Roman"] = "LiberationSerif", ["Times"] = "LiberationSerif",
            ["Georgia"] = "LiberationSerif",    ["Cambria"] = "LiberationSerif",
            ["Courier New"] = "LiberationMono", ["Courier"] = "LiberationMono",
            ["Consolas"] = "LiberationMono"
        };

    /// <summary>
    /// Keys are file stems compared without case, for example "LiberationSerif-Italic"; values are
    /// full paths.
    /// </summary>
    private readonly Dictionary<string, string> _dateien;

    public FreieSchriften()
    {
        _dateien = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // `TryAdd` keeps the first file found for a stem, so a duplicate in a later folder or
        // subfolder is ignored.
        foreach (var ordner in Ordner.Where(Directory.Exists))
            foreach (var datei in Directory.EnumerateFiles(ordner, "Liberation*.ttf", SearchOption.AllDirectories))
                _dateien.TryAdd(Path.GetFileNameWithoutExtension(datei), datei);
        // Failing here stops the resolver from being built with no fonts at all.
        if (_dateien.Count == 0)
            throw new InvalidOperationException(
                "Keine Liberation-Schriften gefunden (unter Linux: Paket fonts-liberation installieren).");
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Unknown families, after trimming, fall back to "LiberationSans".
        var familie = Ersatz.GetValueOrDefault(familyName.Trim(), "LiberationSans");
        var schnitt = (isBold, isItalic) switch
        {
            (true, true) => "BoldItalic",
            (true, false) => "Bold",
            (false, true) => "Italic",
            _ => "Regular"
        };
        // Arial in bold italic gives "LiberationSans-BoldItalic".
        var gewünscht = $"{familie}-{schnitt}";
        // If that face is missing, the Regular face is used with the bold and italic flags, which
        // tells PdfSharp to simulate them.
        return _dateien.ContainsKey(gewünscht)
            ? new FontResolverInfo(gewünscht)
            : new FontResolverInfo(familie + "-Regular", isBold, isItalic);
    }

    /// <summary>
    /// Unknown face names return null, and each call reads the file from disk again.
    /// </summary>
    public byte[]? GetFont(string faceName)
        => _dateien.TryGetValue(faceName, out var datei) ? File.ReadAllBytes(datei) : null;
}
