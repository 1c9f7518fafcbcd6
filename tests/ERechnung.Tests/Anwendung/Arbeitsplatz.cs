/*
 * Gives each derived test a freshly set-up database. EinrichtenAsync opens the file at the
 * inherited Pfad, runs the first setup with the fixed company and admin user, and returns both the
 * context factory and the admin's data access.
 */
using ERechnung.Anwendung;
using ERechnung.Core.Model;
using ERechnung.Data;
using ERechnung.Tests.Data;
using Microsoft.EntityFrameworkCore;

namespace ERechnung.Tests.Anwendung;

/// <summary>Eine neue Datenbank, wie das Programm sie öffnet und einrichtet: Firma und Administrator „admin“.</summary>
public abstract class Arbeitsplatz : Datenordner
{
    /// <summary>
    /// This is the admin password set by EinrichtenAsync; tests that log in again must use it.
    /// </summary>
    protected const string Passwort = "geheim123";

    protected static Firma NeueFirma() => new()
    {
        Name = "Muster GmbH", Strasse = "Hauptstraße 1", Plz = "10115", Ort = "Berlin", Steuernummer = "30/123/45678",
    };

    protected async Task<(IDbContextFactory<ERechnungDbContext> Factory, IDatenzugriff Daten)> EinrichtenAsync()
    {
        // OeffnenAsync yields the factory that the first setup then writes into.
        var factory = await Arbeitsbereich.OeffnenAsync(Pfad);
        var daten = await Arbeitsbereich.ErsteinrichtungAsync(factory, NeueFirma(), "admin", "Anna Admin", Passwort);
        return (factory, daten);
    }
}
