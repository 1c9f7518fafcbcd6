namespace ERechnung.Mail;

public interface IMailVersand
{
    Task<string> SendenAsync(MailKonto konto, Nachricht nachricht, Action<string>? hinweis = null, CancellationToken ct = default);
}

/// <summary>Über welchen Anbieterweg versendet wird.</summary>
public enum Versandart
{
    Smtp = 0,
    Microsoft = 1,
    Google = 2,
}

/// <summary>Ob direkt versendet oder an das Mailprogramm übergeben wird.</summary>
public enum Versandweg
{
    Direkt = 0,
    Mailprogramm = 1,
}

/// <summary>Die Verschlüsselung der SMTP-Verbindung.</summary>
public enum Verschluesselung
{
    Automatisch = 0,
    SslTls = 1,
    StartTls = 2,
    Keine = 3,
}
