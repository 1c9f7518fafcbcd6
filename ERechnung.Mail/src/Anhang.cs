namespace ERechnung.Mail;

/// <summary>Ein Dateianhang für den Versand.</summary>
public sealed record Anhang(string Dateiname, byte[] Inhalt, string MimeTyp);
