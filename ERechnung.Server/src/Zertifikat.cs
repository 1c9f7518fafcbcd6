using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ERechnung.Server;

/// <summary>
/// Erstellt das selbstsignierte TLS-Zertifikat für den Webdienst.
///
/// Das Zertifikat enthält den Rechnernamen, localhost und alle
/// IPv4-Adressen aktiver Netzwerkschnittstellen dieses Rechners als
/// Subject Alternative Name und ist zehn Jahre gültig.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Zertifikat
{
    /// <summary>Erstellt ein neues Zertifikat und gibt es mit seinem Passwort zurück.</summary>
    public static (byte[] Pfx, string Passwort) Erzeugen(string hostname)
    {
        using var schlüssel = RSA.Create(3072);

        var anfrage = new CertificateRequest(
            $"CN={hostname}, O=SelvoNix Hauptinstanz",
            schlüssel,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var namen = new SubjectAlternativeNameBuilder();
        namen.AddDnsName(hostname);
        namen.AddDnsName("localhost");
        foreach (IPAddress adresse in Adressen())
        {
            namen.AddIpAddress(adresse);
        }
        namen.AddIpAddress(IPAddress.Loopback);

        anfrage.CertificateExtensions.Add(namen.Build());
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, critical: false));

        // Zehn Jahre; der Beginn liegt einen Tag zurück, falls die Uhr
        // des Rechners leicht abweicht.
        using X509Certificate2 zertifikat = anfrage.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(10));

        var passwort = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        byte[] pfx = zertifikat.Export(X509ContentType.Pfx, passwort);
        return (pfx, passwort);
    }

    /// <summary>Lädt ein Zertifikat samt Schlüssel aus seinem PFX.</summary>
    public static X509Certificate2 Laden(byte[] pfx, string passwort) =>
        X509CertificateLoader.LoadPkcs12(
            pfx,
            passwort,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);

    /// <summary>Der `SHA256`-Fingerabdruck in der gängigen doppelpunktgetrennten Darstellung.</summary>
    public static string Fingerabdruck(X509Certificate2 cert) =>
        Fingerabdruck(cert.RawData);

    /// <summary>Der `SHA256`-Fingerabdruck der übergebenen Rohdaten, doppelpunktgetrennt.</summary>
    public static string Fingerabdruck(byte[] roh) =>
        string.Join(":",
            SHA256.HashData(roh).Select(b => b.ToString("X2")));

    /// <summary>
    /// Alle IPv4-Adressen aktiver Netzwerkschnittstellen, in der
    /// Reihenfolge des Adapters.
    /// </summary>
    public static IReadOnlyList<IPAddress> Adressen() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a))
            .Distinct()
            .ToList();
}
