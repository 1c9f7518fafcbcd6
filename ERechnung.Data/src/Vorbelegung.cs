/*
 * Builds the master data for a new installation (tax rates, number ranges, payment terms and text
 * blocks) and adds it to the database. AusfuehrenAsync adds each list only when its table is still
 * empty, and saves all of these additions in one go. It then runs a fixed sequence of one-time
 * migration steps: bank account takeover, customer number unification, number pattern rewrite and
 * sample customer creation. Last, it clears the NurMuster flag on form layouts. The list methods
 * create new objects on every call, so each seeding run inserts fresh entities.
 */
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Data;

/// <summary>
/// Vorbelegung der Stammdaten beim ersten Start: Steuersätze,
/// Nummernkreise, Zahlungsbedingungen, Textbausteine.
/// </summary>
public static class Vorbelegung
{
    /// <summary>
    /// Nine rates, and only the 19 % rate is marked Standard. The two entries without revenue
    /// accounts (zero rate and not taxable in Germany) leave both account properties unset, and
    /// only the 19 %, 7 % and zero-rate entries carry a GueltigAb date.
    /// </summary>
    public static IReadOnlyList<Steuersatz> Steuersaetze() =>
    [
        // Steuersätze mit Erlöskonten SKR03 / SKR04 (steuerart-gerecht).
        new Steuersatz
        {
            // Category letters pair with the VATEX exemption codes in the entries below. Category
            // E appears twice, once for § 4 and once for § 19, and only the later entries set a
            // BefreiungsgrundCode.
            Bezeichnung = "Regelsteuersatz 19 %", Prozent = 19,
            Kategorie = Steuerkategorie.S, Standard = true,
            GueltigAb = new DateOnly(2007, 1, 1),
            ErloeskontoSkr03 = 8400, ErloeskontoSkr04 = 4400
        },
        new Steuersatz
        {
            Bezeichnung = "Ermäßigter Steuersatz 7 %", Prozent = 7,
            Kategorie = Steuerkategorie.S,
            GueltigAb = new DateOnly(1983, 7, 1),
            ErloeskontoSkr03 = 8300, ErloeskontoSkr04 = 4300
        },
        new Steuersatz
        {
            Bezeichnung = "Nullsatz 0 % (§ 12 Abs. 3 UStG)", Prozent = 0,
            Kategorie = Steuerkategorie.Z,
            Hinweistext = "Umsatzsteuer 0 % gemäß § 12 Abs. 3 UStG",
            GueltigAb = new DateOnly(2023, 1, 1)
        },
        new Steuersatz
        {
            Bezeichnung = "Steuerfrei nach § 4 UStG", Prozent = 0,
            Kategorie = Steuerkategorie.E,
            BefreiungsgrundText = "Steuerfreier Umsatz nach § 4 UStG",
            Hinweistext = "Steuerfreier Umsatz nach § 4 UStG",
            ErloeskontoSkr03 = 8100, ErloeskontoSkr04 = 4100
        },
        new Steuersatz
        {
            Bezeichnung = "Reverse Charge § 13b UStG", Prozent = 0,
            Kategorie = Steuerkategorie.AE,
            BefreiungsgrundCode = "VATEX-EU-AE",
            BefreiungsgrundText = "Steuerschuldnerschaft des Leistungsempfängers",
            Hinweistext = "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG)",
            ErloeskontoSkr03 = 8337, ErloeskontoSkr04 = 4337
        },
        new Steuersatz
        {
            Bezeichnung = "Kleinunternehmer § 19 UStG", Prozent = 0,
            Kategorie = Steuerkategorie.E,
            BefreiungsgrundText = "Kleinunternehmer gemäß § 19 UStG",
            Hinweistext = "Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.",
            ErloeskontoSkr03 = 8195, ErloeskontoSkr04 = 4185
        },
        new Steuersatz
        {
            Bezeichnung = "Innergemeinschaftliche Lieferung", Prozent = 0,
            Kategorie = Steuerkategorie.K,
            BefreiungsgrundCode = "VATEX-EU-IC",
            BefreiungsgrundText = "Innergemeinschaftliche Lieferung",
            Hinweistext = "Steuerfreie innergemeinschaftliche Lieferung (§ 4 Nr. 1 "
                + "Buchst. b i. V. m. § 6a UStG)",
            ErloeskontoSkr03 = 8125, ErloeskontoSkr04 = 4125
        },
        new Steuersatz
        {
            Bezeichnung = "Ausfuhrlieferung Drittland", Prozent = 0,
            Kategorie = Steuerkategorie.G,
            BefreiungsgrundCode = "VATEX-EU-G",
            BefreiungsgrundText = "Ausfuhrlieferung",
            Hinweistext = "Steuerfreie Ausfuhrlieferung (§ 4 Nr. 1 Buchst. a i. V. m. § 6 UStG)",
            ErloeskontoSkr03 = 8120, ErloeskontoSkr04 = 4120
        },
        new Steuersatz
        {
            Bezeichnung = "Nicht im Inland steuerbar", Prozent = 0,
            Kategorie = Steuerkategorie.O,
            BefreiungsgrundCode = "VATEX-EU-O",
            BefreiungsgrundText = "Nicht im Inland steuerbare Leistung",
            Hinweistext = "Nicht im Inland steuerbare Leistung"
        }
    ];

