/*
 * Declares the contract through which the user interfaces reach stored data and services: generic
 * entity access, settings, users, licensing, subscriptions, direct debits, documents, mail
 * dispatch, payments, dunning and form layouts. Apart from the Benutzer property, every member is
 * an asynchronous method that takes an optional CancellationToken. Several areas pair a read with
 * a save, or a preview with the real run. ILizenzserver reduces contact with the licence server to
 * one call that sends a JSON request string and returns a string reply.
 */
using Microsoft.EntityFrameworkCore;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Core.Export;
using ERechnung.Core.Lizenzierung;
using ERechnung.Export;
using ERechnung.Export.Pdf;
using ERechnung.Mail;


namespace ERechnung.Anwendung;

/// <summary>
/// Gemeinsame Zugriffsschicht für Avalonia und Blazor.
/// </summary>
public interface IDatenzugriff
{
    /// <summary>
    /// The only member that can be read without awaiting; it returns a single Benutzer.
    /// </summary>
    Benutzer Benutzer { get; }

    /// <summary>
    /// The generic members are limited to Entitaet types and identify entries by an int id.
    /// </summary>
    Task<List<T>> ListeAsync<T>(CancellationToken ct = default) where T : Entitaet;

    Task<T> LadeAsync<T>(int id, CancellationToken ct = default) where T : Entitaet;

    /// <summary>
    /// Returns an entry of the same type, so callers get an object back instead of relying only on
    /// the one they passed in.
    /// </summary>
    Task<T> SpeichernAsync<T>(T eintrag, CancellationToken ct = default) where T : Entitaet;

    Task LoeschenAsync<T>(int id, CancellationToken ct = default) where T : Entitaet;

    /// <summary>
    /// max is 20 unless the caller gives another value.
    /// </summary>
    Task<List<Artikel>> ArtikelSuchenAsync(string text, int max = 20, CancellationToken ct = default);

    /// <summary>
    /// Nächste freie Kundennummer.
    /// </summary>
    Task<string> NaechsteKundennummerAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes a read-only list and a source string, and reports through Importergebnis rather than
    /// returning the stored entries.
    /// </summary>
    Task<Importergebnis> ImportierenAsync<T>(IReadOnlyList<T> eintraege, string quelle, CancellationToken ct = default) where T : Entitaet;

    Task<Exporteinstellungen> ExporteinstellungenAsync(CancellationToken ct = default);

    Task ExporteinstellungenSpeichernAsync(Exporteinstellungen e, CancellationToken ct = default);

    /// <summary>Simuliert den Massenexport, ohne eine Datei anzulegen.</summary>
    Task<Exportvorschau> ExportVorschauAsync(Exportauftrag a, CancellationToken ct = default);

    /// <summary>
    /// Takes the same Exportauftrag as ExportVorschauAsync, so one order can be previewed first and
    /// then exported.
    /// </summary>
    Task<Exportergebnis> ExportierenAsync(Exportauftrag a, CancellationToken ct = default);

    /// <summary>Die letzten Exportläufe, jüngster zuerst.</summary>
    Task<List<Exportprotokoll>> ExportprotokolleAsync(CancellationToken ct = default);

    Task<Firma> FirmaAsync(CancellationToken ct = default);

    /// <summary>
    /// Settings are addressed by plain string keys, such as the constants in LizenzSchluessel and
    /// MahnSchluessel, and the value may be null.
    /// </summary>
    Task<string?> EinstellungAsync(string schluessel, CancellationToken ct = default);

    Task EinstellungSetzenAsync(string schluessel, string? wert, CancellationToken ct = default);

    Task<List<Benutzer>> BenutzerAsync(CancellationToken ct = default);

    /// <summary>
    /// The password arrives here as plain text, together with the role.
    /// </summary>
    Task<Benutzer> BenutzerAnlegenAsync(string anmeldename, string anzeigename, string passwort, Benutzerrolle rolle,
        CancellationToken ct = default);

    /// <summary>
    /// Changes everything except the password; email is optional and may be null.
    /// </summary>
    Task BenutzerAendernAsync(int id, string anzeigename, string? email, Benutzerrolle rolle, bool aktiv,
        CancellationToken ct = default);

    Task PasswortSetzenAsync(int id, string neuesPasswort, CancellationToken ct = default);

    Task<string> WiederherstellungsschluesselNeuAsync(CancellationToken ct = default);

