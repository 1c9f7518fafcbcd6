using ERechnung.Core.Model;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ERechnung.Core.Layout;

/// <summary>Horizontale Ausrichtung eines Layoutelements.</summary>
public enum Ausrichtung { Links, Mitte, Rechts }

/// <summary>Wann ein Layoutelement gedruckt wird.</summary>
public enum Bedingung
{
    Immer,
    NurRechnungen,
    NurAngebote,
    NurMahnungen,
    NurLieferscheine,
    BeiSkonto,
    BeiReverseCharge,
    BeiKleinunternehmer,
    BeiOeffentlichemAuftraggeber,
}

/// <summary>Art eines Layoutelements.</summary>
public enum Elementtyp
{
    Text,
    Bild,
    Linie,
    Rechteck,
    GiroCode,
    Seitenzahl,
    Sperrflaeche,
    Firmenangaben,
    Firmenlogo,
}

/// <summary>Anordnung der Firmenangaben.</summary>
public enum Firmenanordnung { Untereinander, Spalten, Einzeilig }

/// <summary>Einzelne Angabe aus den Firmendaten.</summary>
public enum Firmenfeld
{
    Name,
    Namenszusatz,
    Anschrift,
    Telefon,
    Email,
    Webseite,
    Bankverbindung,
    AlleBankkonten,
    Steuernummer,
    UStIdNr,
    Geschaeftsfuehrer,
    Handelsregister,
    HaftendePersonen,
}

/// <summary>Einzelne Angabe im Infoblock des Belegs.</summary>
public enum Infofeld
{
    Belegnummer,
    Datum,
    Kundennummer,
    Leistung,
    Bestellnummer,
    Auftragsnummer,
    Lieferscheinnummer,
    Faelligkeit,
    KundeUStIdNr,
    KundeSteuernummer,
    LeitwegId,
    GueltigBis,
    EigeneUStIdNr,
    EigeneSteuernummer,
    Bankverbindung,
    Ansprechpartner,
    Frei,
}

/// <summary>Auf welchen Seiten ein Element gedruckt wird.</summary>
public enum Seitenwahl { ErsteSeite = 0, Folgeseiten = 1, AlleSeiten = 2 }
