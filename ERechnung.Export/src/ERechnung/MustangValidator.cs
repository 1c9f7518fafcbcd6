/*
 * Validates a finished invoice file by starting a Java runtime with the configured jar as a child
 * process. The combined output is searched with regular expressions for a status and for error and
 * warning texts. The constructor only stores the two paths, and each PruefeAsync call starts its
 * own process.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace ERechnung.Export.ERechnung;

/// <summary>Prüft E-Rechnungen über ein externes Java-Programm, das als Unterprozess
/// gestartet wird.</summary>
public sealed partial class MustangValidator : IExternerValidator
{
    /// <summary>
    /// Takes the status attribute of the first summary element in the report.
    /// </summary>
    [GeneratedRegex("<summary\\s+status=\"(\\w+)\"")]
    private static partial Regex Status();

    /// <summary>
    /// The backreference makes the closing tag match the opening one, and Singleline lets a message
    /// span several lines; group 2 is the message text.
    /// </summary>
    [GeneratedRegex("<(error|warning)[^>]*>(.*?)</\\1>", RegexOptions.Singleline)]
    private static partial Regex Meldung();

    private readonly string javaPfad;
    private readonly string jarPfad;

    public MustangValidator(string javaPfad, string jarPfad)
    {
        this.javaPfad = javaPfad;
        this.jarPfad = jarPfad;
    }

    public async Task<Validierungsergebnis> PruefeAsync(string dateipfad,
        CancellationToken ct = default)
    {
        // Option und Wert werden als getrennte Argumente übergeben.
        var psi = new ProcessStartInfo(javaPfad)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each entry as its own argument, so paths containing spaces need no
        // quoting.
        foreach (string s in new[] { "-jar", jarPfad, "--action", "validate",
                                     "--source", dateipfad, "--no-notices" })
            psi.ArgumentList.Add(s);

        using Process p = Process.Start(psi)
            ?? throw new InvalidOperationException("Validator konnte nicht gestartet werden.");

        Task<string> ausgabeTask = p.StandardOutput.ReadToEndAsync(ct);
        Task<string> fehlerTask  = p.StandardError.ReadToEndAsync(ct);
        string ausgabe    = await ausgabeTask;
        string fehlerTxt  = await fehlerTask;
        await p.WaitForExitAsync(ct);

        // Standard output and standard error are joined, so status and messages are found in
        // either stream.
        string bericht = ausgabe + fehlerTxt;
        Match status = Status().Match(bericht);
        List<string> meldungen = Meldung().Matches(bericht)
            .Select(x => x.Groups[2].Value.Trim())
            .ToList();

        // The file counts as valid only if a summary with exactly "valid" was found; the process
        // exit code is not consulted.
        return new Validierungsergebnis(
            Gueltig: status.Success && status.Groups[1].Value == "valid",
            Bericht: bericht,
            Meldungen: meldungen);
    }
}
