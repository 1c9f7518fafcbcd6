using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Infrastruktur;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Info-Seite: Programmversion, die verwendeten Bausteine aus der eingebetteten Datei
/// credits.json mit Auswahl sowie zwei Befehle zum Öffnen der Hinweis- und Rechtstexte
/// aus dem Programmordner.
/// </summary>
public partial class InfoViewModel : ObservableObject
{
    /// <summary>Version aus der Anwendung.</summary>
    public string Version { get; }

    /// <summary>Die einzelnen Bausteine aus der credits.json.</summary>
    public IReadOnlyList<CreditEintrag> Credits { get; }

    [ObservableProperty] private CreditEintrag _auswahl;

    public InfoViewModel()
    {
        Version = Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "";

        using var stream = typeof(InfoViewModel).Assembly.GetManifestResourceStream("credits.json");
        Credits = stream != null
            ? JsonSerializer.Deserialize<List<CreditEintrag>>(stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []
            : [];
        Auswahl = Credits.FirstOrDefault();
    }

    [RelayCommand]
    private static void HinweisdateiOeffnen() => Oeffnen("THIRD-PARTY-NOTICES.txt");

    /// <summary>Öffnet bei jedem Rechtstext die jeweils eigene Datei.</summary>
    [RelayCommand]
    private static void RechtstextOeffnen(string datei) => Oeffnen(Path.Combine("Rechtliches", datei));

    private static void Oeffnen(string relativ)
    {
        var pfad = Path.Combine(AppContext.BaseDirectory, relativ);
        if (!File.Exists(pfad)) { Meldung.Info($"Die Datei „{relativ}“ wurde im Programmordner nicht gefunden."); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { System.Diagnostics.Process.Start("notepad.exe", $"\"{pfad}\""); }
    }
}
