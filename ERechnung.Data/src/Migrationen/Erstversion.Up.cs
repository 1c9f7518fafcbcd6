/*
 * Builds the application's whole SQLite schema through EF Core's MigrationBuilder when this
 * migration's Up step runs: every table first, then all indexes. Tables without foreign keys are
 * created first. Tables whose foreign keys point at them follow, so each constraint names a table
 * that already exists. Kunden and Belege are the hubs: customers are held by Abos, Projekte and
 * Belege with Restrict, while contacts, addresses, positions and payments cascade from their
 * parent. Many integer columns that name other rows carry no foreign key here, so the database
 * enforces only the links declared in the constraints blocks.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ERechnung.Data.Migrationen
{
    /// <inheritdoc />
    public partial class Erstversion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Standalone bank accounts, with no foreign key in or out in this schema.
            // Kunden.BankkontoId and Belege.ZahlungskontoId hold plain integers that the database
            // does not tie to this table. The Sqlite:Autoincrement annotation turns Id into
            // INTEGER PRIMARY KEY AUTOINCREMENT. bool columns such as Standard and Aktiv are
            // stored as INTEGER 0 or 1, and nothing here stops more than one row from having
            // Standard set.
            migrationBuilder.CreateTable(
                name: "Bankkonten",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Iban = table.Column<string>(type: "TEXT", nullable: false),
                    Bankname = table.Column<string>(type: "TEXT", nullable: true),
                    Bic = table.Column<string>(type: "TEXT", nullable: true),
                    Standard = table.Column<bool>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // With AUTOINCREMENT on this key, each new Id is larger than any Id this table
                    // has ever held. Ids of deleted rows are therefore never handed out again.
                    table.PrimaryKey("PK_Bankkonten", x => x.Id);
                });

            // User accounts. PasswortHash is non-null TEXT, so every row must carry some value
            // there. Rolle is a plain int with no check constraint, so the database accepts any
            // integer. LetzteAnmeldung is a nullable DateTime kept as TEXT and stays null until
            // written. Anmeldename is made unique only by IX_Benutzer_Anmeldename, created at the
            // end of Up.
            migrationBuilder.CreateTable(
                name: "Benutzer",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Anmeldename = table.Column<string>(type: "TEXT", nullable: false),
                    Anzeigename = table.Column<string>(type: "TEXT", nullable: false),
                    PasswortHash = table.Column<string>(type: "TEXT", nullable: false),
                    Rolle = table.Column<int>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    LetzteAnmeldung = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PasswortAendern = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Benutzer", x => x.Id);
                });

            // Key-value settings keyed by the string Schluessel instead of an autoincrement id. A
            // setting is addressed by name, and inserting a second row with the same Schluessel
            // fails on the primary key. Wert is nullable, so a key can exist with no value, which
            // differs from the key being absent. Unlike most tables, this one has no Version
            // column.
            migrationBuilder.CreateTable(
                name: "Einstellungen",
                columns: table => new
                {
                    Schluessel = table.Column<string>(type: "TEXT", nullable: false),
                    Wert = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // TEXT primary key compared with SQLite's default BINARY collation. Keys that
                    // differ only in letter case are therefore two separate settings.
                    table.PrimaryKey("PK_Einstellungen", x => x.Schluessel);
                });

            // One row per export run. ZeitraumVon and ZeitraumBis are DateOnly values that EF
            // Core's SQLite provider writes as yyyy-MM-dd text, so text order matches date order.
            // No constraint checks that Von is not after Bis. SummeBrutto is a decimal kept as
            // TEXT: it holds the exact value, but SQLite compares it as text. ExportGuid is
            // required but neither indexed nor unique here. Rows of ExportBelege point back to
            // this table through ExportprotokollId.
            migrationBuilder.CreateTable(
                name: "Exportprotokolle",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Ziel = table.Column<int>(type: "INTEGER", nullable: false),
                    Benutzer = table.Column<string>(type: "TEXT", nullable: false),
                    Zeitpunkt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ZeitraumVon = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ZeitraumBis = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Dateiname = table.Column<string>(type: "TEXT", nullable: false),
                    Pruefsumme = table.Column<string>(type: "TEXT", nullable: true),
                    AnzahlBelege = table.Column<int>(type: "INTEGER", nullable: false),
                    SummeBrutto = table.Column<decimal>(type: "TEXT", nullable: false),
                    ExportGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key; the export period and ExportGuid may repeat across
                    // rows.
                    table.PrimaryKey("PK_Exportprotokolle", x => x.Id);
                });

            // Company master data in a single table: address, tax numbers, DATEV numbers, bank
            // details, bookkeeping settings, and Logo as a BLOB. The non-null int columns, such as
            // LastschriftVorlaufTage, Sachkontenlaenge, AufbewahrungJahre and
            // WirtschaftsjahrBeginnMonat, get no default or range check in this schema. Any
            // integer is accepted, and every insert must supply a value. Nothing in the schema
            // limits the table to one row.
            migrationBuilder.CreateTable(
                name: "Firmen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Namenszusatz = table.Column<string>(type: "TEXT", nullable: true),
                    Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Land = table.Column<string>(type: "TEXT", nullable: false),
                    Telefon = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Webseite = table.Column<string>(type: "TEXT", nullable: true),
                    Steuernummer = table.Column<string>(type: "TEXT", nullable: true),
                    UStIdNr = table.Column<string>(type: "TEXT", nullable: true),
                    Handelsregister = table.Column<string>(type: "TEXT", nullable: true),
                    Geschaeftsfuehrer = table.Column<string>(type: "TEXT", nullable: true),
                    DatevBeraternummer = table.Column<int>(type: "INTEGER", nullable: true),
                    DatevMandantennummer = table.Column<int>(type: "INTEGER", nullable: true),
                    HaftendePersonen = table.Column<string>(type: "TEXT", nullable: true),
                    Bankname = table.Column<string>(type: "TEXT", nullable: true),
                    Iban = table.Column<string>(type: "TEXT", nullable: true),
                    Bic = table.Column<string>(type: "TEXT", nullable: true),
                    GlaeubigerId = table.Column<string>(type: "TEXT", nullable: true),
                    Kleinunternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastschriftVorlaufTage = table.Column<int>(type: "INTEGER", nullable: false),
                    QrCodeDrucken = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kontenrahmen = table.Column<int>(type: "INTEGER", nullable: false),
                    WirtschaftsjahrBeginnMonat = table.Column<int>(type: "INTEGER", nullable: false),
                    Sachkontenlaenge = table.Column<int>(type: "INTEGER", nullable: false),
                    AufbewahrungJahre = table.Column<int>(type: "INTEGER", nullable: false),
                    StandardZahlungszielTage = table.Column<int>(type: "INTEGER", nullable: false),
                    Logo = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Firmen", x => x.Id);
                });

            // Form layouts holding the current Definition text and an AktuelleVersion counter.
            // Layoutversionen rows carry a FormularlayoutId and a per-layout Nummer but have no
            // foreign key to this table. The database also does not compare AktuelleVersion with
            // those numbers. Belegart and Mahnstufe are nullable ints, so a layout need not be
            // tied to either.
            migrationBuilder.CreateTable(
                name: "Formularlayouts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Belegart = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Mahnstufe = table.Column<int>(type: "INTEGER", nullable: true),
                    Standard = table.Column<bool>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Definition = table.Column<string>(type: "TEXT", nullable: false),
                    AktuelleVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    NurMuster = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Formularlayouts", x => x.Id);
                });

            // Customers, created before every table that references them: Abos, Ansprechpartner,
            // Kundenanschriften, Projekte and Belege. Kundennummer carries maxLength 15, but the
            // column type stays plain TEXT and SQLite does not enforce lengths, so the limit
            // exists only in the EF Core model. BankkontoId, ZahlungsbedingungId and
            // FormularlayoutId are nullable ints without foreign keys. Deleting a referenced row
            // in another table therefore raises no database error and leaves these values as they
            // were.
            migrationBuilder.CreateTable(
                name: "Kunden",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kundennummer = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    Debitorennummer = table.Column<long>(type: "INTEGER", nullable: true),
                    AnschriftGueltigAb = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    BankkontoId = table.Column<int>(type: "INTEGER", nullable: true),
                    Firmenname = table.Column<string>(type: "TEXT", nullable: true),
                    Anrede = table.Column<string>(type: "TEXT", nullable: true),
                    Vorname = table.Column<string>(type: "TEXT", nullable: true),
                    Nachname = table.Column<string>(type: "TEXT", nullable: true),
                    Adresszusatz = table.Column<string>(type: "TEXT", nullable: true),
                    Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Land = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    EmailCc = table.Column<string>(type: "TEXT", nullable: true),
                    Telefon = table.Column<string>(type: "TEXT", nullable: true),
                    UStIdNr = table.Column<string>(type: "TEXT", nullable: true),
                    Steuernummer = table.Column<string>(type: "TEXT", nullable: true),
                    LeitwegId = table.Column<string>(type: "TEXT", nullable: true),
                    Iban = table.Column<string>(type: "TEXT", nullable: true),
                    Bic = table.Column<string>(type: "TEXT", nullable: true),
                    MandatsReferenz = table.Column<string>(type: "TEXT", nullable: true),
                    MandatDatum = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Lastschriftart = table.Column<int>(type: "INTEGER", nullable: false),
                    IstUnternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    ZahlungszielTage = table.Column<int>(type: "INTEGER", nullable: true),
                    ZahlungsbedingungId = table.Column<int>(type: "INTEGER", nullable: true),
                    FormularlayoutId = table.Column<int>(type: "INTEGER", nullable: true),
                    IstMuster = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kostenstelle = table.Column<string>(type: "TEXT", nullable: true),
                    Notiz = table.Column<string>(type: "TEXT", nullable: true),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the key; Kundennummer and Debitorennummer get their uniqueness from
                    // separate indexes further down.
                    table.PrimaryKey("PK_Kunden", x => x.Id);
                });

            // Layout versions with ErstelltAm and ErstelltVon.
            // IX_Layoutversionen_FormularlayoutId_Nummer, created further down, makes the pair
            // (FormularlayoutId, Nummer) unique. Inserting version 3 of layout 5 twice therefore
            // fails on the second insert. Belege.LayoutversionId refers to rows here by value
            // only.
            migrationBuilder.CreateTable(
                name: "Layoutversionen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FormularlayoutId = table.Column<int>(type: "INTEGER", nullable: false),
                    Nummer = table.Column<int>(type: "INTEGER", nullable: false),
                    Definition = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ErstelltVon = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Layoutversionen", x => x.Id);
                });

            // Number ranges, each holding Muster, NaechsteNummer and Ruecksetzung.
            // IX_Nummernkreise_Belegart makes Belegart unique, so there is at most one row per
            // Belegart value. NaechsteNummer is a long, stored as SQLite's 64-bit INTEGER.
            // Nummernzaehler, created later, hangs off this table with cascade delete.
            migrationBuilder.CreateTable(
                name: "Nummernkreise",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Belegart = table.Column<int>(type: "INTEGER", nullable: false),
                    Muster = table.Column<string>(type: "TEXT", nullable: false),
                    NaechsteNummer = table.Column<long>(type: "INTEGER", nullable: false),
                    Ruecksetzung = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Nummernkreise", x => x.Id);
                });

            // Change log. Id is mapped as long, unlike the int keys elsewhere. SQLite's INTEGER
            // key is 64-bit either way, but only here can the .NET side read ids above
            // int.MaxValue (2,147,483,647). There is no Version column and there are no foreign
            // keys. Entitaet is a name as text and EntitaetId a nullable int, so a log row
            // survives deletion of the row it names and may carry no id at all.
            migrationBuilder.CreateTable(
                name: "Protokoll",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Zeitpunkt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Benutzer = table.Column<string>(type: "TEXT", nullable: false),
                    Entitaet = table.Column<string>(type: "TEXT", nullable: false),
                    EntitaetId = table.Column<int>(type: "INTEGER", nullable: true),
                    Aktion = table.Column<int>(type: "INTEGER", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only the Id key is declared here; its indexes on (Entitaet, EntitaetId) and
                    // Zeitpunkt are built at the end of Up.
                    table.PrimaryKey("PK_Protokoll", x => x.Id);
                });

            // Tax rates. Prozent is a decimal stored as TEXT, so the rate keeps its exact value.
            // GueltigAb and GueltigBis are both nullable, which allows ranges open on either side.
            // No constraint prevents overlapping ranges in one Land or more than one row with
            // Standard set. ErloeskontoSkr03 and ErloeskontoSkr04 are two independent nullable
            // ints. Artikel references this table with Restrict.
            migrationBuilder.CreateTable(
                name: "Steuersaetze",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Prozent = table.Column<decimal>(type: "TEXT", nullable: false),
                    Kategorie = table.Column<int>(type: "INTEGER", nullable: false),
                    BefreiungsgrundCode = table.Column<string>(type: "TEXT", nullable: true),
                    BefreiungsgrundText = table.Column<string>(type: "TEXT", nullable: true),
                    Hinweistext = table.Column<string>(type: "TEXT", nullable: true),
                    GueltigAb = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    GueltigBis = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Land = table.Column<string>(type: "TEXT", nullable: false),
                    Standard = table.Column<bool>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErloeskontoSkr03 = table.Column<int>(type: "INTEGER", nullable: true),
                    ErloeskontoSkr04 = table.Column<int>(type: "INTEGER", nullable: true),
                    BuSchluessel = table.Column<int>(type: "INTEGER", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Steuersaetze", x => x.Id);
                });

            // Text blocks with a required Art and an optional Belegart. The index on (Art,
            // Belegart) at the end of Up is not unique, so several blocks may share the same pair.
            // Standard is a plain flag, so as far as the database is concerned, more than one
            // block per pair may have it set.
            migrationBuilder.CreateTable(
                name: "Textbausteine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Art = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    Belegart = table.Column<int>(type: "INTEGER", nullable: true),
                    Standard = table.Column<bool>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Textbausteine", x => x.Id);
                });

            // Payment terms. ZielTage is required, while the two Skonto levels are each a nullable
            // Prozent/Tage pair, so a term may have none, one or two. The database does not check
            // that both halves of a pair are set together. It also does not check that a Skonto
            // period is shorter than ZielTage. Bezeichnung gets a non-unique index, so two terms
            // may share a name.
            migrationBuilder.CreateTable(
                name: "Zahlungsbedingungen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    ZielTage = table.Column<int>(type: "INTEGER", nullable: false),
                    Skonto1Prozent = table.Column<decimal>(type: "TEXT", nullable: true),
                    Skonto1Tage = table.Column<int>(type: "INTEGER", nullable: true),
                    Skonto2Prozent = table.Column<decimal>(type: "TEXT", nullable: true),
                    Skonto2Tage = table.Column<int>(type: "INTEGER", nullable: true),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    Standard = table.Column<bool>(type: "INTEGER", nullable: false),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zahlungsbedingungen", x => x.Id);
                });

            // Link table between an export run and the Beleg ids it lists. It is created before
            // Belege, and BelegId has no foreign key. The link to Belege therefore exists only by
            // value and is kept when a Beleg is deleted.
            migrationBuilder.CreateTable(
                name: "ExportBelege",
                columns: table => new
                {
                    ExportprotokollId = table.Column<int>(type: "INTEGER", nullable: false),
                    BelegId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key: one BelegId may appear in many exports, but only once per
                    // export, so inserting (4, 17) twice fails. Because ExportprotokollId leads,
                    // the key also serves lookups by export. A lookup by BelegId alone cannot use
                    // it, and no separate index on BelegId is created.
                    table.PrimaryKey("PK_ExportBelege", x => new { x.ExportprotokollId, x.BelegId });
                    // ON DELETE CASCADE: deleting an Exportprotokolle row removes its ExportBelege
                    // rows too. Like every foreign key action here, SQLite applies it only when
                    // foreign key enforcement is on for the connection.
                    table.ForeignKey(
                        name: "FK_ExportBelege_Exportprotokolle_ExportprotokollId",
                        column: x => x.ExportprotokollId,
                        principalTable: "Exportprotokolle",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Subscriptions, each tied to one required KundeId. Intervall, Laufzeit and Modus are
            // ints without check constraints. EndeAm, AnzahlRechnungen and GekuendigtZum are all
            // nullable, so the schema accepts any combination of them. ErzeugteRechnungen is a
            // required int. PositionenJson is a single non-null TEXT value rather than child rows,
            // so the database sees nothing inside it. ZahlungsbedingungId has no foreign key.
            migrationBuilder.CreateTable(
                name: "Abos",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KundeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Intervall = table.Column<int>(type: "INTEGER", nullable: false),
                    Beginn = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    NaechsteRechnungAm = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Laufzeit = table.Column<int>(type: "INTEGER", nullable: false),
                    EndeAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    AnzahlRechnungen = table.Column<int>(type: "INTEGER", nullable: true),
                    GekuendigtZum = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Aktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErzeugteRechnungen = table.Column<int>(type: "INTEGER", nullable: false),
                    Modus = table.Column<int>(type: "INTEGER", nullable: false),
                    Betreff = table.Column<string>(type: "TEXT", nullable: true),
                    Kopftext = table.Column<string>(type: "TEXT", nullable: true),
                    ZahlungsbedingungId = table.Column<int>(type: "INTEGER", nullable: true),
                    PositionenJson = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Abos", x => x.Id);
                    // Restrict: a Kunde that still has Abos rows cannot be deleted. The delete
                    // fails until those rows are removed or given another KundeId.
                    table.ForeignKey(
                        name: "FK_Abos_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Contact persons per Kunde; Nachname is the only required name column.
            // IstRechnungsempfaenger is a flag with no uniqueness rule, so several contacts of one
            // Kunde may have it set.
            migrationBuilder.CreateTable(
                name: "Ansprechpartner",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KundeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Anrede = table.Column<string>(type: "TEXT", nullable: true),
                    Vorname = table.Column<string>(type: "TEXT", nullable: true),
                    Nachname = table.Column<string>(type: "TEXT", nullable: false),
                    Funktion = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Telefon = table.Column<string>(type: "TEXT", nullable: true),
                    IstRechnungsempfaenger = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ansprechpartner", x => x.Id);
                    // Cascade: deleting a Kunde removes its Ansprechpartner rows. Together with
                    // the Restrict keys from Abos, Projekte and Belege, a Kunde can be deleted
                    // only once those rows are gone. At that point, its contacts and addresses go
                    // with it.
                    table.ForeignKey(
                        name: "FK_Ansprechpartner_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Address rows per Kunde, with a required GueltigBis, next to the AnschriftGueltigAb
            // column on Kunden. The address columns match those in Kunden. Only a non-unique index
            // on KundeId is created, so several rows of one Kunde may share the same GueltigBis.
            migrationBuilder.CreateTable(
                name: "Kundenanschriften",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KundeId = table.Column<int>(type: "INTEGER", nullable: false),
                    GueltigBis = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Firmenname = table.Column<string>(type: "TEXT", nullable: true),
                    Anrede = table.Column<string>(type: "TEXT", nullable: true),
                    Vorname = table.Column<string>(type: "TEXT", nullable: true),
                    Nachname = table.Column<string>(type: "TEXT", nullable: true),
                    Adresszusatz = table.Column<string>(type: "TEXT", nullable: true),
                    Strasse = table.Column<string>(type: "TEXT", nullable: false),
                    Plz = table.Column<string>(type: "TEXT", nullable: false),
                    Ort = table.Column<string>(type: "TEXT", nullable: false),
                    Land = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Kundenanschriften", x => x.Id);
                    // Cascade, as with Ansprechpartner: these rows are deleted along with their
                    // Kunde.
                    table.ForeignKey(
                        name: "FK_Kundenanschriften_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Projects belong to one Kunde, yet IX_Projekte_Nummer makes Nummer unique across all
            // projects rather than per customer. Two customers therefore cannot both have a
            // project with the same Nummer. AuftragssummeNetto is a nullable decimal stored as
            // TEXT. Belege reference projects through ProjektId.
            migrationBuilder.CreateTable(
                name: "Projekte",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KundeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Nummer = table.Column<string>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Kostenstelle = table.Column<string>(type: "TEXT", nullable: true),
                    AuftragssummeNetto = table.Column<decimal>(type: "TEXT", nullable: true),
                    Schlussgerechnet = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projekte", x => x.Id);
                    // Restrict: a Kunde that still has projects cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Projekte_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Counters per Nummernkreis and Zeitraum. The unique index on (NummernkreisId,
            // Zeitraum) allows one row per pair: range 3 may have counters for Zeitraum 1 and 2,
            // but a second row for (3, 2) fails. NaechsteNummer here is a separate column from the
            // one with the same name in Nummernkreise, and the schema does not relate the two.
            migrationBuilder.CreateTable(
                name: "Nummernzaehler",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NummernkreisId = table.Column<int>(type: "INTEGER", nullable: false),
                    Zeitraum = table.Column<int>(type: "INTEGER", nullable: false),
                    NaechsteNummer = table.Column<long>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Nummernzaehler", x => x.Id);
                    // Cascade: deleting a Nummernkreis deletes all of its counters.
                    table.ForeignKey(
                        name: "FK_Nummernzaehler_Nummernkreise_NummernkreisId",
                        column: x => x.NummernkreisId,
                        principalTable: "Nummernkreise",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Articles with an optional Steuersatz; SteuersatzId is nullable, so an article can
            // exist without one. Artikelnummer is nullable and indexed but not unique, so
            // duplicates and any number of nulls are accepted. PreisNetto is a required decimal
            // stored as TEXT, and Einheit is required text.
            migrationBuilder.CreateTable(
                name: "Artikel",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Erloeskonto = table.Column<int>(type: "INTEGER", nullable: true),
                    Artikelnummer = table.Column<string>(type: "TEXT", nullable: true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Langtext = table.Column<string>(type: "TEXT", nullable: true),
                    PreisNetto = table.Column<decimal>(type: "TEXT", nullable: false),
                    SteuersatzId = table.Column<int>(type: "INTEGER", nullable: true),
                    Einheit = table.Column<string>(type: "TEXT", nullable: false),
                    Gruppe = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Artikel", x => x.Id);
                    // Restrict: a Steuersatz still named by an Artikel cannot be deleted. A null
                    // SteuersatzId is not checked at all.
                    table.ForeignKey(
                        name: "FK_Artikel_Steuersaetze_SteuersatzId",
                        column: x => x.SteuersatzId,
                        principalTable: "Steuersaetze",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Documents, the widest table. Customer, recipient and payment-account values sit in
            // their own columns (KundeKundennummer, Empfaenger..., Zahlungskonto...) next to
            // KundeId. What is stored on a Beleg therefore stays as written when a Kunden or
            // Bankkonten row changes. Only KundeId and ProjektId get foreign keys. AboId,
            // ZahlungskontoId, ZahlungsbedingungId, LayoutversionId and the four Beleg references
            // (BezugBelegId, HerkunftBelegId, StorniertDurchBelegId, VerrechnetInBelegId) are
            // plain nullable ints. The five amount columns are required decimals stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Belege",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Art = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Nummer = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    LeistungsdatumVon = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LeistungsdatumBis = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Leistungsangabe = table.Column<int>(type: "INTEGER", nullable: false),
                    Faelligkeit = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Waehrung = table.Column<string>(type: "TEXT", nullable: false),
                    KundeId = table.Column<int>(type: "INTEGER", nullable: true),
                    IstMuster = table.Column<bool>(type: "INTEGER", nullable: false),
                    KundeKundennummer = table.Column<string>(type: "TEXT", nullable: true),
                    KundeDebitorennummer = table.Column<long>(type: "INTEGER", nullable: true),
                    EmpfaengerFirma = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerName = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerStrasse = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerAdresszusatz = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerPlz = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerOrt = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerLand = table.Column<string>(type: "TEXT", nullable: false),
                    EmpfaengerUStIdNr = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerSteuernummer = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerIstUnternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmpfaengerIban = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerLeitwegId = table.Column<string>(type: "TEXT", nullable: true),
                    EmpfaengerEmail = table.Column<string>(type: "TEXT", nullable: true),
                    Bestellnummer = table.Column<string>(type: "TEXT", nullable: true),
                    Auftragsnummer = table.Column<string>(type: "TEXT", nullable: true),
                    Lieferscheinnummer = table.Column<string>(type: "TEXT", nullable: true),
                    ZahlungskontoId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZahlungskontoBank = table.Column<string>(type: "TEXT", nullable: true),
                    ZahlungskontoIban = table.Column<string>(type: "TEXT", nullable: true),
                    ZahlungskontoBic = table.Column<string>(type: "TEXT", nullable: true),
                    Kostenstelle = table.Column<string>(type: "TEXT", nullable: true),
                    Betreff = table.Column<string>(type: "TEXT", nullable: true),
                    Kopftext = table.Column<string>(type: "TEXT", nullable: true),
                    Fusstext = table.Column<string>(type: "TEXT", nullable: true),
                    ZahlungsbedingungId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZahlungszielTage = table.Column<int>(type: "INTEGER", nullable: true),
                    SkontoProzent = table.Column<decimal>(type: "TEXT", nullable: true),
                    SkontoTage = table.Column<int>(type: "INTEGER", nullable: true),
                    Skonto2Prozent = table.Column<decimal>(type: "TEXT", nullable: true),
                    Skonto2Tage = table.Column<int>(type: "INTEGER", nullable: true),
                    Zahlungstext = table.Column<string>(type: "TEXT", nullable: true),
                    Pflichtangabentext = table.Column<string>(type: "TEXT", nullable: true),
                    ProjektId = table.Column<int>(type: "INTEGER", nullable: true),
                    AbschlagNummer = table.Column<int>(type: "INTEGER", nullable: true),
                    Lastschrift = table.Column<bool>(type: "INTEGER", nullable: false),
                    MandatsReferenz = table.Column<string>(type: "TEXT", nullable: true),
                    MandatDatum = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LastschriftIban = table.Column<string>(type: "TEXT", nullable: true),
                    LastschriftBic = table.Column<string>(type: "TEXT", nullable: true),
                    Lastschriftart = table.Column<int>(type: "INTEGER", nullable: false),
                    Einzugsdatum = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    LastschriftDateiAm = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AboId = table.Column<int>(type: "INTEGER", nullable: true),
                    BezugBelegId = table.Column<int>(type: "INTEGER", nullable: true),
                    HerkunftBelegId = table.Column<int>(type: "INTEGER", nullable: true),
                    StorniertDurchBelegId = table.Column<int>(type: "INTEGER", nullable: true),
                    VerrechnetInBelegId = table.Column<int>(type: "INTEGER", nullable: true),
                    GueltigBis = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Mahnstufe = table.Column<int>(type: "INTEGER", nullable: true),
                    LetzteMahnungAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    FestgeschriebenAm = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FestgeschriebenVon = table.Column<string>(type: "TEXT", nullable: true),
                    ArchivPdfPfad = table.Column<string>(type: "TEXT", nullable: true),
                    ArchivXmlPfad = table.Column<string>(type: "TEXT", nullable: true),
                    ArchivHash = table.Column<string>(type: "TEXT", nullable: true),
                    LayoutversionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ExportGuid = table.Column<Guid>(type: "TEXT", nullable: false),
                    SummeNetto = table.Column<decimal>(type: "TEXT", nullable: false),
                    SummeSteuer = table.Column<decimal>(type: "TEXT", nullable: false),
                    SummeBrutto = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vorauszahlung = table.Column<decimal>(type: "TEXT", nullable: false),
                    Zahlbetrag = table.Column<decimal>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Belege", x => x.Id);
                    // Restrict on KundeId: a Kunde that has any Beleg cannot be deleted. KundeId
                    // itself is nullable, and a null value is not checked against Kunden.
                    table.ForeignKey(
                        name: "FK_Belege_Kunden_KundeId",
                        column: x => x.KundeId,
                        principalTable: "Kunden",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on ProjektId: a project named by a Beleg cannot be deleted.
                    // Projekte is itself held by Kunden with Restrict, so neither the project nor
                    // its customer can be deleted while such a Beleg exists.
                    table.ForeignKey(
                        name: "FK_Belege_Projekte_ProjektId",
                        column: x => x.ProjektId,
                        principalTable: "Projekte",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Line items of a Beleg. Tax values (SteuerProzent, SteuerKategorie,
            // Befreiungsgrund..., SteuerLand) are stored on each row next to the optional
            // SteuersatzId, which has no foreign key here. A line therefore keeps its own rate
            // even if the Steuersaetze row changes or is removed. Menge, EinzelpreisNetto and the
            // optional RabattProzent and RabattBetrag are decimals stored as TEXT. The table holds
            // no line total column.
            migrationBuilder.CreateTable(
                name: "Belegpositionen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BelegId = table.Column<int>(type: "INTEGER", nullable: false),
                    Reihenfolge = table.Column<int>(type: "INTEGER", nullable: false),
                    Art = table.Column<int>(type: "INTEGER", nullable: false),
                    Artikelnummer = table.Column<string>(type: "TEXT", nullable: true),
                    ArtikelId = table.Column<int>(type: "INTEGER", nullable: true),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false),
                    Langtext = table.Column<string>(type: "TEXT", nullable: true),
                    Menge = table.Column<decimal>(type: "TEXT", nullable: false),
                    Einheit = table.Column<string>(type: "TEXT", nullable: false),
                    EinzelpreisNetto = table.Column<decimal>(type: "TEXT", nullable: false),
                    RabattProzent = table.Column<decimal>(type: "TEXT", nullable: true),
                    RabattBetrag = table.Column<decimal>(type: "TEXT", nullable: true),
                    SteuersatzId = table.Column<int>(type: "INTEGER", nullable: true),
                    SteuerProzent = table.Column<decimal>(type: "TEXT", nullable: false),
                    SteuerKategorie = table.Column<int>(type: "INTEGER", nullable: false),
                    BefreiungsgrundCode = table.Column<string>(type: "TEXT", nullable: true),
                    BefreiungsgrundText = table.Column<string>(type: "TEXT", nullable: true),
                    SteuerHinweistext = table.Column<string>(type: "TEXT", nullable: true),
                    SteuerLand = table.Column<string>(type: "TEXT", nullable: false),
                    Erloeskonto = table.Column<int>(type: "INTEGER", nullable: true),
                    BuSchluessel = table.Column<int>(type: "INTEGER", nullable: true),
                    Kostenstelle = table.Column<string>(type: "TEXT", nullable: true),
                    BezugBelegId = table.Column<int>(type: "INTEGER", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Belegpositionen", x => x.Id);
                    // Cascade: deleting a Beleg deletes its positions. ArtikelId and BezugBelegId
                    // have no foreign key, so deleting an Artikel or another Beleg leaves these
                    // rows unchanged.
                    table.ForeignKey(
                        name: "FK_Belegpositionen_Belege_BelegId",
                        column: x => x.BelegId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Send log per Beleg: recipients, subject, attachment list as one required text value,
            // a success flag and an optional error message. UebergabeId is a nullable int without
            // a foreign key.
            migrationBuilder.CreateTable(
                name: "Versandprotokolle",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BelegId = table.Column<int>(type: "INTEGER", nullable: false),
                    Zeitpunkt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Benutzer = table.Column<string>(type: "TEXT", nullable: false),
                    An = table.Column<string>(type: "TEXT", nullable: false),
                    Cc = table.Column<string>(type: "TEXT", nullable: true),
                    Bcc = table.Column<string>(type: "TEXT", nullable: true),
                    Betreff = table.Column<string>(type: "TEXT", nullable: false),
                    Anhaenge = table.Column<string>(type: "TEXT", nullable: false),
                    Erfolgreich = table.Column<bool>(type: "INTEGER", nullable: false),
                    Fehlermeldung = table.Column<string>(type: "TEXT", nullable: true),
                    UeberMailprogramm = table.Column<bool>(type: "INTEGER", nullable: false),
                    UebergabeId = table.Column<int>(type: "INTEGER", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Versandprotokolle", x => x.Id);
                    // Restrict: a Beleg with any send-log row cannot be deleted, even though its
                    // positions and Zahlungen would cascade. The Versandprotokolle rows must be
                    // removed first.
                    table.ForeignKey(
                        name: "FK_Versandprotokolle_Belege_BelegId",
                        column: x => x.BelegId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Payments against one Beleg; Betrag and Skonto are required decimals stored as TEXT.
            // StornoVonId names another Zahlungen row by value only, and Storniert is a separate
            // flag. The database does not relate the two columns to each other.
            migrationBuilder.CreateTable(
                name: "Zahlungen",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BelegId = table.Column<int>(type: "INTEGER", nullable: false),
                    Datum = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Betrag = table.Column<decimal>(type: "TEXT", nullable: false),
                    Skonto = table.Column<decimal>(type: "TEXT", nullable: false),
                    Bemerkung = table.Column<string>(type: "TEXT", nullable: true),
                    Art = table.Column<int>(type: "INTEGER", nullable: false),
                    FaelligAm = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    StornoVonId = table.Column<int>(type: "INTEGER", nullable: true),
                    Storniert = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zahlungen", x => x.Id);
                    // Cascade: Zahlungen rows go with their Beleg, once that Beleg can be deleted
                    // at all, given the Restrict key from Versandprotokolle.
                    table.ForeignKey(
                        name: "FK_Zahlungen_Belege_BelegId",
                        column: x => x.BelegId,
                        principalTable: "Belege",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Child-key index for Abos.KundeId. It serves lookups of a customer's Abos, and it
            // lets SQLite's Restrict check on deleting a Kunde find matching rows without scanning
            // the table.
            migrationBuilder.CreateIndex(
                name: "IX_Abos_KundeId",
                table: "Abos",
                column: "KundeId");

            // DateOnly is stored as yyyy-MM-dd text, so text order matches date order. Range
            // queries on NaechsteRechnungAm, such as everything up to a given day, can therefore
            // use this index.
            migrationBuilder.CreateIndex(
                name: "IX_Abos_NaechsteRechnungAm",
                table: "Abos",
                column: "NaechsteRechnungAm");

            // Child-key index used by the cascade when a Kunde is deleted and when listing a
            // customer's contacts.
            migrationBuilder.CreateIndex(
                name: "IX_Ansprechpartner_KundeId",
                table: "Ansprechpartner",
                column: "KundeId");

            // Non-unique: several articles may share an Artikelnummer, and rows with a null
            // Artikelnummer are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_Artikel_Artikelnummer",
                table: "Artikel",
                column: "Artikelnummer");

            // Index for lookups and sorting by Bezeichnung. Under SQLite's default BINARY
            // collation, the order is by code point and case-sensitive.
            migrationBuilder.CreateIndex(
                name: "IX_Artikel_Bezeichnung",
                table: "Artikel",
                column: "Bezeichnung");

            // Child-key index for the Restrict foreign key to Steuersaetze, checked when a
            // Steuersatz is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Artikel_SteuersatzId",
                table: "Artikel",
                column: "SteuersatzId");

            // Unique over (Art, Nummer): a Nummer may recur across different Art values, but not
            // twice within one. SQLite treats each NULL as distinct in a unique index, so (1,
            // null) may be inserted twice while (1, 'R-1') twice fails. The maxLength of 36 on
            // Nummer is not enforced by SQLite.
            migrationBuilder.CreateIndex(
                name: "IX_Belege_Art_Nummer",
                table: "Belege",
                columns: new[] { "Art", "Nummer" },
                unique: true);

            // Datum is DateOnly stored as yyyy-MM-dd text, so this index serves date ranges and
            // date ordering.
            migrationBuilder.CreateIndex(
                name: "IX_Belege_Datum",
                table: "Belege",
                column: "Datum");

            // Child-key index for the Restrict foreign key to Kunden and for listing a customer's
            // Belege.
            migrationBuilder.CreateIndex(
                name: "IX_Belege_KundeId",
                table: "Belege",
                column: "KundeId");

            // Child-key index for the Restrict foreign key to Projekte; rows with a null ProjektId
            // are indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_Belege_ProjektId",
                table: "Belege",
                column: "ProjektId");

            // Status is a plain int; this non-unique index serves filtering Belege by status.
            migrationBuilder.CreateIndex(
                name: "IX_Belege_Status",
                table: "Belege",
                column: "Status");

            // Composite non-unique index. Its leading BelegId serves the cascade from Belege, and
            // it returns a Beleg's positions already ordered by Reihenfolge. Two positions of one
            // Beleg with the same Reihenfolge are still accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Belegpositionen_BelegId_Reihenfolge",
                table: "Belegpositionen",
                columns: new[] { "BelegId", "Reihenfolge" });

            // Unique login names. Comparison uses the BINARY collation, so 'Admin' and 'admin'
            // count as two different names.
            migrationBuilder.CreateIndex(
                name: "IX_Benutzer_Anmeldename",
                table: "Benutzer",
                column: "Anmeldename",
                unique: true);

            // Unique Debitorennummer, while still allowing many customers without one, because
            // each null is distinct in a SQLite unique index.
            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Debitorennummer",
                table: "Kunden",
                column: "Debitorennummer",
                unique: true);

            // Kundennummer is required and unique across all customers, including rows with
            // IstMuster set.
            migrationBuilder.CreateIndex(
                name: "IX_Kunden_Kundennummer",
                table: "Kunden",
                column: "Kundennummer",
                unique: true);

            // Child-key index used by the cascade from Kunden and for reading a customer's address
            // rows.
            migrationBuilder.CreateIndex(
                name: "IX_Kundenanschriften_KundeId",
                table: "Kundenanschriften",
                column: "KundeId");

            // Besides enforcing uniqueness, the leading FormularlayoutId lets this index list one
            // layout's versions in Nummer order.
            migrationBuilder.CreateIndex(
                name: "IX_Layoutversionen_FormularlayoutId_Nummer",
                table: "Layoutversionen",
                columns: new[] { "FormularlayoutId", "Nummer" },
                unique: true);

            // At most one Nummernkreis per Belegart; inserting a second for the same Belegart
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_Nummernkreise_Belegart",
                table: "Nummernkreise",
                column: "Belegart",
                unique: true);

            // Besides enforcing one counter per pair, the leading NummernkreisId serves the
            // cascade from Nummernkreise.
            migrationBuilder.CreateIndex(
                name: "IX_Nummernzaehler_NummernkreisId_Zeitraum",
                table: "Nummernzaehler",
                columns: new[] { "NummernkreisId", "Zeitraum" },
                unique: true);

            // Child-key index for the Restrict foreign key from Projekte to Kunden.
            migrationBuilder.CreateIndex(
                name: "IX_Projekte_KundeId",
                table: "Projekte",
                column: "KundeId");

            // Required and unique, so inserting a project whose Nummer already exists under any
            // customer fails.
            migrationBuilder.CreateIndex(
                name: "IX_Projekte_Nummer",
                table: "Projekte",
                column: "Nummer",
                unique: true);

            // Finds all log rows for one entity name, optionally narrowed to one EntitaetId. A
            // query on EntitaetId alone cannot use this index.
            migrationBuilder.CreateIndex(
                name: "IX_Protokoll_Entitaet_EntitaetId",
                table: "Protokoll",
                columns: new[] { "Entitaet", "EntitaetId" });

            // Zeitpunkt is a DateTime stored as year-first text, so ordering and ranges on this
            // index follow chronological order for values written in the same format.
            migrationBuilder.CreateIndex(
                name: "IX_Protokoll_Zeitpunkt",
                table: "Protokoll",
                column: "Zeitpunkt");

            // Serves queries by Art alone or by Art and Belegart together; being non-unique, it
            // accepts several blocks per pair.
            migrationBuilder.CreateIndex(
                name: "IX_Textbausteine_Art_Belegart",
                table: "Textbausteine",
                columns: new[] { "Art", "Belegart" });

            // Child-key index for the Restrict check when a Beleg is deleted, and for listing a
            // Beleg's send log.
            migrationBuilder.CreateIndex(
                name: "IX_Versandprotokolle_BelegId",
                table: "Versandprotokolle",
                column: "BelegId");

            // Child-key index used by the cascade from Belege and for summing or listing a Beleg's
            // payments.
            migrationBuilder.CreateIndex(
                name: "IX_Zahlungen_BelegId",
                table: "Zahlungen",
                column: "BelegId");

            // Non-unique, so names may repeat; the index only speeds lookups and sorting by
            // Bezeichnung.
            migrationBuilder.CreateIndex(
                name: "IX_Zahlungsbedingungen_Bezeichnung",
                table: "Zahlungsbedingungen",
                column: "Bezeichnung");
        }
    }
}
