/*
 * Maps the domain model onto EF Core tables and hooks into saving. OnModelCreating makes the
 * Version property of every Entitaet type a concurrency token, then sets indexes, keys and delete
 * rules per entity. Both SaveChanges overrides run ErhoeheVersionen before the base save.
 * ErhoeheVersionen first calls GoBDSperre.Pruefe with this context, then raises Version on each
 * modified Entitaet, so a row changed concurrently by another context matches no row on update and
 * EF raises a concurrency exception.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ERechnung.Core.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ERechnung.Data;

/// <summary>
/// EF-Core-Kontext der Anwendung.
/// </summary>
public class ERechnungDbContext : DbContext
{
    public ERechnungDbContext(DbContextOptions<ERechnungDbContext> options) : base(options) { }

    public DbSet<Firma> Firmen => Set<Firma>();
    public DbSet<Benutzer> Benutzer => Set<Benutzer>();
    public DbSet<Kunde> Kunden => Set<Kunde>();
    public DbSet<Ansprechpartner> Ansprechpartner => Set<Ansprechpartner>();
    public DbSet<Steuersatz> Steuersaetze => Set<Steuersatz>();
    public DbSet<Artikel> Artikel => Set<Artikel>();
    public DbSet<Projekt> Projekte => Set<Projekt>();
    public DbSet<Beleg> Belege => Set<Beleg>();
    public DbSet<Belegposition> Belegpositionen => Set<Belegposition>();
    public DbSet<Zahlung> Zahlungen => Set<Zahlung>();
    public DbSet<Versandprotokoll> Versandprotokolle => Set<Versandprotokoll>();
    public DbSet<Protokolleintrag> Protokoll => Set<Protokolleintrag>();
    public DbSet<Exportprotokoll> Exportprotokolle => Set<Exportprotokoll>();
    public DbSet<ExportBeleg> ExportBelege => Set<ExportBeleg>();
    public DbSet<Nummernkreis> Nummernkreise => Set<Nummernkreis>();
    public DbSet<Nummernzaehler> Nummernzaehler => Set<Nummernzaehler>();
    public DbSet<Einstellung> Einstellungen => Set<Einstellung>();
    public DbSet<Zahlungsbedingung> Zahlungsbedingungen => Set<Zahlungsbedingung>();
    public DbSet<Textbaustein> Textbausteine => Set<Textbaustein>();
    public DbSet<Formularlayout> Formularlayouts => Set<Formularlayout>();
    public DbSet<Layoutversion> Layoutversionen => Set<Layoutversion>();
    public DbSet<Bankkonto> Bankkonten => Set<Bankkonto>();
    public DbSet<Kundenanschrift> Kundenanschriften => Set<Kundenanschrift>();
    public DbSet<Abo> Abos => Set<Abo>();

    /// <summary>
    /// The version loop covers only the entity types the model knows when it runs, such as those
    /// reached through the DbSet properties above.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        // Optimistische Nebenläufigkeit: jede Zeile trägt ein Versionsfeld.
        foreach (var t in mb.Model.GetEntityTypes().Where(t => typeof(Entitaet).IsAssignableFrom(t.ClrType)))
            mb.Entity(t.ClrType).Property(nameof(Entitaet.Version)).IsConcurrencyToken();

        // A second user with the same Anmeldename fails at the database on insert.
        mb.Entity<Benutzer>().HasIndex(b => b.Anmeldename).IsUnique();
        // Firma.Bankkonten is not mapped, so bank accounts are stored only through the Bankkonten
        // set.
        mb.Entity<Firma>().Ignore(f => f.Bankkonten);

        mb.Entity<Kunde>(e =>
        {
            e.HasIndex(k => k.Kundennummer).IsUnique();
            e.HasIndex(k => k.Debitorennummer).IsUnique();
            e.Property(k => k.Kundennummer).HasMaxLength(15);
            // WithOne() has no back navigation. Deleting a Kunde also deletes its contact persons
            // and addresses.
            e.HasMany(k => k.Ansprechpartner).WithOne().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(k => k.Anschriften).WithOne().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.Cascade);
            e.Ignore(k => k.Anzeigename);
            e.Ignore(k => k.IstOeffentlicherAuftraggeber);
        });

        mb.Entity<Artikel>(e =>
        {
            e.HasIndex(a => a.Artikelnummer);
            e.HasIndex(a => a.Bezeichnung);
            // Restrict blocks deleting a Steuersatz while any Artikel still references it.
            e.HasOne(a => a.Steuersatz).WithMany().HasForeignKey(a => a.SteuersatzId).OnDelete(DeleteBehavior.Restrict);
        });

        // Abo: ein Abrechnungsrhythmus für eine Rechnung.
        mb.Entity<Abo>(e =>
        {
            e.HasIndex(a => a.NaechsteRechnungAm);
            e.HasOne(a => a.Kunde).WithMany().HasForeignKey(a => a.KundeId).OnDelete(DeleteBehavior.Restrict);
            // Abo.Positionen has no column or relation, so it is not saved with the Abo.
            e.Ignore(a => a.Positionen);
        });

        mb.Entity<Projekt>(e =>
        {
            e.HasIndex(p => p.Nummer).IsUnique();
            e.HasOne(p => p.Kunde).WithMany().HasForeignKey(p => p.KundeId).OnDelete(DeleteBehavior.Restrict);
        });

        mb.Entity<Beleg>(e =>
        {
            // Numbers are unique only per Art, so an offer and an invoice may share the same
            // Nummer.
            e.HasIndex(b => new { b.Art, b.Nummer }).IsUnique();
            e.HasIndex(b => b.Datum);
            e.HasIndex(b => b.Status);
            // The column length follows Nummernformat.MaxLaenge, so the number format and the
            // schema stay aligned.
            e.Property(b => b.Nummer).HasMaxLength(Core.Nummern.Nummernformat.MaxLaenge);
            e.HasOne(b => b.Kunde).WithMany().HasForeignKey(b => b.KundeId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(b => b.Projekt).WithMany().HasForeignKey(b => b.ProjektId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(b => b.Positionen).WithOne().HasForeignKey(p => p.BelegId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(b => b.Zahlungen).WithOne().HasForeignKey(z => z.BelegId).OnDelete(DeleteBehavior.Cascade);
            // Positions and payments are deleted with their Beleg. A Beleg that has send logs
            // cannot be deleted.
            e.HasMany(b => b.Versandprotokolle).WithOne().HasForeignKey(v => v.BelegId).OnDelete(DeleteBehavior.Restrict);
            e.Ignore(b => b.IstFestgeschrieben);
            e.Ignore(b => b.IstRechnungsbeleg);
        });

        // Not unique, so two positions of one Beleg may share a Reihenfolge value.
        mb.Entity<Belegposition>().HasIndex(p => new { p.BelegId, p.Reihenfolge });

        mb.Entity<Protokolleintrag>(e =>
        {
            e.HasIndex(p => p.Zeitpunkt);
            e.HasIndex(p => new { p.Entitaet, p.EntitaetId });
        });

        mb.Entity<Exportprotokoll>().HasMany(x => x.Belege).WithOne().HasForeignKey(x => x.ExportprotokollId);
        // The composite key lets each Beleg appear at most once in a given export.
        mb.Entity<ExportBeleg>().HasKey(x => new { x.ExportprotokollId, x.BelegId });

        mb.Entity<Nummernkreis>().HasIndex(n => n.Belegart).IsUnique();
        // There is one counter per Nummernkreis and Zeitraum. Deleting a Nummernkreis removes its
        // counters.
        mb.Entity<Nummernzaehler>().HasIndex(z => new { z.NummernkreisId, z.Zeitraum }).IsUnique();
        mb.Entity<Nummernzaehler>().HasOne<Nummernkreis>().WithMany()
            .HasForeignKey(z => z.NummernkreisId)
            .OnDelete(DeleteBehavior.Cascade);

        // Settings are keyed by their Schluessel string rather than by a numeric id.
        mb.Entity<Einstellung>().HasKey(e => e.Schluessel);
        mb.Entity<Zahlungsbedingung>().HasIndex(z => z.Bezeichnung);
        mb.Entity<Textbaustein>().HasIndex(t => new { t.Art, t.Belegart });
        // Version numbers are unique within a single Formularlayout.
        mb.Entity<Layoutversion>().HasIndex(v => new { v.FormularlayoutId, v.Nummer }).IsUnique();
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The versions are raised before the base save, so the higher value is part of the UPDATE,
        // and a rejection from Pruefe stops the save before anything is written.
        ErhoeheVersionen(); return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        ErhoeheVersionen(); return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
    }

    // Prüft die GoBD-Veränderungssperre und erhöht die Version jeder geänderten Entität.
    private void ErhoeheVersionen()
    {
        GoBDSperre.Pruefe(this);
        // Only Modified entries change. For example, a row loaded with Version 3 and then edited
        // is written as 4, with 3 checked as the original value. Added and deleted entries keep
        // their Version.
        foreach (var e in ChangeTracker.Entries<Entitaet>())
            if (e.State == EntityState.Modified) e.Entity.Version++;
    }
}
