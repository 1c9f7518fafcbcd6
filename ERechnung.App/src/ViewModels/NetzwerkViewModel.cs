/*
 * Backs the network page: LadenAsync reads the stored port, the running state and the certificate
 * fingerprint from Netzsteuerung, then starts a timer that refreshes the list of connected
 * sessions every five seconds. Commands switch the service on or off and create a firewall rule.
 * After each switch, Aktiv and the status text are taken from Netzsteuerung.Laeuft.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.App.Infrastruktur;
using ERechnung.Server;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;

namespace ERechnung.App.ViewModels;

/// <summary>
/// Netzwerk: den Dienst ein- und ausschalten. Läuft der Dienst, verbinden sich andere Arbeitsplätze im
/// Netzwerk mit diesem Rechner und arbeiten mit derselben Datenbank.
/// </summary>
public partial class NetzwerkViewModel : ObservableObject, ISeite
{
    private readonly Netzsteuerung _netz;
    /// <summary>
    /// DispatcherTimer raises Tick on the UI thread, so the handler may change Clients directly.
    /// The timer only starts in LadenAsync.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromSeconds(5) };
    public ObservableCollection<Sitzunginfo> Clients { get; } = [];

    [ObservableProperty] private bool _aktiv;
    [ObservableProperty] private string _port;
    [ObservableProperty] private string _fingerabdruck;
    [ObservableProperty] private string _status;
    public string Hostname { get; } = Environment.MachineName;
    /// <summary>
    /// Computed once at construction; if no address is found, the joined string is empty and the
    /// placeholder text is shown.
    /// </summary>
    public string Adressen { get; } = string.Join(", ", Zertifikat.Adressen()) is { Length: > 0 } a
                                         ? a : "(keine Netzwerkverbindung)";

    public NetzwerkViewModel(Netzsteuerung netz)
    {
        // Default shown until LadenAsync replaces it with the stored port.
        _port = Anwendung.Netz.Rpc.StandardPort.ToString();
        _fingerabdruck = "";
        _status = "";
        _netz = netz;
        _timer.Tick += (_, _) => ClientsAktualisieren();
    }

    public async Task LadenAsync()
    {
        (string _, int port) = await _netz.EinstellungAsync();
        Port = port.ToString();
        Aktiv = _netz.Laeuft;
        Fingerabdruck = await _netz.FingerabdruckAsync();
        StatusSetzen();
        ClientsAktualisieren();
        _timer.Start();
    }

    private void StatusSetzen()
    {
        // When Laeuft is true, Dienst is expected to be non-null; the text uses the port the
        // service actually runs on.
        Status = _netz.Laeuft
            ? $"Der Dienst läuft – Arbeitsplätze verbinden sich mit „{Hostname}“ (oder {Adressen}), Port {_netz.Dienst!.Port}."
            : "Der Dienst ist ausgeschaltet – nur dieser Rechner arbeitet mit der Datenbank.";
    }

    private void ClientsAktualisieren()
    {
        Clients.Clear();
        // Without a service instance, the list is just emptied.
        foreach (Sitzunginfo info in _netz.Dienst?.Sitzungen ?? [])
            Clients.Add(info);
    }

    [RelayCommand]
    private async Task EinschaltenAsync()
    {
        // Port is the edited text, so input such as "80a" stops here with a message.
        if (!int.TryParse(Port, out int port))
        {
            Meldung.Info("Bitte einen gültigen Port angeben."); return;
        }

        // Aktiv is read back from Laeuft rather than set to true, so it shows whatever state the
        // start left.
        await Meldung.SicherAsync(() => _netz.EinschaltenAsync(port));
        Aktiv = _netz.Laeuft;
        StatusSetzen();
    }

    [RelayCommand]
    private async Task AusschaltenAsync()
    {
        // Asks only when sessions are connected; if Dienst is null, the comparison is false and it
        // switches off without asking.
        if (_netz.Dienst?.Sitzungen.Count > 0 && !Meldung.Frage(
                "Es sind Arbeitsplätze verbunden. Beim Ausschalten werden deren Sitzungen beendet. Trotzdem ausschalten?"))
            return;

        await _netz.AusschaltenAsync(true);
        Aktiv = false;
        StatusSetzen();
        // Refreshes at once so ended sessions vanish without waiting for the next tick.
        ClientsAktualisieren();
    }

    [RelayCommand]
    private void FirewallRegel()
    {
        // Unlike EinschaltenAsync, an invalid port is ignored silently.
        if (!int.TryParse(Port, out int port)) return;
        try
        {
            Netzsteuerung.FirewallRegelAnlegen(port);
            Meldung.Info($"Die Firewall-Regel für Port {port} (Domänen- und private Netzwerke) wurde angelegt.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Only Win32Exception is handled here; other exceptions propagate.
            Meldung.Info(
                $"Die Firewall-Regel wurde nicht angelegt (Administratorrechte abgelehnt). Alternativ in der Windows-Firewall " +
                $"eine eingehende Regel für TCP-Port {port} anlegen.");
        }
    }
}
