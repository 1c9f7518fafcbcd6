/*
 * Runs an external Java validator as a child process on an invoice file and turns its text output
 * into a Validierungsergebnis. The constructor stores the Java executable and jar paths, and
 * PruefeAsync starts the process, captures both output streams, then reads the summary status and
 * the individual error and warning texts with two generated regular expressions.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ERechnung.Export.ERechnung;

/// <summary>
/// Prüft ein E-Rechnungs-XML mit dem externen Mustang-Validator (Java).
///
/// Aufruf:
/// <c>java -jar mustang-validator.jar --action validate --source &lt;datei&gt; --no-notices</c>
/// </summary>
public sealed partial class MustangValidator : IExternerValidator
{
    private readonly string _javaPfad;
    private readonly string _jarPfad;

    public MustangValidator(string javaPfad, string jarPfad)
    {
        _javaPfad = javaPfad;
        _jarPfad = jarPfad;
    }

    public async Task<Validierungsergebnis> PruefeAsync(string dateipfad, CancellationToken ct = default)
    {
        var info = new ProcessStartInfo(_javaPfad)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as a separate argument, so paths that contain spaces need
        // no quoting.
        foreach (var arg in new[] { "-jar", _jarPfad, "--action", "validate", "--source", dateipfad, "--no-notices" })
            info.ArgumentList.Add(arg);

        using var p = Process.Start(info)
            ?? throw new InvalidOperationException("Validator konnte nicht gestartet werden.");
        // Both streams are read at the same time before waiting for exit, so the child cannot
        // block on a full output pipe.
        var ausgabeLesen = p.StandardOutput.ReadToEndAsync(ct);
        var fehlerLesen = p.StandardError.ReadToEndAsync(ct);
        var ausgabe = await ausgabeLesen;
        var fehler = await fehlerLesen;
        await p.WaitForExitAsync(ct);

        var roh = ausgabe + fehler;
        var status = Status().Match(roh);
        var meldungen = Meldung().Matches(roh)
            .Select(m => m.Groups[2].Value.Trim()).ToList();
        // The result is valid only when a summary element exists and its status is exactly
        // "valid"; a missing summary counts as invalid.
        return new Validierungsergebnis(status.Success && status.Groups[1].Value == "valid",
            roh, meldungen);
    }

    [GeneratedRegex("<summary\\s+status=\"(\\w+)\"")]
    private static partial Regex Status();

    /// <summary>
    /// Group 2 holds the text between matching error or warning tags, and Singleline lets a message
    /// span several lines.
    /// </summary>
    [GeneratedRegex("<(error|warning)[^>]*>(.*?)</\\1>", RegexOptions.Singleline)]
    private static partial Regex Meldung();
}
