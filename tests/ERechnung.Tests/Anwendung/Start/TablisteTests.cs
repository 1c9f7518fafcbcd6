/*
 * Exercises the tab list through opening, activating and closing. Opening a key twice yields one
 * tab, and closing asks a callback about changed pages before it saves, discards or stops. Seite
 * is a test page that counts saves and can fail to save. Antwort supplies a fixed answer and logs
 * which tabs were asked.
 */
using ERechnung.Anwendung;

namespace ERechnung.Tests.Anwendung.Start;

/// <summary>Die Tableiste des Hauptfensters, wie HauptViewModel und HauptFenster sie bedienen.</summary>
public class TablisteTests
{
    /// <summary>
    /// Test page where Gespeichert counts SpeichernAsync calls; with speichertGut false a save
    /// returns false and the page stays changed.
    /// </summary>
    private sealed class Seite(string schluessel, bool geaendert = false, bool speichertGut = true) : ITabInhalt
    {
        public string Schluessel => schluessel;
        public bool IstGeaendert { get; private set; } = geaendert;
        public int Gespeichert { get; private set; }

        public Task<bool> SpeichernAsync()
        {
            Gespeichert++;
            if (speichertGut) IstGeaendert = false;
            return Task.FromResult(speichertGut);
        }
    }

    /// <summary>
    /// Builds the close callback: it always returns the given answer and, when a list is passed,
    /// records each tab it was asked about.
    /// </summary>
    private static Func<Tab, Task<Schliessfrage>> Antwort(Schliessfrage antwort, List<Tab>? gefragt = null) =>
        tab => { gefragt?.Add(tab); return Task.FromResult(antwort); };

    [Fact]
    public async Task Bereich_und_Beleg_einmal_oeffnen_aktivieren_und_schliessen()
    {
        var liste = new Tabliste();
        var (belege, _) = liste.Oeffnen("Bereich:Belege", () => "Belege", true);
        var (kunden, _) = liste.Oeffnen("Bereich:Kunden", () => "Kunden", true);
        liste.Aktiv = belege;
        var (beleg, _) = liste.Oeffnen("Beleg:7", () => new Seite("Beleg:7"), false);

        // The throwing factory shows that an open key is reused without building new content.
        var (wieder, neu) = liste.Oeffnen("Bereich:Belege", () => throw new InvalidOperationException("nicht neu erzeugen"), true);

        Assert.False(neu);
        Assert.Same(belege, wieder);
        Assert.Equal([belege, beleg, kunden], liste.Tabs);   // ein Beleg öffnet rechts vom aktiven Tab
        Assert.True(belege.IstAktiv && !beleg.IstAktiv);
        // Even with Abbrechen the area tab closes, so its plain string content is not expected to
        // depend on the answer.
        Assert.True(await liste.SchliessenAsync(belege, Antwort(Schliessfrage.Abbrechen)));
        // Closing the active first tab activates its right neighbour from [belege, beleg, kunden].
        Assert.Same(beleg, liste.Aktiv);
    }

    /// <summary>
    /// Speichern saves once and closes, Verwerfen closes without saving, and Abbrechen keeps the
    /// tab and saves nothing.
    /// </summary>
    [Theory]
    [InlineData(Schliessfrage.Speichern, true, 1)]
    [InlineData(Schliessfrage.Verwerfen, true, 0)]
    [InlineData(Schliessfrage.Abbrechen, false, 0)]
    public async Task Ungespeicherter_Tab_fragt_vor_dem_Schliessen(Schliessfrage antwort, bool geschlossen, int gespeichert)
    {
        var liste = new Tabliste();
        var seite = new Seite("Beleg:1", geaendert: true);
        var (tab, _) = liste.Oeffnen(seite.Schluessel, () => seite, false);
        var gefragt = new List<Tab>();

        Assert.Equal(geschlossen, await liste.SchliessenAsync(tab, Antwort(antwort, gefragt)));

        Assert.Equal([tab], gefragt);
        Assert.Equal(geschlossen, !liste.Tabs.Contains(tab));
        Assert.Equal(gespeichert, seite.Gespeichert);
    }

    [Fact]
    public async Task Misslungenes_Speichern_laesst_den_Tab_offen()
    {
        var liste = new Tabliste();
        var (tab, _) = liste.Oeffnen("Beleg:1", () => new Seite("Beleg:1", geaendert: true, speichertGut: false), false);

        Assert.False(await liste.SchliessenAsync(tab, Antwort(Schliessfrage.Speichern)));
        Assert.Contains(tab, liste.Tabs);
    }

    [Fact]
    public async Task Andere_schliessen_haelt_beim_Abbrechen_an()
    {
        var liste = new Tabliste();
        var (a, _) = liste.Oeffnen("Bereich:A", () => "A", true);
        var (b, _) = liste.Oeffnen("Beleg:1", () => new Seite("Beleg:1", geaendert: true), false);
        var (c, _) = liste.Oeffnen("Bereich:C", () => "C", true);
        var (d, _) = liste.Oeffnen("Beleg:2", () => new Seite("Beleg:2"), false);

        // Andere(d) is [a, b, c], closed in that order: a goes, b is changed and Abbrechen stops
        // the run, so c survives too.
        Assert.False(await liste.SchliessenAsync(liste.Andere(d), Antwort(Schliessfrage.Abbrechen)));
        Assert.Equal([b, c, d], liste.Tabs);
        Assert.Equal([b], liste.Ungespeicherte);

        // Gespeicherte covers c and d; neither is changed, so both close without a question and b
        // remains as the only, active tab.
        Assert.True(await liste.SchliessenAsync(liste.Gespeicherte, Antwort(Schliessfrage.Abbrechen)));
        Assert.Equal([b], liste.Tabs);
        Assert.Same(b, liste.Aktiv);
    }
}
