namespace ERechnung.Core.Model;

/// <summary>Stammdaten der ausstellenden Firma.</summary>
public class Firma : Entitaet
{
    /// <summary>Gesetzliche Mindestfrist laut § 147 AO.</summary>
    public const int AufbewahrungMindestJahre = 8;

    public string Name { get; set; } = "";
    public string? Namenszusatz { get; set; }
    public string Strasse { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";
    public string Land { get; set; } = "DE";
    public string? Telefon { get; set; }
    public string? Email { get; set; }
    public string? Webseite { get; set; }

    public string? Steuernummer { get; set; }
    public string? UStIdNr { get; set; }
    public string? Handelsregister { get; set; }
    public string? Geschaeftsfuehrer { get; set; }

    /// <summary>Berater- und Mandantennummer für den DATEV-Export.</summary>
    public int? DatevBeraternummer { get; set; }
    public int? DatevMandantennummer { get; set; }

    /// <summary>Haftende Personen, z. B. Gesellschafter.</summary>
    public string? HaftendePersonen { get; set; }
    public string? Bankname { get; set; }
    public string? Iban { get; set; }
    public string? Bic { get; set; }
    public string? GlaeubigerId { get; set; }

    /// <summary>§ 19 UStG – Hinweis „Steuerfrei gemäß § 19 UStG“, Steuer 0,00 €.</summary>
    public bool Kleinunternehmer { get; set; }

    /// <summary>Vorlaufzeit für Lastschrift-Einzugsdatum.</summary>
    public int LastschriftVorlaufTage { get; set; } = 14;

    /// <summary>QR-Code drucken.</summary>
    public bool QrCodeDrucken { get; set; } = true;

    public Kontenrahmen Kontenrahmen { get; set; } = Kontenrahmen.SKR03;

    /// <summary>Monat, in dem das Buchungsjahr beginnt (DATEV-Wirtschaftsjahrfilter).</summary>
    public int WirtschaftsjahrBeginnMonat { get; set; } = 1;

    /// <summary>Länge der Sachkonten laut DATEV-Vorgabe.</summary>
    public int Sachkontenlaenge { get; set; } = 4;

    /// <summary>Aufbewahrungsfrist gemäß Abgabenordnung – 10 Jahre (§ 147 AO).</summary>
    public int AufbewahrungJahre { get; set; } = 10;

    public int StandardZahlungszielTage { get; set; } = 14;
    public byte[]? Logo { get; set; }

    /// <summary>Bankverbindungen der Firma; ein Beleg kann eine davon als Zahlungskonto tragen.</summary>
    public List<Bankkonto> Bankkonten { get; set; } = new();

    /// <summary>Eine Kopie – der Beleg erhält die Bankangaben als Momentaufnahme.</summary>
    public Firma Kopie() => (Firma)MemberwiseClone();

    /// <summary>Die Firmendaten, die auf dem konkreten Beleg erscheinen dürfen: Musterbelege tragen das Musterkonto statt echter Bankdaten, sonst gilt das Zahlungskonto des Belegs, falls angegeben.</summary>
    public Firma FuerBeleg(Beleg b)
    {
        if (b.IstMuster)
        {
            var firma = Kopie();
            firma.Bankname = "Musterbank";
            firma.Iban = "DE12345678901234567890";
            firma.Bic = null!;
            firma.Bankkonten = [new Bankkonto { Bezeichnung = "Musterbank", Bankname = "Musterbank", Iban = "DE12345678901234567890", Standard = true }];
            return firma;
        }

        if (string.IsNullOrWhiteSpace(b.ZahlungskontoIban)) return this;
        var firma2 = Kopie();
        (firma2.Bankname, firma2.Iban, firma2.Bic) = (b.ZahlungskontoBank!, b.ZahlungskontoIban, b.ZahlungskontoBic!);
        return firma2;
    }

    /// <summary>Prüft die Pflichtangaben der Firma (§ 14 UStG) und die Aufbewahrungsfrist.</summary>
    public IReadOnlyList<string> PruefePflichtangaben()
    {
        var hinweise = new List<string>();
        if (string.IsNullOrWhiteSpace(Name)) hinweise.Add("Firmenname fehlt.");
        if (string.IsNullOrWhiteSpace(Strasse) || string.IsNullOrWhiteSpace(Plz) || string.IsNullOrWhiteSpace(Ort))
            hinweise.Add("Vollständige Anschrift der Firma fehlt.");
        if (string.IsNullOrWhiteSpace(Steuernummer) && string.IsNullOrWhiteSpace(UStIdNr))
            hinweise.Add("Steuernummer oder USt-IdNr. der Firma fehlt (§ 14 Abs. 4 Nr. 2 UStG).");
        if (AufbewahrungJahre < AufbewahrungMindestJahre)
            hinweise.Add($"Die Aufbewahrungsfrist von {AufbewahrungJahre} Jahren unterschreitet die gesetzliche Frist von {AufbewahrungMindestJahre} Jahren (§ 147 AO).");
        return hinweise;
    }
}
