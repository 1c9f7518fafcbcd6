/*
 * Signs in to a Microsoft account in the system browser through MSAL and later fetches Microsoft
 * Graph access tokens silently for sending mail. Every public method builds a fresh client
 * application through Anwendung. The token cache hooks of that application load and store a
 * DPAPI-protected file, so a sign-in survives restarts and separate calls share state only through
 * CacheDatei. AnmeldenAsync and TokenAsync are serialized by the one-slot semaphore Sperre. MSAL
 * errors are rethrown as VersandFehlerException with readable text, with Fehlertext covering
 * service errors. AbmeldenAsync removes the cached accounts and deletes the cache file.
 */
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace ERechnung.Mail;

/// <summary>
/// Anmeldung mit einem Microsoft-Konto (Microsoft Graph) für den Mailversand.
/// </summary>
public static class MicrosoftAnmeldung
{
    /// <summary>Berechtigungsbereiche: Mails senden und das Konto identifizieren.</summary>
    public static readonly string[] Berechtigungen = ["https://graph.microsoft.com/Mail.Send", "https://graph.microsoft.com/User.Read"];

    /// <summary>Ob eine gültige Client-ID erfasst ist.</summary>
    public static bool IstEingerichtet(string clientId)
        => Guid.TryParse(clientId, out var g) && g != Guid.Empty;

    /// <summary>
    /// Creates a new application on each call, so its in-memory token cache starts empty and only
    /// the two hooks below connect it to tokens from earlier calls.
    /// </summary>
    private static IPublicClientApplication Anwendung(string clientId)
    {
        // A client ID that is not a GUID, or is the all-zero GUID, stops here before MSAL is
        // involved.
        if (!IstEingerichtet(clientId))
            throw new VersandFehlerException(
                "Für die Microsoft-Anmeldung fehlt die Anwendungs-ID (Client-ID) der App-Registrierung in Microsoft Entra ID.");

        // Uses the multi-tenant "common" authority, and a loopback redirect URI is set for the
        // browser flow.
        var app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)   // Geschäfts- und persönliche Konten
            .WithRedirectUri("http://localhost")
            .Build();