    /// <summary>
    /// One range per Belegart, each using the parenthesised placeholders (JJJJ) and (####). Because
    /// these patterns contain no "{", NummernmusterUmstellenAsync never rewrites them.
    /// </summary>
    public static IReadOnlyList<Nummernkreis> Nummernkreise() =>
    [
        new Nummernkreis { Belegart = Belegart.Rechnung, Muster = "RE-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Abschlagsrechnung, Muster = "AR-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Schlussrechnung, Muster = "SR-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Teilschlussrechnung, Muster = "TS-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Rechnungskorrektur, Muster = "RK-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Gutschrift, Muster = "GS-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Angebot, Muster = "AN-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Auftragsbestaetigung, Muster = "AB-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Lieferschein, Muster = "LS-(JJJJ)-(####)" },
        new Nummernkreis { Belegart = Belegart.Mahnung, Muster = "MA-(JJJJ)-(####)" },
    ];

    /// <summary>
    /// Five terms: due immediately, 14 days (the default), 30 days, 30 days with one discount tier,
    /// and 30 days with two tiers. Bedingung fills in each label.
    /// </summary>
    public static IReadOnlyList<Zahlungsbedingung> Zahlungsbedingungen() =>
    [
        // Die Anzeigetexte entstehen aus derselben Quelle wie auf der Rechnung.
        Bedingung(0),
        Bedingung(14, standard: true),
        Bedingung(30),
        Bedingung(30, p1: 2, t1: 10),
        Bedingung(30, p1: 3, t1: 8, p2: 2, t2: 14)
    ];

    /// <summary>
    /// Vorbelegte Textbausteine: Pflichtangaben, Bankverbindung sowie
    /// Einleitungs- und Schlusstexte für Rechnung und Angebot.
    /// </summary>
    public static IReadOnlyList<Textbaustein> Textbausteine() =>
    [
        new Textbaustein
        {
            // {Firma.…} placeholders sit inside [[ … ]] segments, and those segments can nest. In
            // the bank line, [[{Firma.Bank} · ]] lies inside the outer pair. The same bank line is
            // repeated verbatim in the next block.
            Bezeichnung = "Pflichtangaben (Standard)", Art = Textbausteinart.Pflichtangaben,
            Standard = true,
            Text = "{Firma.Name} · {Firma.Strasse} · {Firma.Plz} {Firma.Ort}"
                + "[[ · Geschäftsführung: {Firma.Geschaeftsfuehrer}]][[ · {Firma.Handelsregister}]]\n"
                + "[[Steuernummer {Firma.Steuernummer}]][[ · USt-IdNr. {Firma.UStIdNr}]]\n"
                + "[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]"
        },
        new Textbaustein
        {
            Bezeichnung = "Bankverbindung", Art = Textbausteinart.Zahlungstext,
            Text = "[[Bankverbindung: [[{Firma.Bank} · ]]IBAN {Firma.Iban}[[ · BIC {Firma.Bic}]]]]\n"
                + "Verwendungszweck: {Beleg.Nummer}"
        },
        new Textbaustein
        {
            Bezeichnung = "Rechnung – Einleitung", Art = Textbausteinart.Kopftext,
            Belegart = Belegart.Rechnung, Standard = true,
            Text = "Sehr geehrte Damen und Herren,\n"
                + "für unsere Leistungen erlauben wir uns, Ihnen Folgendes in Rechnung zu stellen:"
        },
        new Textbaustein
        {
            Bezeichnung = "Rechnung – Dank", Art = Textbausteinart.Fusstext,
            Belegart = Belegart.Rechnung, Standard = true,
            Text = "Vielen Dank für Ihren Auftrag."
        },
        new Textbaustein
        {
            Bezeichnung = "Angebot – Einleitung", Art = Textbausteinart.Kopftext,
            Belegart = Belegart.Angebot, Standard = true,
            Text = "Sehr geehrte Damen und Herren,\n"
                + "vielen Dank für Ihre Anfrage. Gerne bieten wir Ihnen an:"
        },
        new Textbaustein
        {
            Bezeichnung = "Angebot – Gültigkeit", Art = Textbausteinart.Fusstext,
            Belegart = Belegart.Angebot, Standard = true,
            Text = "[[Dieses Angebot ist gültig bis zum {Beleg.GueltigBis}. ]]"
                + "Wir freuen uns auf Ihren Auftrag."
        }
    ];

