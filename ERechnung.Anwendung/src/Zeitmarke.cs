using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ERechnung.Anwendung;

/// <summary>
/// Die Zeitmarke — der Abdruck, wann das Programm auf diesem Gerät zuletzt gelaufen ist.
///
/// <para>Die Marke liegt als Datei unter <c>%ProgramData%</c> und, wenn eingeschaltet, zusätzlich in der
/// Registrierung des Benutzers. Gilt beides, gewinnt der neuere Abdruck. Zugriffsfehler sind still: in einem
/// gesperrten Betrieb ist das der erwartbare Fall.</para>
/// <para>In der Marke steht der Zeitpunkt mit einem HMAC darüber, dessen Schlüssel an den Rechnernamen
/// gebunden ist; eine veränderte Marke gilt nicht.</para>
/// </summary>
public static class Zeitmarke
{
    /// <summary>Der Name der Datei im Ordner der Zeitmarke.</summary>
    const string Dateiname = "zeitmarke.dat";

    /// <summary>Der Name des Werts, unter dem die Registrierung die Marke führt.</summary>
    const string Registrierungswert = "Zeitmarke";

    static DateTime? _zuletztGeschrieben;

    /// <summary>Wo die Zeitmarke liegt; <c>null</c>: nirgends.</summary>
    public static string? Ordner { get; set; }

    /// <summary>Die Marke zusätzlich in der Registrierung halten?</summary>
    public static bool MitRegistry { get; set; }

    /// <summary>Beim Start: die Orte setzen, an denen die Marke liegt; ein zuvor gesetzter Ordner bleibt.</summary>
    public static void Einschalten()
    {
        Ordner ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBVOLIN-Kontor");
        MitRegistry = OperatingSystem.IsWindows();
    }

    /// <summary>
    /// Wann das Programm auf diesem Gerät zuletzt gelaufen ist — <c>null</c>, wenn nirgends ein gültiger
    /// Abdruck steht. Stehen zwei Abdrücke, gewinnt der <b>neuere</b>.
    /// </summary>
    public static DateTime? Lesen()
    {
        if (Ordner is null) return null;
        DateTime? aelteste = null;

        try
        {
            var datei = Path.Combine(Ordner, Dateiname);
            if (File.Exists(datei) && Entschluesseln(File.ReadAllText(datei)) is { } zeit)
                aelteste = zeit;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        if (MitRegistry && OperatingSystem.IsWindows())
        {
            try
            {
                using var schluessel = Registry.CurrentUser.OpenSubKey(Registrierungspfad);
                if (schluessel?.GetValue(Registrierungswert) is string wert && Entschluesseln(wert) is { } zeit
                    && (aelteste is null || zeit > aelteste))
                    aelteste = zeit;
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }

        return aelteste;
    }

    const string Registrierungspfad = "Software\\OBVOLIN-Kontor";

    /// <summary>
    /// Merkt den Zeitpunkt in Ordner und Registrierung. Liegt der zuletzt in diesem Lauf geschriebene Zeitpunkt
    /// weniger als zehn Minuten zurück, wird nicht geschrieben. Eine fehlgeschlagene Datei oder Registrierung
    /// ist kein Abbruch.
    /// </summary>
    public static void Merken(DateTime zeitpunkt)
    {
        if (Ordner is null) return;

        lock (Sperre)
        {
            if (_zuletztGeschrieben is { } zuletzt && zeitpunkt < zuletzt.AddMinutes(10)) return;
            // Der eigene Wert wird nur überschrieben, wenn nicht schon ein <i>späterer</i> Zeitstempel liegt.
            if (Lesen() is { } vorhandener && vorhandener >= zeitpunkt)
            {
            	_zuletztGeschrieben = vorhandener;
            	return;
            }
            var wert = Verschluesseln(zeitpunkt);
            try
            {
                Directory.CreateDirectory(Ordner);
                File.WriteAllText(Path.Combine(Ordner, Dateiname), wert);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            if (MitRegistry && OperatingSystem.IsWindows())
            {
                try
                {
                    using var schluessel = Registry.CurrentUser.CreateSubKey(Registrierungspfad);
                    schluessel.SetValue(Registrierungswert, wert);
                }
                catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
            }

            _zuletztGeschrieben = zeitpunkt;
        }
    }

    /// <summary>Vergisst den zuletzt geschriebenen Zeitpunkt: das nächste <see cref="Merken"/> schreibt wieder.</summary>
    public static void SitzungVergessen()
    {
        lock (Sperre) _zuletztGeschrieben = null;
    }

    static readonly Lock Sperre = new();

    // Im Zeitpunkt ist kein Geheimnis; die Signatur nur dagegen, dass ein „frischer Start“ einfach gesetzt wird.
    // An den Rechnernamen gebunden; die gleiche Datei am anderen Rechner ergibt einen anderen Schlüssel.
    static byte[] Schluessel => SHA256.HashData(Encoding.UTF8.GetBytes(
        "OBVOLIN-Kontor|Zeitmarke|v1|" + Environment.MachineName.ToUpperInvariant()));

    internal static string Verschluesseln(DateTime zeitpunkt)
    {
        var klartext = zeitpunkt.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var signatur = Convert.ToHexString(HMACSHA256.HashData(Schluessel, Encoding.ASCII.GetBytes(klartext)));
        return klartext + "|" + signatur;
    }

    internal static DateTime? Entschluesseln(string wert)
    {
        var teile = wert.Trim().Split('|');
        if (teile.Length != 2 || !long.TryParse(teile[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var ticks))
            return null;

        var erwartet = HMACSHA256.HashData(Schluessel, Encoding.ASCII.GetBytes(teile[0]));
        byte[] gesehen;
        try { gesehen = Convert.FromHexString(teile[1]); }
        catch (FormatException) { return null; }
        if (!CryptographicOperations.FixedTimeEquals(erwartet, gesehen)) return null;
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) return null;
        return new DateTime(ticks);
    }
}