        // Token-Cache (verschlüsselt via DPAPI) damit die Anmeldung über Sitzungen hinweg gilt
        app.UserTokenCache.SetBeforeAccess(args =>
        {
            // Without a cache file the cache stays empty and the user has to sign in again.
            if (!File.Exists(CacheDatei)) return;
            // A file that cannot be decrypted, for example one written by another Windows user, is
            // ignored and treated like an empty cache; shouldClearExistingCache false merges the
            // file into what is already in memory.
            try
            {
                args.TokenCache.DeserializeMsalV3(ProtectedData.Unprotect(
                    File.ReadAllBytes(CacheDatei), Entropie, DataProtectionScope.CurrentUser), shouldClearExistingCache: false);
            }
            catch (CryptographicException) { }
        });
        // Writes only when MSAL reports a change, and creates the folder first because the first
        // write may happen before it exists.
        app.UserTokenCache.SetAfterAccess(args =>
        {
            if (!args.HasStateChanged) return;
            Directory.CreateDirectory(Path.GetDirectoryName(CacheDatei)!);
            // Protects with CurrentUser scope, unlike Geheimnis, which uses LocalMachine, so only
            // the same Windows user can read this cache.
            File.WriteAllBytes(CacheDatei, ProtectedData.Protect(
                args.TokenCache.SerializeMsalV3(), Entropie, DataProtectionScope.CurrentUser));
        });
        return app;
    }

    /// <summary>
    /// Meldet per Browser an; liefert die E-Mail-Adresse des angemeldeten Kontos.
    /// </summary>
    public static async Task<string> AnmeldenAsync(string clientId, string? kontoHinweis = null,
        CancellationToken ct = default)
    {
        // Held for the whole token operation so that an interactive sign-in and a silent refresh
        // never read and write the cache file at the same time.
        await Sperre.WaitAsync(ct);
        try
        {
            var app = Anwendung(clientId);
            // SelectAccount always shows the account picker, even when a cached account could be
            // reused.
            var anfrage = app.AcquireTokenInteractive(Berechtigungen)
                .WithUseEmbeddedWebView(false)       // Systembrowser
                .WithPrompt(Prompt.SelectAccount);   // Kontoauswahl im Browser, kein stilles Wiederverwenden
            if (!string.IsNullOrWhiteSpace(kontoHinweis)) // Absenderadresse als Vorschlag
                anfrage = anfrage.WithLoginHint(kontoHinweis);
            var ergebnis = await anfrage.ExecuteAsync(ct);
            // The account's user name is returned as the mail address that was signed in.
            return ergebnis.Account.Username;
        }
        catch (MsalClientException ex) when (ex.ErrorCode is "authentication_canceled" or "access_denied")
        {
            // Only these two client error codes count as a user cancellation; any other
            // MsalClientException passes through unchanged.
            throw new VersandFehlerException("Die Anmeldung wurde abgebrochen.", ex);
        }
        catch (MsalServiceException ex)
        {
            throw new VersandFehlerException(Fehlertext(ex), ex);
        }
        finally { Sperre.Release(); }
    }

    /// <summary>E-Mail-Adresse des zuletzt angemeldeten Kontos (ohne erneute Anmeldung).</summary>
    public static async Task<string?> KontoAsync(string clientId)
    {
        // Returns null rather than throwing when no valid client ID is set, unlike the methods
        // that call Anwendung directly.
        if (!IstEingerichtet(clientId)) return null;
        // The account list comes from the persisted cache through the before-access hook, and only
        // the first account is reported.
        var konten = await Anwendung(clientId).GetAccountsAsync();
        return konten.FirstOrDefault()?.Username;
    }

    public static async Task AbmeldenAsync(string clientId)
    {
        // Without a valid client ID the MSAL step is skipped, but the cache file is still deleted
        // below.
        if (IstEingerichtet(clientId))
        {
            var app = Anwendung(clientId);
            foreach (var k in await app.GetAccountsAsync())
                await app.RemoveAsync(k);
        }
        if (File.Exists(CacheDatei))
            File.Delete(CacheDatei);
    }

    /// <summary>
    /// Zugriffstoken für den Versand. Erneuert es stillschweigend (Refresh-Token).
    /// </summary>
    public static async Task<string> TokenAsync(string clientId, string? konto, CancellationToken ct = default)
    {
        await Sperre.WaitAsync(ct);
        try
        {
            var app = Anwendung(clientId);
            var konten = await app.GetAccountsAsync();
            var k = konten.FirstOrDefault(a => konto == null
                             || string.Equals(a.Username, konto, StringComparison.OrdinalIgnoreCase))
                    ?? konten.FirstOrDefault()
                    ?? throw new VersandFehlerException("Es ist kein Microsoft-Konto angemeldet. Bitte unter „E-Mail“ auf „Mit Microsoft anmelden“ klicken.");
            // Silent acquisition renews an expired access token from the cached refresh token;
            // when user interaction is required, MSAL throws MsalUiRequiredException.
            var ergebnis = await app.AcquireTokenSilent(Berechtigungen, k).ExecuteAsync(ct);
            return ergebnis.AccessToken;
        }
        catch (MsalUiRequiredException ex)
        {
            throw new VersandFehlerException("Die Microsoft-Anmeldung ist abgelaufen oder wurde widerrufen. Bitte unter „E-Mail“ erneut „Mit Microsoft anmelden“.", ex);
        }
        catch (MsalServiceException ex)
        {
            throw new VersandFehlerException(Fehlertext(ex), ex);
        }
        finally { Sperre.Release(); }
    }

    private static string Fehlertext(MsalServiceException ex)
    {
        // Checks run in order: client-registration codes first, then consent text in the message,
        // then a generic message that includes the MSAL text.
        if (ex.ErrorCode is "invalid_client" or "unauthorized_client")
            return "Die App-Registrierung (Client-ID) wird von Microsoft nicht akzeptiert. Bitte Client-ID und " +
                   "Einstellungen der App-Registrierung prüfen.";
        if (ex.Message.Contains("AADSTS65001") || ex.Message.Contains("consent", StringComparison.OrdinalIgnoreCase))
            return "Für dieses Firmenkonto muss der Administrator des Microsoft-365-Mandanten der App einmalig " +
                   "zustimmen (Administratorzustimmung).";
        return "Die Microsoft-Anmeldung ist fehlgeschlagen: " + ex.Message;
    }

    /// <summary>Datei des Token-Caches der Microsoft-Anmeldung.</summary>
    public static string CacheDatei { get; set; }
        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBVOLIN-Kontor", "microsoft-anmeldung.bin");
    /// <summary>Entropie verhindert, dass andere Programme des Windows-Benutzers den Cache entschlüsseln.</summary>
    private static readonly byte[] Entropie = "ERechnung.Microsoft.v1"u8.ToArray();
    /// <summary>
    /// Counts from one to one, so at most one token operation runs at a time within the process.
    /// </summary>
    private static readonly SemaphoreSlim Sperre = new(1, 1);
}