    /// <summary>Nur anlegen, wenn die jeweilige Tabelle noch leer ist.</summary>
    public static async Task AusfuehrenAsync(ERechnungDbContext db, CancellationToken ct = default)
    {
        // Each table is checked on its own, so a table holding even one row is left completely
        // untouched, including rows the user has edited or deleted. The adds are only staged here
        // and are written by the SaveChangesAsync further down.
        if (!await db.Steuersaetze.AnyAsync(ct))
            db.Steuersaetze.AddRange(Steuersaetze());
        if (!await db.Nummernkreise.AnyAsync(ct))
            db.Nummernkreise.AddRange(Nummernkreise());
        if (!await db.Zahlungsbedingungen.AnyAsync(ct))
            db.Zahlungsbedingungen.AddRange(Zahlungsbedingungen());
        if (!await db.Textbausteine.AnyAsync(ct))
            db.Textbausteine.AddRange(Textbausteine());
        // This block is checked by content, not by an empty table, so databases seeded before it
        // existed receive it too. The query sees only stored rows, and none of the six staged
        // blocks contain the placeholder. If a user deletes or edits away every block with
        // {Leistungszeitraum}, it is added again on the next start.
        if (!await db.Textbausteine.AnyAsync(
                     t => t.Text.Contains("{Leistungszeitraum}"), ct))
        {
            // Einleitung für Monatsrechnungen, die den Leistungszeitraum nennt.
            db.Textbausteine.Add(new Textbaustein
            {
                Art = Textbausteinart.Kopftext,
                Bezeichnung = "Monatsrechnung (Leistungszeitraum)",
                Text = "Sehr geehrte Damen und Herren,\n"
                    + "für den Leistungszeitraum "
                    + "{Leistungszeitraum}"
                    + " stellen wir Ihnen folgende Leistungen in Rechnung:"
            });
        }
        // This single save writes every staged seed before the later steps query the same tables.
        // Each later step saves its own changes.
        await db.SaveChangesAsync(ct);
        // Customer numbers are unified before the sample customer is created, so the free-number
        // check in MusterkundeAnlegenAsync sees the already unified numbers.
        await BankkontoUebernehmenAsync(db, ct);
        await KundennummernVereinheitlichenAsync(db, ct);
        await NummernmusterUmstellenAsync(db, ct);
        await MusterkundeAnlegenAsync(db, ct);
        // ExecuteUpdateAsync runs as a direct database update: it bypasses the change tracker and
        // needs no SaveChangesAsync.
        await db.Formularlayouts.Where(l => l.NurMuster)
            .ExecuteUpdateAsync(u => u.SetProperty(l => l.NurMuster, false), ct);

    }

