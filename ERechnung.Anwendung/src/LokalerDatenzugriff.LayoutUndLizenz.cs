/*
 * Covers form layouts, licensing and the license checks that changing methods rely on. Saving a
 * layout validates its definition, raises a per-layout version counter only when the stored
 * definition changes, keeps one default per document type and dunning level, and records a version
 * row. The preview renders a layout with an existing document or an unsaved sample. License
 * methods read and write settings: installing a key, syncing with the license server (at most
 * every twenty hours when automatic), and starting a one-time trial, each ending with the license
 * status from LizenzstandAsync. The helpers at the end decide whether samples, customers or
 * modules pass the license gate.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using ERechnung.Core.Belege;
using ERechnung.Core.Berechnung;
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
/// Datenzugriff auf die lokale Datenbank über EF Core.
/// </summary>
public sealed partial class LokalerDatenzugriff : IDatenzugriff
{
    /// <summary>
    /// Ein eigenes Layout speichern. Fehler der Prüfung und nicht lesbare Bilder verhindern das Speichern.
    /// </summary>
    /// <returns>
    /// Das gespeicherte Layout und die übrigen Prüfmeldungen.
    /// </returns>
    public async Task<LayoutSpeicherergebnis> LayoutSpeichernAsync(Formularlayout layout, Layoutdefinition definition, CancellationToken ct = default)
    {
        // Layouts need the administration right.
        Pruefe(Recht.Verwaltung);
        if (string.IsNullOrWhiteSpace(layout.Name))
            throw new EingabeFehlerException("Bitte einen Namen für das Layout angeben.");

        // A layout without a document type counts as a main document type; otherwise a throwaway
        // document is built only to ask whether the type is an invoice type. The answer is passed
        // to the definition check.
        var hauptbelegtyp = !layout.Belegart.HasValue || new Beleg { Art = layout.Belegart.Value }.IstRechnungsbeleg;
        var meldungen = definition.Pruefe(hauptbelegtyp);
        // Only messages of severity Fehler block the save; all others are returned as notices at
        // the end.
        var fehler = meldungen.Where(m => m.Schwere == Schwere.Fehler).Select(m => m.Text).ToList();
        // Images with content that the PDF layer cannot read are added as errors. Empty images are
        // not checked.
        foreach (var element in definition.Elemente.Where(e =>
                     e.Typ == Elementtyp.Bild && e.Bild is { Length: > 0 } && !PdfBild.IstLesbar(e.Bild)))
            fehler.Add($"Das Bild „{element.Name ?? "Bild"}“ hat ein nicht unterstütztes Format.");
        // All errors are reported together before any context is opened.
        if (fehler.Count > 0)
            throw new EingabeFehlerException(fehler);

        // The definition is serialized once and used both to detect changes and to fill the
        // version row.
        var json = definition.AlsJson();
        await using var db = await _factory.CreateDbContextAsync(ct);

        Formularlayout eintrag;
        // An Id of 0 marks a new layout.
        if (layout.Id == 0)
        {
            // A dunning level is kept only for dunning layouts; for every other type it is
            // cleared.
            eintrag = new Formularlayout { Name = layout.Name.Trim(), Belegart = layout.Belegart, Standard = layout.Standard, Aktiv = layout.Aktiv, Mahnstufe = layout.Belegart == Belegart.Mahnung ? layout.Mahnstufe : null };
            db.Formularlayouts.Add(eintrag);
        }
        else
        {
            // SingleAsync throws if the layout was deleted in the meantime.
            eintrag = await db.Formularlayouts.SingleAsync(l => l.Id == layout.Id, ct);
            // Parallelbearbeitung feststellen (Versionszähler).
            db.Entry(eintrag).Property(l => l.Version).OriginalValue = layout.Version;
            // The same field rules as for a new layout apply, including clearing the dunning level
            // for non-dunning types.
            eintrag.Name = layout.Name.Trim(); eintrag.Belegart = layout.Belegart; eintrag.Standard = layout.Standard;
            eintrag.Aktiv = layout.Aktiv;
            eintrag.Mahnstufe = layout.Belegart == Belegart.Mahnung ? layout.Mahnstufe : null;
        }
        // Every save through this path clears the sample flag.
        eintrag.NurMuster = false;
        // Die Nummer der gespeicherten Fassung erst hochzählen und vergeben, wenn wirklich eine neue Fassung
        // entstanden ist – beim erstmaligen Anlegen ist der Zähler noch 0.
        var geaendert = eintrag.Definition != json;
        // The counter rises only when the JSON differs from the stored definition, or when it is
        // still 0 on first save. Saving version 3 unchanged keeps 3; a changed definition makes it
        // 4.
        if (geaendert || eintrag.AktuelleVersion == 0)
        {
            eintrag.AktuelleVersion += 1;
            eintrag.Definition = json;
        }
        // Only one default is allowed per document type and dunning level. Other defaults are
        // cleared and saved in the same SaveChangesAsync.
        if (eintrag.Standard)
            foreach (var andere in await db.Formularlayouts.Where(l => l.Id != eintrag.Id && l.Standard
                         && l.Belegart == eintrag.Belegart && l.Mahnstufe == eintrag.Mahnstufe).ToListAsync(ct))
                andere.Standard = false;
        // A stale version number from the caller makes this save fail with a concurrency
        // exception.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The concurrency conflict becomes a readable message. Nothing from this call was
            // stored.
            throw new InvalidOperationException("Das Layout wurde inzwischen von einem anderen Benutzer geändert. Bitte neu laden.");
        }

        // The version row is written after the first save, so a new layout has its Id. It is also
        // written when the row for the current number is missing, as on a first save with version
        // 1.
        if (geaendert || !await db.Layoutversionen.AnyAsync(v => v.FormularlayoutId == eintrag.Id && v.Nummer == eintrag.AktuelleVersion, ct))
        {
            db.Layoutversionen.Add(new Layoutversion
            {
                FormularlayoutId = eintrag.Id, Nummer = eintrag.AktuelleVersion, Definition = json,
                ErstelltAm = _zeit.GetLocalNow().DateTime, ErstelltVon = Benutzer.Anmeldename,
            });
            await db.SaveChangesAsync(ct);
        }

        // The log entry names the layout and its current version number.
        await _protokoll.SchreibeAsync("Formularlayout", eintrag.Id, Protokollaktion.Geaendert,
            $"{eintrag.Name}, Version {eintrag.AktuelleVersion}", ct);
        // All messages except errors are returned with the stored entry.
        var hinweise = meldungen.Where(m => m.Schwere != Schwere.Fehler).ToList();
        return new LayoutSpeicherergebnis(eintrag, hinweise);
    }

    /// <summary>
    /// Vorschau eines Layouts als PDF. Ohne <paramref name="belegId"/> wird ein Muster-Beleg zusammengestellt,
    /// sonst zeigt die Vorschau das Layout mit dem angegebenen bestehenden Beleg.
    /// </summary>
    public async Task<byte[]> LayoutVorschauAsync(Layoutdefinition definition, Belegart art, int? belegId, Briefkopf briefkopf, CancellationToken ct = default)
    {
        // A preview needs only the read right and writes nothing.
        Pruefe(Recht.Lesen);
        var firma = await FirmaAsync(ct);
        // With a document id the stored document is used; otherwise the sample below is built in
        // memory.
        var beleg = belegId is { } id ? await BelegLadenAsync(id, ct)
            : await BeispielbelegAsync(art, firma, ct);
        // A missing number and missing mandatory text are filled only on the in-memory instance
        // used for the PDF.
        beleg.Nummer ??= "ENTWURF";
        await using var db = await _factory.CreateDbContextAsync(ct);
        beleg.Pflichtangabentext ??= await Festschreibung.StandardPflichtangabenAsync(db, ct);
        // Verweise des Beleges bei der Vorschau aus der vorhandenen Festschreibung.
        var verweise = beleg.Id > 0
            ? (await _festschreibung.OptionenAsync(beleg, ct)).Verweise
            : Array.Empty<Rechnungsverweis>();
        // The company is reloaded for this particular document, replacing the one read earlier for
        // the sample.
        firma = await Festschreibung.FirmaFuerAsync(db, beleg, ct);
        // The PDF is drawn with the current local time, the references found earlier and the
        // definition being previewed.
        return BelegPdf.ErzeugeDruck(beleg, firma, briefkopf, _zeit.GetLocalNow().DateTime,
            verweise, definition);
    }

    /// <summary>
    /// Builds an unsaved sample document with fixed recipient data. Dunning level, validity date
    /// and partial-invoice number are set only for the types that use them.
    /// </summary>
    private async Task<Beleg> BeispielbelegAsync(Belegart art, Firma firma, CancellationToken ct)
    {
        const int skonto = 2;
        var stz = await ListeAsync<Steuersatz>(ct);
        var beleg = new Beleg
        {
            Art = art, Nummer = "MUSTER-0001", Datum = Heute,
            LeistungsdatumVon = Heute.AddDays(-3),
            KundeKundennummer = "10001",
            EmpfaengerFirma = "Musterkunde GmbH", EmpfaengerName = "Frau Erika Beispiel",
            EmpfaengerStrasse = "Beispielweg 1", EmpfaengerPlz = "12345", EmpfaengerOrt = "Musterstadt",
            Betreff = "Beispiel für die Layoutvorschau", Bestellnummer = "B-4711",
            ZahlungszielTage = 14, SkontoProzent = skonto, SkontoTage = 7,
            Mahnstufe = art == Belegart.Mahnung ? 1 : null,
            GueltigBis = art == Belegart.Angebot ? Heute.AddDays(30) : null,
            AbschlagNummer = art == Belegart.Abschlagsrechnung ? 1 : null,
            Kopftext = "Sehr geehrte Damen und Herren,\nvielen Dank für Ihren Auftrag. Wir berechnen Ihnen:",
            Fusstext = "Vielen Dank für Ihr Vertrauen.",
        };
        // The default tax rate for the sample's date is used, falling back to the first rate;
        // First throws when no rates exist.
        var satz = Belegvorlage.StandardSteuersatz(stz, firma, beleg.Datum) ?? stz.First();
        // Three sample positions give net 189 + 195 + 99.60 = 483.60, because 2.5 × 78 = 195 and 4
        // × 24.90 = 99.60.
        foreach (var (bezeichnung, menge, preis) in new[]
        {
            ("Wartung Heizungsanlage", 1m, 189m), ("Arbeitszeit Meister", 2.5m, 78m), ("Thermostatventil", 4m, 24.9m),
        })
        {
            var position = new Belegposition { Bezeichnung = bezeichnung, Menge = menge, EinzelpreisNetto = preis, Einheit = "H87" };
            position.UebernehmeSteuersatz(satz, firma.Kontenrahmen);
            beleg.Positionen.Add(position);
        }
        // Positions are renumbered after all three are added.
        Belegvorlage.Neunummerieren(beleg.Positionen);
        return beleg;
    }

    /// <summary>Die Programmversion ohne Build-Metadaten; „0“, wenn sie nicht ermittelbar ist.</summary>
    private static string Programmversion =>
        typeof(LokalerDatenzugriff).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0";

    /// <summary>
    /// Einen Lizenzschlüssel einspielen: geprüft werden Produkt, Ablaufdatum und Firmenname.
    /// </summary>
    public async Task<Lizenzstand> LizenzEinspielenAsync(string schluessel, CancellationToken ct = default)
    {
        // Installing a key needs the administration right.
        Pruefe(Recht.Verwaltung);
        // A key that cannot be read against the check key yields null and is rejected with a hint
        // to copy both dot-separated parts.
        var lizenz = Lizenzschluessel.Lesen(schluessel, Lizenzpruefschluessel)
            ?? throw new EingabeFehlerException("Der Lizenzschlüssel ist ungültig. Bitte vollständig kopieren (beide Teile, durch einen Punkt getrennt).");
        // The key must belong to this product.
        if (!lizenz.GehoertZu("obvolin-kontor"))
            throw new EingabeFehlerException(
                $"Dieser Lizenzschlüssel gehört zu einem anderen Produkt („{lizenz.ProduktOderStandard}“), nicht zu OBVOLIN-Kontor.");
        // The expiry date is compared with today, so a license valid through today is still
        // accepted.
        if (lizenz.GueltigBis < Heute)
            throw new EingabeFehlerException($"Diese Lizenz ist bereits am {lizenz.GueltigBis:dd.MM.yyyy} abgelaufen.");
        // The license must match the company name in the company data.
        var firma = (await FirmaAsync(ct)).Name;
        if (!lizenz.GiltFuer(firma))
            throw new EingabeFehlerException(
                $"Diese Lizenz gilt für {lizenz.Firmentext}, nicht für „{firma}“ (Firmendaten). " +
                "Bitte den Firmennamen prüfen oder beim Hersteller eine Lizenz für diese Firma anfordern.");
        // The key is stored with all whitespace removed, only after every check has passed.
        await EinstellungInternAsync("Lizenz.Schluessel", new string(schluessel.Where(c => !char.IsWhiteSpace(c)).ToArray()), ct);
        await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
            $"Lizenz {lizenz.Lizenznummer} eingespielt ({lizenz.Firmentext}): {lizenz.Moduletext}, " +
            $"{lizenz.Arbeitsplaetze} Arbeitsplätze, gültig bis {lizenz.GueltigBis:dd.MM.yyyy}", ct);
        // With a license server configured the new key is synced online right away; otherwise the
        // local status is returned.
        return Lizenzserver is null ? await LizenzstandAsync(ct) : await LizenzOnlineAbgleichenAsync(ct: ct);
    }

    /// <summary>
    /// Automatischer Abgleich mit dem Lizenzserver: nur, wenn der zuletzt gemerkte Versuch nicht innerhalb der
    /// letzten zwanzig Stunden liegt.
    /// </summary>
    public async Task<Lizenzstand> LizenzAutomatischAbgleichenAsync(CancellationToken ct = default)
    {
        // Automatic sync needs only the read right.
        Pruefe(Recht.Lesen);
        if (Lizenzserver is null)
            return await LizenzstandAsync(ct); // ohne Lizenzserver nichts abzugleichen
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The last attempt is stored as UTC ticks under its own setting.
        var versuch = await db.Einstellungen.AsNoTracking().Where(e => e.Schluessel == "Lizenz.Online.Versuch")
            .Select(e => e.Wert).SingleOrDefaultAsync(ct);
        // NumberStyles.None rejects signs and separators, so an unreadable value forces a sync. A
        // difference from 0 up to under twenty hours skips it: 5 hours ago uses the local status,
        // 21 hours ago syncs. A negative difference, for a clock set back, also syncs.
        if (long.TryParse(versuch, NumberStyles.None, CultureInfo.InvariantCulture, out var vor)
            && _zeit.GetUtcNow().UtcTicks - vor is var seither and >= 0 and < 20L * TimeSpan.TicksPerHour)
            return await LizenzstandAsync(ct);
        return await LizenzOnlineAbgleichenAsync(ct: ct);
    }

    /// <summary>
    /// Abgleich mit dem Lizenzserver: sendet Installation und Lizenznummer, merkt die signierte Antwort (nur wenn sie
    /// zu dieser Installation und dieser Anfrage gehört) und liefert den Lizenzstand danach. Mit
    /// <paramref name="freigeben"/> wird die Lizenz auf diesem Rechner freigegeben (Rechnerwechsel).
    /// </summary>
    public async Task<Lizenzstand> LizenzOnlineAbgleichenAsync(bool freigeben = false, CancellationToken ct = default)
    {
        // Releasing the license on this machine needs the administration right; a plain sync needs
        // only read.
        Pruefe(freigeben ? Recht.Verwaltung : Recht.Lesen);
        var server = Lizenzserver
            ?? throw new InvalidOperationException("Für diese Installation ist kein Lizenzserver eingerichtet.");
        // An unreadable stored key gives null, and an empty license number is sent.
        var lizenz = Lizenzschluessel.Lesen(await EinstellungAsync(LizenzSchluessel.Schluessel, ct), Lizenzpruefschluessel, "obvolin-kontor");
        // Each request gets a fresh nonce, which the response must echo.
        var anfrage = new Abgleichanfrage(Installation, lizenz?.Lizenznummer ?? "", Programmversion, Abgleich.NeueNonce(),
            freigeben, "obvolin-kontor");
        // Der Versuch zählt auch ohne Antwort – der automatische Abgleich wartet danach zwanzig Stunden.
        await EinstellungInternAsync(LizenzSchluessel.OnlineVersuch,
            _zeit.GetUtcNow().UtcTicks.ToString(CultureInfo.InvariantCulture), ct);
        string zeile;
        try
        {
            // The request JSON goes to the server, and the raw response line is kept for storage.
            zeile = await server.AbgleichenAsync(Abgleich.AnfrageJson(anfrage), ct);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Network errors and timeouts become a readable error. A cancellation requested by the
            // caller is not caught and propagates.
            throw new InvalidOperationException(
                "Der Lizenzserver ist nicht erreichbar. Bitte die Internetverbindung prüfen und später erneut abgleichen.", e);
        }
        // The response is read against the check key. It is discarded unless it names this
        // installation and echoes this request's nonce.
        var antwort = Abgleich.Lesen(zeile, Lizenzpruefschluessel);
        if (antwort is null || antwort.Installation != Installation || antwort.Nonce != anfrage.Nonce)
            throw new InvalidOperationException("Die Antwort des Lizenzservers ist ungültig und wurde verworfen.");
        // The trimmed response and the server message are stored only after these checks.
        await EinstellungInternAsync(LizenzSchluessel.OnlineAntwort, zeile.Trim(), ct);
        await EinstellungInternAsync(LizenzSchluessel.OnlineHinweis, antwort.Meldung, ct);
        // Eine vom Server mitgeschickte (verlängerte) Lizenz gilt nur, wenn ihre Signatur stimmt.
        if (antwort.Lizenzschluessel is { Length: > 0 } neu && Lizenzschluessel.Lesen(neu, Lizenzpruefschluessel, "obvolin-kontor") is not null)
            await EinstellungInternAsync(LizenzSchluessel.Schluessel, neu, ct);
        // Only a release writes a log entry; a plain sync writes none.
        if (freigeben)
            await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
                $"Lizenz {lizenz?.Lizenznummer} auf diesem Rechner freigegeben ({antwort.Status})", ct);
        // The status is recomputed after the new settings are written.
        return await LizenzstandAsync(ct);
    }

    /// <summary>
    /// Die Testphase (drei Monate) beginnen – einmal je Datenbank und nur mit einem gültigen Testcode.
    /// </summary>
    public async Task<Lizenzstand> TestphaseStartenAsync(string testcode, CancellationToken ct = default)
    {
        // Starting the trial needs the administration right.
        Pruefe(Recht.Verwaltung);
        // A stored start date blocks a second trial. The date is read back in the invariant format
        // it was written in.
        if (await EinstellungAsync("Lizenz.Testbeginn", ct) is { Length: > 0 } begonnen)
            throw new EingabeFehlerException(
                $"Die Testphase dieser Datenbank wurde bereits am {DateOnly.Parse(begonnen, CultureInfo.InvariantCulture):dd.MM.yyyy} gestartet. " +
                "Zum Weiterarbeiten bitte eine Lizenz einspielen.");
        // Halbjahrescode gegen das lokale Datum prüfen.
        if (!Testcode.Pruefe(testcode, Heute))
            throw new EingabeFehlerException("Der Testcode ist ungültig oder gilt nicht mehr (für jedes Halbjahr gibt es einen eigenen Code).");
        // The start date is stored in round-trip ISO form, which DateOnly.Parse above reads back.
        await EinstellungInternAsync("Lizenz.Testbeginn", Heute.ToString("O", CultureInfo.InvariantCulture), ct);
        // The log shows an end three months after today.
        await _protokoll.SchreibeAsync("Lizenz", null, Protokollaktion.Geaendert,
            $"Testphase gestartet (bis {Heute.AddMonths(3):dd.MM.yyyy})", ct);
        return await LizenzstandAsync(ct);
    }

    /// <summary>Das Modul, das für eine Belegart benötigt wird; null, wenn die Grundfunktion reicht.</summary>
    private static string? ModulFuer(Belegart art) => art == Belegart.Mahnung ? "mahnwesen-op" : null;

    /// <summary>
    /// Builds the message for a missing module, using its display name from the module catalog.
    /// </summary>
    private static string ModulFehlt(string modul) =>
        $"Dafür wird das Modul „{Modulkatalog.Name(modul)}“ benötigt. Es kann zur Lizenz hinzugebucht werden.";

    /// <summary>
    /// Freigabeprüfung einer ändernden Dienstmethode: zurückgestellte Uhr, nutzbare Lizenz (ohne sie nur Muster
    /// für einen Musterkunden) und das verlangte Modul (für Muster nicht verlangt).
    /// </summary>
    private async Task LizenzPruefenAsync(bool muster, int? kundeId, string? modul, CancellationToken ct)
    {
        // The checks run in order. A clock set back blocks every call, samples included. An
        // unusable license still lets a sample for a sample customer pass. A missing module blocks
        // only non-sample work.
        var stand = await LizenzstandAsync(ct);
        if (stand.UhrZurueckgestellt)
            throw new LizenzFehlerException(stand.Text);
        if (!stand.Nutzbar && !(muster && await IstMusterkundeAsync(kundeId, ct)))
            throw new LizenzFehlerException(stand.Text);
        if (modul is not null and var benoetigt && !stand.Hat(benoetigt) && !muster)
            throw new LizenzFehlerException(ModulFehlt(benoetigt));
    }

    /// <summary>
    /// Prüfung allein auf ein Modul.
    /// </summary>
    private async Task ModulPruefenAsync(string modul, CancellationToken ct)
    {
        // Only the module is checked here, not whether the license is usable or the clock was set
        // back.
        if (!(await LizenzstandAsync(ct)).Hat(modul))
            throw new LizenzFehlerException(ModulFehlt(modul));
    }

    /// <summary>
    /// Muster für den angegebenen Kunden zulässig: ein Musterkunde immer, sonst nur ohne nutzbare Lizenz.
    /// </summary>
    private async Task<bool> MusterFuerAsync(int? kundeId, CancellationToken ct) =>
        await IstMusterkundeAsync(kundeId, ct) || !(await LizenzstandAsync(ct)).Nutzbar;

    /// <summary>
    /// A null id, or an id with no document, yields false.
    /// </summary>
    private async Task<bool> IstMusterbelegAsync(int? belegId, CancellationToken ct)
    {
        if (belegId is not { } id)
            return false;
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Belege.AsNoTracking().Where(b => b.Id == id).Select(b => b.IstMuster).SingleOrDefaultAsync(ct);
    }

    /// <summary>Ohne das Mahnwesen-Modul sind nur Muster möglich.</summary>
    private async Task<bool> NurMusterAsync(CancellationToken ct) =>
        !(await LizenzstandAsync(ct)).Hat("mahnwesen-op");

    /// <summary>
    /// A missing project yields a null customer, so the answer then depends only on whether the
    /// license is usable.
    /// </summary>
    private async Task<(bool Muster, int? KundeId)> ProjektMusterAsync(int projektId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var kundeId = await db.Projekte.AsNoTracking().Where(p => p.Id == projektId).Select(p => p.KundeId).SingleOrDefaultAsync(ct);
        return (await MusterFuerAsync(kundeId, ct), kundeId);
    }

    /// <summary>
    /// A null id, or an id with no customer, yields false.
    /// </summary>
    private async Task<bool> IstMusterkundeAsync(int? kundeId, CancellationToken ct)
    {
        if (kundeId is not { } id)
            return false;
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Kunden.AsNoTracking().Where(k => k.Id == id).Select(k => k.IstMuster).SingleOrDefaultAsync(ct);
    }
}
