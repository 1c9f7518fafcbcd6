namespace ERechnung.Core.Model;

/// <summary>Belegart. Zahlenbereiche trennen Angebote (10), Auftragsbestätigungen (11),
/// Lieferscheine (12) und Mahnungen (20) von der Rechnungsfamilie (1–6).</summary>
public enum Belegart
{
    Rechnung = 1,
    Abschlagsrechnung = 2,
    Schlussrechnung = 3,
    Teilschlussrechnung = 4,
    Rechnungskorrektur = 5,
    Gutschrift = 6,
    Angebot = 10,
    /// <summary>Auftragsbestätigung.</summary>
    Auftragsbestaetigung = 11,
    /// <summary>Lieferschein.</summary>
    Lieferschein = 12,
    Mahnung = 20,
}

/// <summary>Status eines Belegs. Nach der Festschreibung ist der Beleg unveränderlich.</summary>
public enum Belegstatus
{
    Entwurf = 0,
    Festgeschrieben = 1,
    Versendet = 2,
    TeilweiseBezahlt = 3,
    Bezahlt = 4,
    Storniert = 5,
    Angenommen = 10,
    Abgelehnt = 11,
}
