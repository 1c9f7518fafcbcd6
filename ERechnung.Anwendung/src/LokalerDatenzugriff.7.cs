/*
 * Saves print layouts with a version history and a check against overwriting another user's
 * changes, and builds PDF previews from a stored document or a generated sample. It also imports
 * licence keys, starts the one-time trial and decides when only sample data may be used. Each
 * method opens its own short-lived DbContext from _factory. Every public method calls Pruefe with
 * a required permission before it reads or writes anything. The licence helpers all start from
 * LizenzstandAsync and, where sample use is allowed, combine it with the IstMuster flag of a
 * customer or document.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ERechnung.Core.Berechnung;
using ERechnung.Core.Belege;
using ERechnung.Core.Dienste;
using ERechnung.Core.Layout;
using ERechnung.Core.Lizenzierung;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Data;
using ERechnung.Export.ERechnung;
using ERechnung.Export.Pdf;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Anwendung;

/// <summary>
/// Der lokale Datenzugriff. Hält einen DbContext jeweils nur für einen einzelnen Vorgang.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    // ------------------------------------------------------------ Berichte — Layout speichern

public async Task<LayoutSpeicherergebnis> LayoutSpeichernAsync(
        Formularlayout layout, Layoutdefinition definition, CancellationToken ct = default)
    {
        // Editing layouts needs the settings permission, and a blank name is rejected before any
        // other check or database work.
        Pruefe(Recht.Einstellungen);
        if (string.IsNullOrWhiteSpace(layout.Name))
            throw new EingabeFehlerException(["Bitte einen Namen für das Layout angeben."]);

        // Die Vorprüfung entscheidet darüber, ob gespeichert werden darf: Fehler blockieren,
        // alle übrigen Meldungen gehen als Hinweise mit dem Ergebnis zurück.
        bool istBeleg = layout.Belegart is not { } art || new Beleg {Art = art}.IstRechnungsbeleg;
        // A layout with no document type is checked as an invoice document. With a type, a
        // throwaway Beleg reports whether that type counts as one.
        var meldungen = definition.Pruefe(istBeleg);
        var fehler = meldungen.Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text).ToList();
        // Image elements with non-empty bytes that PdfBild cannot read become extra errors, named
        // by the element name or "Bild". Null or empty images are not checked here.
        foreach (var bildelement in definition.Elemente.Where(
                     e => e.Typ == Elementtyp.Bild && e.Bild is { Length: > 0 } bild
                         && !PdfBild.IstLesbar(e.Bild!)))
            fehler.Add($"Das Bild „{bildelement.Name ?? "Bild"}“ hat ein nicht unterstütztes Format.");
        // All errors, from the definition and the images, are thrown together in one exception
        // before anything is written.
        if (fehler.Count > 0)
            throw new EingabeFehlerException(fehler);

        // Versioning below compares this JSON string with the stored definition.
        var json = definition.AlsJson();

        await using var db = await _factory.CreateDbContextAsync(ct);
        Formularlayout eintrag;
        // Id 0 marks a new layout that is added here. Any other Id loads the stored row and
        // overwrites its fields.
        if (layout.Id == 0)
        {
            eintrag = new Formularlayout
            {
                Name = layout.Name.Trim(),
                Belegart = layout.Belegart,
                Standard = layout.Standard,
                Aktiv = layout.Aktiv,
                Mahnstufe = layout.Belegart == Belegart.Mahnung ? layout.Mahnstufe : null,
            };
            db.Formularlayouts.Add(eintrag);
        }
        else
        {
            // SingleAsync throws if no row has this Id.
            eintrag = await db.Formularlayouts.SingleAsync(l => l.Id == layout.Id, ct);
            // Sets the original Version to the value the caller loaded, so the concurrency check
            // compares against that version and not the row just read. If someone saved in
            // between, SaveChanges raises DbUpdateConcurrencyException.
            db.Entry(eintrag).Property(l => l.Version).OriginalValue = layout.Version;
            eintrag.Name = layout.Name.Trim();
            eintrag.Belegart = layout.Belegart;
            eintrag.Standard = layout.Standard;
            eintrag.Aktiv = layout.Aktiv;
            // Only dunning letters keep a dunning level; every other type stores null.
            eintrag.Mahnstufe = layout.Belegart == Belegart.Mahnung ? layout.Mahnstufe : null;
        }
        // Saving through this method always clears NurMuster.
        eintrag.NurMuster = false;

        // Jede inhaltliche Änderung erzeugt eine neue Version.
        var geaendert = eintrag.Definition != json;
        // The version counter rises only when the JSON differs or the entry has never had a
        // version. A new layout goes from 0 to 1, and resaving identical JSON at version 3 stays
        // at 3.
        if (geaendert || eintrag.AktuelleVersion == 0)
        {
            eintrag.AktuelleVersion++;
            eintrag.Definition = json;
        }
        // Other layouts with the same type and dunning level lose their default flag, and this is
        // saved together with this layout. For a new layout the Id is still 0, so every existing
        // match is cleared.
        if (eintrag.Standard)
            foreach (var anderer in await db.Formularlayouts.Where(l => l.Id != eintrag.Id && l.Standard
                         && l.Belegart == eintrag.Belegart && l.Mahnstufe == eintrag.Mahnstufe).ToListAsync(ct))
                anderer.Standard = false;  // nur eine Vorgabe je Belegart (und Mahnstufe)

        // This first save also gives a new layout its Id, which the version row below needs.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        {
            // The concurrency conflict is turned into a message asking the user to reload.
            throw new InvalidOperationException(
                "Das Layout wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden.");
        }

        // Jede Version wird zusätzlich als eigener Eintrag gesichert.
        if (geaendert || !await db.Layoutversionen.AnyAsync(
                v => v.FormularlayoutId == eintrag.Id && v.Nummer == eintrag.AktuelleVersion, ct))
        {
            // A version row is added when the content changed, or when the current number has no
            // row yet, as on the first save of a new layout.
            db.Layoutversionen.Add(new Layoutversion
            {
                FormularlayoutId = eintrag.Id, Nummer = eintrag.AktuelleVersion, Definition = json,
                ErstelltAm = _zeit.GetLocalNow().DateTime, ErstelltVon = Benutzer.Anmeldename,
            });
            await db.SaveChangesAsync(ct);
        }
        // The audit entry is written on every successful save, even when the version did not
        // change.
        await _protokoll.SchreibeAsync("Formularlayout", eintrag.Id, Protokollaktion.Geaendert,
            $"{eintrag.Name}, Version {eintrag.AktuelleVersion}", ct);

        // Only non-error messages are left here, because any error has already thrown.
        var hinweise = meldungen.Where(m => m.Schwere != Schwere.Fehler).ToList();
        return new LayoutSpeicherergebnis(eintrag, hinweise);
    }

    /// <summary>
    /// Erzeugt die Druckvorschau eines (ungespeicherten) Layouts mit einem gewählten Beleg oder,
    /// ohne Beleg, mit Beispieldaten der gewählten Belegart.
    /// </summary>
    public async Task<byte[]> LayoutVorschauAsync(Layoutdefinition definition, Belegart art,
        int? belegId, Briefkopf briefkopf, CancellationToken ct = default)
    {
        // A preview needs only document-editing permission, not the settings permission that
        // saving needs.
        Pruefe(Recht.Belegbearbeitung);
        // The company is loaded first because the sample document needs it for its default tax
        // rate. It is replaced further down by the company data valid for the document.
        var firma = await FirmaAsync(ct);
        var beleg = belegId is { } id
            ? await BelegLadenAsync(id, ct)
            : await BeispielbelegAsync(art, firma, ct);
        // Ohne Beleg-Nr. ersatzweise „ENTWURF“ als Vorschauwert.
        beleg.Nummer ??= "ENTWURF";
        // The mandatory-text default and the company lookup both use this context.
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Der Standardtext kommt aus den Einstellungen.
        beleg.Pflichtangabentext ??= await Festschreibung.StandardPflichtangabenAsync(db, ct);
        // Rechnungsverweise gibt es nur für gespeicherte Belege.
        var verweise = beleg.Id > 0 ? (await _festschreibung.OptionenAsync(beleg, ct)).Verweise : [];
        // Die Vorschau druckt die Firmendaten, die für diesen Beleg gelten.
        firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        // The unsaved definition passed in is rendered with the current local time. Nothing is
        // stored.
        return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, _zeit.GetLocalNow().DateTime, verweise, definition);
    }

    /// <summary>
    /// Bildet aus der Stammdatei und den Einstellungen einen Beleg zum schnellen Testen der Layoutdarstellung.
    /// </summary>
    private async Task<Beleg> BeispielbelegAsync(Belegart art, Firma firma, CancellationToken ct)
    {
        // A fixed cash-discount rate for the sample document.
        const decimal skontoProzent = 2m;
        // The configured tax rates; the default rate for the sample is chosen from them.
        var steuersaetze = await ListeAsync<Steuersatz>(ct);
        var beleg = new Beleg
        {
            Art = art,
            Nummer = "MUSTER-0001",
            Datum = Heute,
            LeistungsdatumVon = Heute.AddDays(-3),
            KundeKundennummer = "10001",
            EmpfaengerFirma = "Musterkunde GmbH",
            EmpfaengerName = "Frau Erika Beispiel",
            EmpfaengerStrasse = "Beispielweg 1",
            EmpfaengerPlz = "12345",
            EmpfaengerOrt = "Musterstadt",
            Betreff = "Beispiel für die Layoutvorschau",
            Bestellnummer = "B-4711",
            ZahlungszielTage = 14,
            SkontoProzent = skontoProzent,
            SkontoTage = 7,
            Mahnstufe = art == Belegart.Mahnung ? 1 : null,
            GueltigBis = art == Belegart.Angebot ? Heute.AddDays(30) : null,
            AbschlagNummer = art == Belegart.Abschlagsrechnung ? 1 : null,
            Kopftext = "Sehr geehrte Damen und Herren,\nvielen Dank für Ihren Auftrag. Wir berechnen Ihnen:",
            Fusstext = "Vielen Dank für Ihr Vertrauen.",
        };
        // Uses the company's default rate for the document date, otherwise the first listed rate.
        // With no rates at all, First throws InvalidOperationException.
        var satz = Belegvorlage.StandardSteuersatz(steuersaetze, firma, beleg.Datum) ?? steuersaetze.First();
        // Three fixed line items. Their net total is 189 + 2.5 × 78 + 4 × 24.9 = 189 + 195 + 99.60
        // = 483.60.
        foreach (var (bezeichnung, menge, preis) in new[]
        {
            ("Wartung Heizungsanlage", 1m, 189m),
            ("Arbeitszeit Meister", 2.5m, 78m),
            ("Thermostatventil", 4m, 24.9m),
        })
        {
            var position = new Belegposition
            {
                Bezeichnung = bezeichnung, Menge = menge,
                EinzelpreisNetto = preis, Einheit = "H87",
            };
            // Each item takes the chosen tax rate, with the company's chart of accounts passed in.
            position.UebernehmeSteuersatz(satz, firma.Kontenrahmen);
            beleg.Positionen.Add(position);
        }
        // Positions are renumbered after all items are added.
        Belegvorlage.Neunummerieren(beleg.Positionen);

        // The sample is never saved and keeps Id 0, so the preview skips invoice references for
        // it.
        return beleg;
    }

    // ------------------------------------------------------------ Programm aktualisieren

    /// <summary>
    /// Die Programmversion aus der AssemblyInformationalVersion (ohne den Teil hinter „+“),
    /// ersatzweise „0“.
    /// </summary>
    private static string Programmversion =>
        typeof(LokalerDatenzugriff).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0";

    // ------------------------------------------------------------ Lizenzierung

    public async Task<Lizenzstand> LizenzEinspielenAsync(string schluessel, CancellationToken ct = default)
    {
        // Importing a licence needs the settings permission.
        Pruefe(Recht.Einstellungen);
        // A null result from Lesen with the verification key rejects the key.
        var lizenz = Lizenzschluessel.Lesen(schluessel, Lizenzpruefschluessel)
            ?? throw new EingabeFehlerException(["Der Lizenzschlüssel ist ungültig. Bitte vollständig kopieren (beide Teile, durch einen Punkt getrennt)."]);
        // A key issued for another product is refused, and its product text is shown.
        if (!lizenz.GehoertZu("renvera"))
            throw new EingabeFehlerException([
                $"Dieser Lizenzschlüssel gehört zu einem anderen Produkt („{lizenz.ProduktOderStandard}“), nicht zu RenveRa."]);
        // Only dates before today count as expired, so a licence whose GueltigBis is today is
        // still accepted.
        if (lizenz.GueltigBis < Heute)
            throw new EingabeFehlerException([$"Diese Lizenz ist bereits am {lizenz.GueltigBis:dd.MM.yyyy} abgelaufen."]);
        // The licence must match the company name stored in the company data.
        var firmenname = (await FirmaAsync(ct)).Name;
        if (!lizenz.GiltFuer(firmenname))
            throw new EingabeFehlerException([
                $"Diese Lizenz gilt für {lizenz.Firmentext}, nicht für „{firmenname}“ (Firmendaten). "
                + "Bitte den Firmennamen prüfen oder beim Hersteller eine Lizenz für diese Firma anfordern."]);

        // The key is stored only after every check has passed, with all whitespace removed:
        // "abc.\n def" becomes "abc.def".
        await EinstellungInternAsync("Lizenz.Schluessel",
            // Zeilenumbrüche und Leerzeichen (etwa aus einer Mail) fallen heraus.
            new string(schluessel.Where(c => !char.IsWhiteSpace(c)).ToArray()), ct);
        // The audit entry records the licence number, company, modules, seats and end date.
        await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
            $"Lizenz {lizenz.Lizenznummer} eingespielt ({lizenz.Firmentext}): {lizenz.Moduletext}, "
            + $"{lizenz.Arbeitsplaetze} Arbeitsplätze, gültig bis {lizenz.GueltigBis:dd.MM.yyyy}", ct);
        // Mit konfiguriertem Lizenzserver gleich online abgleichen.
        return Lizenzserver == null ? await LizenzstandAsync(ct) : await LizenzOnlineAbgleichenAsync(ct: ct);
    }

    /// <summary>
    /// Gleicht die Lizenz mit dem Lizenzserver ab, sofern seit dem letzten Versuch mindestens
    /// 20 Stunden vergangen sind; sonst gilt der lokale Lizenzstand.
    /// </summary>
    public async Task<Lizenzstand> LizenzAutomatischAbgleichenAsync(CancellationToken ct = default)
    {
        // The automatic check needs only document-editing permission. Without a configured licence
        // server it returns the local state.
        Pruefe(Recht.Belegbearbeitung);
        if (Lizenzserver == null)
            return await LizenzstandAsync(ct);
        // The last online attempt is read as a stored count of UTC ticks.
        string? versuch;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            versuch = await db.Einstellungen.AsNoTracking()
                .Where(e => e.Schluessel == "Lizenz.Online.Versuch")
                .Select(e => e.Wert).SingleOrDefaultAsync(ct);
        }
        // An attempt 5 hours ago gives 5 × TicksPerHour, which is under the 20-hour limit, so the
        // local state is returned. A missing or unparsable value, or a negative difference when
        // the clock is behind the stored time, leads to an online sync.
        if (long.TryParse(versuch, NumberStyles.None, CultureInfo.InvariantCulture, out var versuchTicks)
            && _zeit.GetUtcNow().UtcTicks - versuchTicks is >= 0L and < 20 * TimeSpan.TicksPerHour)
            return await LizenzstandAsync(ct);
        // Otherwise the online sync runs, with its default arguments.
        return await LizenzOnlineAbgleichenAsync(ct: ct);
    }

    /// <summary>Startet die einmalige 3-Monats-Testphase mit einem Testcode.</summary>
    public async Task<Lizenzstand> TestphaseStartenAsync(string testcode, CancellationToken ct = default)
    {
        // Starting the trial needs the settings permission.
        Pruefe(Recht.Einstellungen);
        // Any non-empty start date means the trial for this database has already been used, and no
        // second start is allowed.
        var bereitsGestartet = await EinstellungAsync("Lizenz.Testbeginn", ct);
        if (bereitsGestartet is { Length: > 0 })
            throw new EingabeFehlerException([
                $"Die Testphase dieser Datenbank wurde bereits am {DateOnly.Parse(bereitsGestartet, CultureInfo.InvariantCulture):dd.MM.yyyy} gestartet. "
                + "Zum Weiterarbeiten bitte eine Lizenz einspielen."]);
        // Whether the code is valid is checked against today's date.
        if (!Testcode.Pruefe(testcode, Heute))
            throw new EingabeFehlerException([
                "Der Testcode ist ungültig oder gilt nicht mehr (für jedes Halbjahr gibt es einen eigenen Code)."]);
        // The start date is stored in the round-trip "O" format, which the invariant Parse above
        // reads back.
        await EinstellungInternAsync("Lizenz.Testbeginn", Heute.ToString("O", CultureInfo.InvariantCulture), ct);
        // The log shows the end of the trial, three months after today.
        await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
            $"Testphase gestartet (bis {Heute.AddMonths(3):dd.MM.yyyy})", ct);
        return await LizenzstandAsync(ct);
    }

    /// <summary>Das Modul, dessen Lizenz die Belegart braucht.</summary>
    private static string? ModulFuer(Belegart art) => art switch
    {
        Belegart.Mahnung => "mahnwesen-op",
        _ => null,
    };

    /// <summary>
    /// Builds the message for a missing module, using the display name from Modulkatalog.
    /// </summary>
    private static string ModulFehlt(string modul) =>
        "Dafür wird das Modul „" + Modulkatalog.Name(modul) + "“ benötigt. Es kann zur Lizenz hinzugebucht werden.";

    /// <summary>
    /// Prüft die Lizenz für einen Zugriff. Mit erlaubter Musternutzung genügt ohne nutzbare
    /// Lizenz ein Musterkunde, und ein fehlendes Modul sperrt nicht.
    /// </summary>
    private async Task LizenzPruefenAsync(bool muster, int? kundeId, string? modul, CancellationToken ct)
    {
        // All three checks work on one licence state read here.
        var stand = await LizenzstandAsync(ct);
        // Bei zurückgestellter Uhr gibt es keinen Zugriff, auch nicht für Musterkunden.
        if (stand.UhrZurueckgestellt)
            throw new LizenzFehlerException(stand.Text);
        // An unusable licence still passes when sample use is allowed and the customer is a sample
        // customer. With no customer id, it blocks.
        if ((!stand.Nutzbar) && !(muster && await IstMusterkundeAsync(kundeId, ct)))
            throw new LizenzFehlerException(stand.Text);
        // A missing module blocks only when sample use is not allowed.
        if (modul is not null && !stand.Hat(modul) && !muster)
            throw new LizenzFehlerException(ModulFehlt(modul));
    }

    /// <summary>Nur der Modulzugriff; Musterkunden genügen nicht.</summary>
    private async Task ModulPruefenAsync(string modul, CancellationToken ct)
    {
        // The sample flag and sample customers are ignored here; only the licensed module counts.
        if (!(await LizenzstandAsync(ct)).Hat(modul))
            throw new LizenzFehlerException(ModulFehlt(modul));
    }

    /// <summary>Ermittelt (für den Musterhinweis) ob die Funktion auf Musternutzung umschaltet.</summary>
    private async Task<bool> MusterFuerAsync(int? kundeId, CancellationToken ct)
        => await IstMusterkundeAsync(kundeId, ct) || !(await LizenzstandAsync(ct)).Nutzbar;

    /// <summary>
    /// A document that exists and is marked IstMuster returns true.
    /// </summary>
    private async Task<bool> IstMusterbelegAsync(int? belegId, CancellationToken ct)
    {
        // No document id means not a sample document.
        if (belegId is not { } id)
            return false;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown id gives the default, false.
        return await db.Belege.AsNoTracking().Where(b => b.Id == id).Select(b => b.IstMuster).SingleOrDefaultAsync(ct);
    }

    /// <summary>Ohne das Modul für Mahnwesen und offene Posten gibt es nur Musternutzung.</summary>
    private async Task<bool> NurMusterAsync(CancellationToken ct) => !(await LizenzstandAsync(ct)).Hat("mahnwesen-op");

    /// <summary>Musterhinweis für ein Projekt, ermittelt über dessen Kunden.</summary>
    private async Task<(bool Muster, int? KundeId)> ProjektMusterAsync(int projektId, CancellationToken ct)
    {
        // Looks up the project's customer in its own short-lived context.
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown project gives a null customer id, so the result depends only on whether the
        // licence is usable.
        var kundeId = await db.Projekte.AsNoTracking().Where(p => p.Id == projektId).Select(p => p.KundeId).SingleOrDefaultAsync(ct);
        return (await MusterFuerAsync(kundeId, ct), kundeId);
    }

    /// <summary>
    /// A customer that exists and is marked IstMuster returns true.
    /// </summary>
    private async Task<bool> IstMusterkundeAsync(int? kundeId, CancellationToken ct)
    {
        // No customer id means not a sample customer.
        if (kundeId is not { } id)
            return false;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown customer id gives false.
        return await db.Kunden.AsNoTracking().Where(k => k.Id == id).Select(k => k.IstMuster).SingleOrDefaultAsync(ct);
    }
}
