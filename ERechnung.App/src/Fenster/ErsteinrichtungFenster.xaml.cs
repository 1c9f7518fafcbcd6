/*
 * Collects company details and an administrator login, then runs the first-time setup through
 * Arbeitsbereich.ErsteinrichtungAsync inside Meldung.SicherAsync, keeping the returned data access
 * in Ergebnis.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ERechnung.Anwendung;
using ERechnung.App.Infrastruktur;
using ERechnung.App.Fenster;
using ERechnung.Core.Model;
using ERechnung.Data;
using Wpf.Ui;
using Wpf.Ui.Controls;
using System;

namespace ERechnung.App.Fenster;

/// <summary>
/// Erstinbetriebnahme: Firmenangaben und Administrator-Zugang.
/// </summary>
public partial class ErsteinrichtungFenster
{
    private readonly IDbContextFactory<ERechnungDbContext> _factory;
    private readonly Firma _firma = new();

    /// <summary>Geöffneter Zugriff bei Erfolg, sonst <c>null</c>.</summary>
    public IDatenzugriff? Ergebnis { get; private set; }

    public ErsteinrichtungFenster(IDbContextFactory<ERechnungDbContext> factory)
    {
        InitializeComponent();
        _factory = factory;
        // Bound form fields write into this same Firma instance, which is later handed to the
        // setup call.
        DataContext = _firma;
        Anzeigename.Text = Environment.UserName;
    }

    private async void Einrichten(object sender, RoutedEventArgs e)
    {
        // On a mismatch nothing is set up, the window stays open and Ergebnis stays null.
        if (Passwort1.Password != Passwort2.Password)
        {
            Meldung.Info("Die beiden Passwörter stimmen nicht überein.");
            return;
        }
        await Meldung.SicherAsync(async () =>
        {
            Ergebnis = await Arbeitsbereich.ErsteinrichtungAsync(
                _factory, _firma, Anmeldename.Text, Anzeigename.Text, Passwort1.Password);

            // This is reached only after ErsteinrichtungAsync returns, so the dialog closes as
            // successful with Ergebnis already assigned.
            DialogResult = true;
        });
    }
}
