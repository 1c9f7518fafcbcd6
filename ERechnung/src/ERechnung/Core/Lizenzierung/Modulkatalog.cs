using System.Collections.Generic;
using System.Linq;

namespace ERechnung.Core.Lizenzierung
{
    /// <summary>
    /// Bezahlbare Zusatzmodule als feste, vom Programm mitgegebene Tabelle.
    /// </summary>
    public static class Modulkatalog
    {
        /// <summary>Alle Module in der Listenfolge.</summary>
        public static readonly IReadOnlyList<Modul> Alle =
        [
            new(Lizenzmodul.MahnwesenOp, "Mahnwesen & Offene Posten",
                "Offene-Posten-Liste mit Teilzahlung, Einbehalt und Ausbuchung, Restmahnung, " +
                "Mahnstufen mit eigenen Texten und Formularen, Zinsen und Pauschalen, Sammelmahnung",
                Modultyp.Public),
            new(Lizenzmodul.AboRechnungen, "Abo-Rechnungen",
                "Wiederkehrende Rechnungen mit Intervall und Laufzeit, automatische Erstellung, " +
                "SEPA-Lastschriftdatei für das Online-Banking",
                Modultyp.Public),
        ];

        /// <summary>Kennungen älterer Module, die jetzt zur Basis gehören.</summary>
        public static readonly IReadOnlySet<string> JetztBasis =
            new HashSet<string> { Lizenzmodul.DesignerProAlt, Lizenzmodul.ProjekteAlt };

        /// <summary>Name eines Moduls; eine unbekannte Kennung erscheint verallgemeinert.</summary>
        public static string Name(string kennung) => Finden(kennung)?.Name ?? kennung switch
        {
            Lizenzmodul.DesignerProAlt => "Formular-Designer Pro (jetzt Basis)",
            Lizenzmodul.ProjekteAlt => "Projekte (jetzt Basis)",
            _ => $"Zusatzmodul „{kennung}“",
        };

        /// <summary>Das Modul zur Kennung oder <c>null</c>.</summary>
        public static Modul? Finden(string kennung)
            => Alle.FirstOrDefault(m => m.Kennung == kennung);
    }
}
