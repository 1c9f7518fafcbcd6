using ERechnung.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace ERechnung.Data.Migrationen
{
    [DbContext(typeof(ERechnungDbContext))]
    [Migration("20261116191413_Erstversion")]
    public partial class Erstversion : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("ERechnung.Core.Model.Abo", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AnzahlRechnungen")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("Beginn")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("EndeAm")
                        .HasColumnType("TEXT");

                    b.Property<int>("ErzeugteRechnungen")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("GekuendigtZum")
                        .HasColumnType("TEXT");

                    b.Property<int>("Intervall")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kopftext")
                        .HasColumnType("TEXT");

                    b.Property<int>("KundeId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Laufzeit")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Modus")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("NaechsteRechnungAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("PositionenJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ZahlungsbedingungId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.HasIndex("NaechsteRechnungAm");

                    b.ToTable("Abos");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Ansprechpartner", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Anrede")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<string>("Funktion")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IstRechnungsempfaenger")
                        .HasColumnType("INTEGER");

                    b.Property<int>("KundeId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nachname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Vorname")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.ToTable("Ansprechpartner");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Artikel", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Artikelnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Erloeskonto")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Gruppe")
                        .HasColumnType("TEXT");

                    b.Property<string>("Langtext")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PreisNetto")
                        .HasColumnType("TEXT");

                    b.Property<int?>("SteuersatzId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Artikelnummer");

                    b.HasIndex("Bezeichnung");

                    b.HasIndex("SteuersatzId");

                    b.ToTable("Artikel");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Bankkonto", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bankname")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bic")
                        .HasColumnType("TEXT");

                    b.Property<string>("Iban")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Standard")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Bankkonten");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Beleg", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AboId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AbschlagNummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArchivHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArchivPdfPfad")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArchivXmlPfad")
                        .HasColumnType("TEXT");

                    b.Property<int>("Art")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Auftragsnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bestellnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .HasColumnType("TEXT");

                    b.Property<int?>("BezugBelegId")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Einzugsdatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerAdresszusatz")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerEmail")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerFirma")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerIban")
                        .HasColumnType("TEXT");

                    b.Property<bool>("EmpfaengerIstUnternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EmpfaengerLand")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerLeitwegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerName")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerOrt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerPlz")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerSteuernummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerStrasse")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmpfaengerUStIdNr")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExportGuid")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("Faelligkeit")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FestgeschriebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("FestgeschriebenVon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Fusstext")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("GueltigBis")
                        .HasColumnType("TEXT");

                    b.Property<int?>("HerkunftBelegId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IstMuster")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kopftext")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kostenstelle")
                        .HasColumnType("TEXT");

                    b.Property<long?>("KundeDebitorennummer")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("KundeId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("KundeKundennummer")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Lastschrift")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastschriftBic")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastschriftDateiAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastschriftIban")
                        .HasColumnType("TEXT");

                    b.Property<int>("Lastschriftart")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("LayoutversionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Leistungsangabe")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("LeistungsdatumBis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LeistungsdatumVon")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LetzteMahnungAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Lieferscheinnummer")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Mahnstufe")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("MandatDatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("MandatsReferenz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nummer")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<string>("Pflichtangabentext")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ProjektId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("Skonto2Prozent")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Skonto2Tage")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("SkontoProzent")
                        .HasColumnType("TEXT");

                    b.Property<int?>("SkontoTage")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("StorniertDurchBelegId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("SummeBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SummeNetto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SummeSteuer")
                        .HasColumnType("TEXT");

                    b.Property<int?>("VerrechnetInBelegId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Vorauszahlung")
                        .HasColumnType("TEXT");

                    b.Property<string>("Waehrung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Zahlbetrag")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ZahlungsbedingungId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ZahlungskontoBank")
                        .HasColumnType("TEXT");

                    b.Property<string>("ZahlungskontoBic")
                        .HasColumnType("TEXT");

                    b.Property<string>("ZahlungskontoIban")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ZahlungskontoId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zahlungstext")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Datum");

                    b.HasIndex("KundeId");

                    b.HasIndex("ProjektId");

                    b.HasIndex("Status");

                    b.HasIndex("Art", "Nummer")
                        .IsUnique();

                    b.ToTable("Belege");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Belegposition", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Art")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ArtikelId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Artikelnummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("BefreiungsgrundCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("BefreiungsgrundText")
                        .HasColumnType("TEXT");

                    b.Property<int>("BelegId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("BezugBelegId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BuSchluessel")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("EinzelpreisNetto")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Erloeskonto")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kostenstelle")
                        .HasColumnType("TEXT");

                    b.Property<string>("Langtext")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Menge")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("RabattBetrag")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("RabattProzent")
                        .HasColumnType("TEXT");

                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SteuerHinweistext")
                        .HasColumnType("TEXT");

                    b.Property<int>("SteuerKategorie")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SteuerLand")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SteuerProzent")
                        .HasColumnType("TEXT");

                    b.Property<int?>("SteuersatzId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BelegId", "Reihenfolge");

                    b.ToTable("Belegpositionen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Benutzer", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Anmeldename")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Anzeigename")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LetzteAnmeldung")
                        .HasColumnType("TEXT");

                    b.Property<bool>("PasswortAendern")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PasswortHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Rolle")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Anmeldename")
                        .IsUnique();

                    b.ToTable("Benutzer");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Einstellung", b =>
                {
                    b.Property<string>("Schluessel")
                        .HasColumnType("TEXT");

                    b.Property<string>("Wert")
                        .HasColumnType("TEXT");

                    b.HasKey("Schluessel");

                    b.ToTable("Einstellungen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.ExportBeleg", b =>
                {
                    b.Property<int>("ExportprotokollId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BelegId")
                        .HasColumnType("INTEGER");

                    b.HasKey("ExportprotokollId", "BelegId");

                    b.ToTable("ExportBelege");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Exportprotokoll", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AnzahlBelege")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Benutzer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Dateiname")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExportGuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Pruefsumme")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SummeBrutto")
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("ZeitraumBis")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("ZeitraumVon")
                        .HasColumnType("TEXT");

                    b.Property<int>("Ziel")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Exportprotokolle");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Firma", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AufbewahrungJahre")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bankname")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bic")
                        .HasColumnType("TEXT");

                    b.Property<int?>("DatevBeraternummer")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DatevMandantennummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<string>("Geschaeftsfuehrer")
                        .HasColumnType("TEXT");

                    b.Property<string>("GlaeubigerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("HaftendePersonen")
                        .HasColumnType("TEXT");

                    b.Property<string>("Handelsregister")
                        .HasColumnType("TEXT");

                    b.Property<string>("Iban")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Kleinunternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Kontenrahmen")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("LastschriftVorlaufTage")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Logo")
                        .HasColumnType("BLOB");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Namenszusatz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Plz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("QrCodeDrucken")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Sachkontenlaenge")
                        .HasColumnType("INTEGER");

                    b.Property<int>("StandardZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Steuernummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Strasse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .HasColumnType("TEXT");

                    b.Property<string>("UStIdNr")
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Webseite")
                        .HasColumnType("TEXT");

                    b.Property<int>("WirtschaftsjahrBeginnMonat")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Firmen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Formularlayout", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AktuelleVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Belegart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Definition")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("Mahnstufe")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("NurMuster")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Standard")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Formularlayouts");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Kunde", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Adresszusatz")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Anrede")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("AnschriftGueltigAb")
                        .HasColumnType("TEXT");

                    b.Property<int?>("BankkontoId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bic")
                        .HasColumnType("TEXT");

                    b.Property<long?>("Debitorennummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailCc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .HasColumnType("TEXT");

                    b.Property<int?>("FormularlayoutId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Iban")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IstMuster")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IstUnternehmer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kostenstelle")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kundennummer")
                        .IsRequired()
                        .HasMaxLength(15)
                        .HasColumnType("TEXT");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Lastschriftart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LeitwegId")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("MandatDatum")
                        .HasColumnType("TEXT");

                    b.Property<string>("MandatsReferenz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nachname")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notiz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Plz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Steuernummer")
                        .HasColumnType("TEXT");

                    b.Property<string>("Strasse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Telefon")
                        .HasColumnType("TEXT");

                    b.Property<string>("UStIdNr")
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Vorname")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ZahlungsbedingungId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ZahlungszielTage")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Debitorennummer")
                        .IsUnique();

                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Kundenanschrift", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Adresszusatz")
                        .HasColumnType("TEXT");

                    b.Property<string>("Anrede")
                        .HasColumnType("TEXT");

                    b.Property<string>("Firmenname")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("GueltigBis")
                        .HasColumnType("TEXT");

                    b.Property<int>("KundeId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Nachname")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Plz")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Strasse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Vorname")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.ToTable("Kundenanschriften");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Layoutversion", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Definition")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErstelltVon")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FormularlayoutId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Nummer")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("FormularlayoutId", "Nummer")
                        .IsUnique();

                    b.ToTable("Layoutversionen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Nummernkreis", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Belegart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Muster")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("NaechsteNummer")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Ruecksetzung")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Belegart")
                        .IsUnique();

                    b.ToTable("Nummernkreise");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Nummernzaehler", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("NaechsteNummer")
                        .HasColumnType("INTEGER");

                    b.Property<int>("NummernkreisId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Zeitraum")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("NummernkreisId", "Zeitraum")
                        .IsUnique();

                    b.ToTable("Nummernzaehler");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Projekt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("AuftragssummeNetto")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Kostenstelle")
                        .HasColumnType("TEXT");

                    b.Property<int>("KundeId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Schlussgerechnet")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("Projekte");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Protokolleintrag", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Aktion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Benutzer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Details")
                        .HasColumnType("TEXT");

                    b.Property<string>("Entitaet")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("EntitaetId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Zeitpunkt");

                    b.HasIndex("Entitaet", "EntitaetId");

                    b.ToTable("Protokoll");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Steuersatz", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BefreiungsgrundCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("BefreiungsgrundText")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("BuSchluessel")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ErloeskontoSkr03")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ErloeskontoSkr04")
                        .HasColumnType("INTEGER");

                    b.Property<DateOnly?>("GueltigAb")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("GueltigBis")
                        .HasColumnType("TEXT");

                    b.Property<string>("Hinweistext")
                        .HasColumnType("TEXT");

                    b.Property<int>("Kategorie")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Land")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Prozent")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Standard")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Steuersaetze");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Textbaustein", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Art")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Belegart")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Standard")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Art", "Belegart");

                    b.ToTable("Textbausteine");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Versandprotokoll", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("An")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Anhaenge")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bcc")
                        .HasColumnType("TEXT");

                    b.Property<int>("BelegId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Benutzer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Betreff")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Cc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Erfolgreich")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Fehlermeldung")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UeberMailprogramm")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UebergabeId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("Zeitpunkt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("BelegId");

                    b.ToTable("Versandprotokolle");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Zahlung", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Art")
                        .HasColumnType("INTEGER");

                    b.Property<int>("BelegId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bemerkung")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Betrag")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Datum")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("FaelligAm")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Skonto")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Storniert")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("StornoVonId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("BelegId");

                    b.ToTable("Zahlungen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Zahlungsbedingung", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Aktiv")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("Skonto1Prozent")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Skonto1Tage")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("Skonto2Prozent")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Skonto2Tage")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Standard")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .HasColumnType("TEXT");

                    b.Property<long>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<int>("ZielTage")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Bezeichnung");

                    b.ToTable("Zahlungsbedingungen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Abo", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Kunde", "Kunde")
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Kunde");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Ansprechpartner", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Kunde", null)
                        .WithMany("Ansprechpartner")
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Artikel", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Steuersatz", "Steuersatz")
                        .WithMany()
                        .HasForeignKey("SteuersatzId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Steuersatz");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Beleg", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Kunde", "Kunde")
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("ERechnung.Core.Model.Projekt", "Projekt")
                        .WithMany()
                        .HasForeignKey("ProjektId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Kunde");

                    b.Navigation("Projekt");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Belegposition", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Beleg", null)
                        .WithMany("Positionen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.ExportBeleg", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Exportprotokoll", null)
                        .WithMany("Belege")
                        .HasForeignKey("ExportprotokollId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Kundenanschrift", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Kunde", null)
                        .WithMany("Anschriften")
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Nummernzaehler", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Nummernkreis", null)
                        .WithMany()
                        .HasForeignKey("NummernkreisId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Projekt", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Kunde", "Kunde")
                        .WithMany()
                        .HasForeignKey("KundeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Kunde");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Versandprotokoll", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Beleg", null)
                        .WithMany("Versandprotokolle")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Zahlung", b =>
                {
                    b.HasOne("ERechnung.Core.Model.Beleg", null)
                        .WithMany("Zahlungen")
                        .HasForeignKey("BelegId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("ERechnung.Core.Model.Beleg", b =>
                {
                    b.Navigation("Positionen");

                    b.Navigation("Versandprotokolle");

                    b.Navigation("Zahlungen");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Exportprotokoll", b =>
                {
                    b.Navigation("Belege");
                });

            modelBuilder.Entity("ERechnung.Core.Model.Kunde", b =>
                {
                    b.Navigation("Anschriften");

                    b.Navigation("Ansprechpartner");
                });
#pragma warning restore 612, 618
        }
    }
}