    /// <summary>
    /// Every licence operation returns a Lizenzstand, so each caller receives the resulting state
    /// directly.
    /// </summary>
    Task<Lizenzstand> LizenzstandAsync(CancellationToken ct = default);

    Task<Lizenzstand> LizenzEinspielenAsync(string schluessel, CancellationToken ct = default);

    Task<Lizenzstand> TestphaseStartenAsync(string testcode, CancellationToken ct = default);

    /// <summary>
    /// freigeben is false unless the caller sets it.
    /// </summary>
    Task<Lizenzstand> LizenzOnlineAbgleichenAsync(bool freigeben = false, CancellationToken ct = default);

    Task<Lizenzstand> LizenzAutomatischAbgleichenAsync(CancellationToken ct = default);

    // ===== Abos =================================================================

    Task<IReadOnlyList<Abo>> AbosAsync(CancellationToken ct = default);

    Task<Abo> AboSpeichernAsync(Abo abo, CancellationToken ct = default);

    Task AboLoeschenAsync(int id, CancellationToken ct = default);

    /// <summary>Erzeugt die fälligen Rechnungen.</summary>
    Task<Aboergebnis> AboRechnungenErzeugenAsync(DateOnly? stichtag = null, CancellationToken ct = default);

    /// <summary>
    /// Works on document ids and returns the same Aboergebnis type as invoice generation.
    /// </summary>
    Task<Aboergebnis> AboEntwuerfeFreigebenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default);

    // ===== Lastschrift ==========================================================

    Task<IReadOnlyList<Lastschriftzeile>> LastschriftenAsync(bool nurOffen = true, CancellationToken ct = default);

    /// <summary>Erzeugt die pain.008-Datei.</summary>
    Task<Lastschriftdateiergebnis> LastschriftdateiErstellenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default);

    /// <summary>
    /// The open-items listing defaults nurOffen to true; this call takes document ids for the
    /// debits it marks as collected.
    /// </summary>
    Task LastschriftenEingezogenAsync(IReadOnlyList<int> belegIds, CancellationToken ct = default);

    // ===== Belege ===============================================================

    Task<List<Belegzeile>> BelegeAsync(Belegfilter filter, CancellationToken ct = default);

    /// <summary>
    /// kundeId may be null, so a document can be started without a customer.
    /// </summary>
    Task<Beleg> NeuerBelegAsync(Belegart art, int? kundeId, CancellationToken ct = default);

    Task<Beleg> BelegLadenAsync(int id, CancellationToken ct = default);

    Task<Beleg> BelegSpeichernAsync(Beleg beleg, CancellationToken ct = default);

    Task BelegLoeschenAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Takes a Beleg object instead of an id, so content that has not been saved can also be
    /// checked.
    /// </summary>
    Task<IReadOnlyList<Pruefmeldung>> BelegPruefenAsync(Beleg beleg, CancellationToken ct = default);

    Task<Beleg> FestschreibenAsync(int id, CancellationToken ct = default);

    Task<BelegDateien> ArchivAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Printing works from a stored id, while VorschauPdfAsync takes a Beleg object; both return
    /// the PDF as a byte array.
    /// </summary>
    Task<byte[]> DruckPdfAsync(int id, Briefkopf briefkopf, CancellationToken ct = default);

    Task<byte[]> VorschauPdfAsync(Beleg beleg, Briefkopf briefkopf, CancellationToken ct = default);

    // ===== Zugferd per Mail ======================================================

    Task<MailEinstellungen> MailEinstellungenAsync(CancellationToken ct = default);

    /// <summary>
    /// The account and the new password are passed separately; the password may be null.
    /// </summary>
    Task MailEinstellungenSpeichernAsync(MailKonto konto, string? neuesPasswort, CancellationToken ct = default);

    Task<Mailvorlage> MailvorlageAsync(Belegart art, CancellationToken ct = default);

    Task MailvorlageSpeichernAsync(Belegart art, Mailvorlage vorlage, CancellationToken ct = default);

    /// <summary>Sendet eine kurze Prüfmail.</summary>
    Task TestmailAsync(string an, CancellationToken ct = default);

    Task<Versandentwurf> VersandVorbereitenAsync(int belegId, CancellationToken ct = default);

    /// <summary>
    /// Follows VersandVorbereitenAsync for the same belegId.
    /// </summary>
    Task<Versandergebnis> VersendenAsync(int belegId, Versandauftrag auftrag, CancellationToken ct = default);

    Task<List<Versandprotokoll>> VersandprotokollAsync(int belegId, CancellationToken ct = default);

    Task MailwegSpeichernAsync(Versandweg weg, CancellationToken ct = default);

    /// <summary>
    /// Confirmations are looked up by a check-value string; the confirming call also records a
    /// source.
    /// </summary>
    Task<Pruefpflichtbestaetigung> PruefpflichtAsync(string pruefwert, CancellationToken ct = default);

    Task<Pruefpflichtbestaetigung> PruefpflichtBestaetigenAsync(string pruefwert, string quelle,
        CancellationToken ct = default);

    Task<Uebergabe> VersandUebergebenAsync(int belegId, Versandauftrag auftrag, CancellationToken ct = default);

    /// <summary>
    /// Takes the protocol id returned by the handover step and a flag saying whether the mail went
    /// out.
    /// </summary>
    Task<Versandprotokoll> VersandBestaetigenAsync(int protokollId, bool versendet, CancellationToken ct = default);

    /// <summary>
    /// kundeIds holds nullable customer ids, so null entries are allowed; preiseAktualisieren
    /// controls price refresh.
    /// </summary>
    Task<Duplizierergebnis> DuplizierenAsync(int quelleId, Belegart zielArt, IReadOnlyList<int?> kundeIds,
        bool preiseAktualisieren, CancellationToken ct = default);

    Task<Korrekturergebnis> KorrigierenAsync(int originalId, bool kopieAnlegen, CancellationToken ct = default);

    Task BelegstatusSetzenAsync(int belegId, Belegstatus status, CancellationToken ct = default);

    Task<List<Belegverweis>> VerknuepfungenAsync(int belegId, CancellationToken ct = default);

    Task<List<Projektzeile>> ProjekteAsync(int? kundeId = null, CancellationToken ct = default);

    Task<Beleg> AbschlagAnlegenAsync(Abschlagauftrag auftrag, CancellationToken ct = default);

    Task<Beleg> SchlussrechnungAnlegenAsync(int projektId, bool teilschluss, CancellationToken ct = default);

    Task<List<Abschlagzeile>> AbschlaegeFuerSchlussAsync(int schlussId, CancellationToken ct = default);

    /// <summary>
    /// Returns check messages like BelegPruefenAsync, so an assignment can report problems instead
    /// of throwing.
    /// </summary>
    Task<IReadOnlyList<Pruefmeldung>> AbschlaegeZuordnenAsync(int schlussId, IReadOnlyList<int> abschlagIds,
        CancellationToken ct = default);

    // ===== Zahlungseingänge =====================================================

    Task<List<Zahlung>> ZahlungenAsync(int belegId, CancellationToken ct = default);

    Task ZahlungErfassenAsync(int belegId, Zahlung zahlung, CancellationToken ct = default);

    /// <summary>
    /// Cancellation needs a reason string and targets the payment id, not the document.
    /// </summary>
    Task ZahlungStornierenAsync(int zahlungId, string grund, CancellationToken ct = default);

    Task<List<OpZeile>> OffenePostenAsync(CancellationToken ct = default);

    Task<Mahneinstellungen> MahneinstellungenAsync(CancellationToken ct = default);

    Task MahneinstellungenSpeichernAsync(Mahneinstellungen e, CancellationToken ct = default);

    /// <summary>
    /// Unlike AboRechnungenErzeugenAsync, the reference date here is required.
    /// </summary>
    Task<List<Mahnvorschlag>> MahnvorschlaegeAsync(DateOnly stichtag, CancellationToken ct = default);

    Task<Beleg> MahnungErstellenAsync(Mahnauftrag auftrag, CancellationToken ct = default);

    Task<Formularlayout> LayoutLadenAsync(int id, CancellationToken ct = default);

    Task<LayoutSpeicherergebnis> LayoutSpeichernAsync(Formularlayout layout, ERechnung.Core.Layout.Layoutdefinition definition,
        CancellationToken ct = default);

    /// <summary>
    /// belegId may be null, so a preview can be built without a stored document.
    /// </summary>
    Task<byte[]> LayoutVorschauAsync(ERechnung.Core.Layout.Layoutdefinition definition, Belegart art,
        int? belegId, Briefkopf briefkopf, CancellationToken ct = default);
}

/// <summary>
/// Der eine Transportweg zum Lizenzserver.
/// </summary>
public interface ILizenzserver
{
    /// <summary>
    /// Request and reply travel as strings; any JSON handling is left to the caller.
    /// </summary>
    Task<string> AbgleichenAsync(string anfrageJson, CancellationToken ct = default);
}
