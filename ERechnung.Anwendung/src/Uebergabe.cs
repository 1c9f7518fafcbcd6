#pragma warning disable CS9113 // Parameter is unread.
namespace ERechnung.Anwendung;

using ERechnung.Core.Model;

/// <summary>
/// Inhalt eines Übergabeordners. Das Protokoll sagt, was passiert ist.
/// </summary>
/// <param name="Protokoll">Das Protokoll für die Historie.</param>
/// <param name="Anhaenge">Die Anhänge, die in den Ordner gelegt
/// wurden.</param>
public sealed record Uebergabe(Versandprotokoll Protokoll, IReadOnlyList<ERechnung.Mail.Anhang> Anhaenge);