    /// <summary>
    /// Legt den fiktiven Musterkunden einmalig an – mit der ersten freien
    /// Kundennummer aus 99999, 999999 …, falls noch kein Musterkunde im Bestand
    /// steht (bestehende Kunden werden nie verändert).
    /// </summary>
    private static async Task MusterkundeAnlegenAsync(
        ERechnungDbContext db, CancellationToken ct)
    {
        // The IstMuster flag is the only guard. If the sample customer is deleted, it is created
        // again on the next start.
        if (await db.Kunden.AnyAsync(k => k.IstMuster, ct))
            return;
        // Every customer number is loaded into memory for the free-number check.
        var vergeben = (await db.Kunden.Select(k => k.Kundennummer).ToListAsync(ct))
            .ToHashSet();
        // Vorzugsweise das klassische Muster 99999; bei Kollision aufsteigend.
        string? nummer = new[] { "99999", "999999", "9999999", "99999999" }
            .FirstOrDefault(n => !vergeben.Contains(n));
        // If all four candidates are taken, no sample customer is created, and the attempt is
        // repeated on every start.
        if (nummer is null)
            return;
        db.Kunden.Add(Core.Lizenzierung.Musterkunde.Erstellen(nummer));
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Einmaliger Übergang alter Nummernmuster in die neue Schreibweise:
    /// Enthält ein Nummernkreis noch geschweifte Klammern, wird sein Muster
    /// umgeschrieben. Andere Muster werden nie berührt.
    /// </summary>
    private static async Task NummernmusterUmstellenAsync(
        ERechnungDbContext db, CancellationToken ct)
    {
        // Any pattern containing "{" anywhere is converted through NeueSchreibweise, and the save
        // runs only when at least one pattern changed.
        var alte = await db.Nummernkreise.Where(n => n.Muster.Contains("{")).ToListAsync(ct);
        foreach (var n in alte)
            n.Muster = Core.Nummern.Nummernformat.NeueSchreibweise(n.Muster);
        if (alte.Count > 0)
            await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Übernimmt – falls noch keine Bankkonten gepflegt sind – die bank-
    /// verbindlichen Angaben des Unternehmensstamms als Standard-Bankkonto
    /// (einmalig nach der Einführung der Bankkonten).
    /// </summary>
    private static async Task BankkontoUebernehmenAsync(
        ERechnungDbContext db, CancellationToken ct)
    {
        // The takeover happens only while there is no bank account at all, so a user who deleted
        // every account gets one back from the company data.
        if (await db.Bankkonten.AnyAsync(ct))
            return;
        // FirstOrDefaultAsync without an ordering takes whichever company row the database returns
        // first. AsNoTracking means the following save inserts only the new account and never
        // touches the company row.
        var firma = await db.Firmen.AsNoTracking().FirstOrDefaultAsync(ct);
        // A blank IBAN means there is nothing to take over.
        if (firma is null || string.IsNullOrWhiteSpace(firma.Iban))
            return;
        // The label falls back to "Geschäftskonto" when the bank name is blank; otherwise the bank
        // name doubles as the label.
        db.Bankkonten.Add(new Bankkonto
        {
            Bezeichnung = string.IsNullOrWhiteSpace(firma.Bankname)
                ? "Geschäftskonto"
                : firma.Bankname,
            Bankname = firma.Bankname,
            Iban = firma.Iban,
            Bic = firma.Bic,
            Standard = true
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Einmalige Vereinheitlichung: Die Kundennummer entspricht stets der
    /// Debitorennummer. Abweichende Kunden erhalten ihre Debitorennummer als
    /// Kundennummer; fehlt diese, wird die nächste freie Debitorennummer
    /// (mindestens 10001) vergeben.
    /// </summary>
    public static async Task KundennummernVereinheitlichenAsync(
        ERechnungDbContext db, CancellationToken ct = default)
    {
        // All customers are loaded and tracked, because the number assignments below need the full
        // list.
        var kunden = await db.Kunden.ToListAsync(ct);
        // A customer deviates when it has no Debitorennummer or when its Kundennummer is not the
        // invariant decimal text of that number. For example, debtor 10005 with "K-10005"
        // deviates, while debtor 10005 with "10005" does not.
        var abweichend = kunden.Where(k => k.Debitorennummer is null
            || k.Kundennummer != k.Debitorennummer.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture)).ToList();
        if (abweichend.Count == 0)
            return;
        // Kollisionen vermeiden: Übergang über temporäre Nummern.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Every deviating customer first gets "~" plus its Id and these are saved, so a number
        // still held by one deviating customer is released before another takes it.
        foreach (var k in abweichend)
            k.Kundennummer = $"~{k.Id}";
        await db.SaveChangesAsync(ct);
        // The new numbering starts one above the larger of 10000 and the highest Debitorennummer
        // among non-sample customers; missing numbers count as 0. For example, a highest value of
        // 10042 gives 10043, and no numbers at all gives 10001.
        long naechste = Math.Max(10000L, kunden.Where(k => !k.IstMuster)
            .Select(k => k.Debitorennummer ?? 0).DefaultIfEmpty(0).Max()) + 1;
        foreach (var k in abweichend)
        {
            // Only customers without a Debitorennummer draw a new one, counting up in list order.
            // Customers that already have one keep it and take its text as their Kundennummer.
            k.Debitorennummer ??= naechste++;
            k.Kundennummer = k.Debitorennummer.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        }
        // If this save or the commit fails, disposing the uncommitted transaction rolls back, so
        // the temporary "~" numbers are never kept.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// ziel is the net payment period in days. p1/t1 and p2/t2 are the percent and days of two
    /// optional discount tiers, and standard marks the default term.
    /// </summary>
    internal static Zahlungsbedingung Bedingung(int ziel, decimal? p1 = null, int? t1 = null,
        decimal? p2 = null, int? t2 = null, bool standard = false)
    {
        var bedingung = new Zahlungsbedingung
        {
            ZielTage = ziel,
            Skonto1Prozent = p1,
            Skonto1Tage = t1,
            Skonto2Prozent = p2,
            Skonto2Tage = t2,
            Standard = standard
        };
        // The label is derived from the finished object, so it must come after all properties are
        // set. The same routine produces the text used on invoices.
        bedingung.Bezeichnung = Core.Texte.Zahlungstexte.Kurzbezeichnung(bedingung);
        return bedingung;
    }
}
