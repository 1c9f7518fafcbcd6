namespace ERechnung.Core.Lizenzierung
{
    /// <summary>
    /// Kennungen bestehender Module — abwärtskompatibel, denn Lizenzen, die schon
    /// ausgestellt sind, tragen diese Zeichenkette.
    /// </summary>
    public static class Lizenzmodul
    {
        /// <summary>Offene-Posten-Liste, Zahlungsabgleich, Mahnstufen, Sammelmahnung.</summary>
        public const string MahnwesenOp = "mahnwesen-op";

        /// <summary>Wiederkehrende Rechnungen mit Intervall, Laufzeit und Erstellung.</summary>
        public const string AboRechnungen = "abo-rechnungen";

        /// <summary>Benutzerdefinierte Rechnungsvorlagen — Pro-Lizenzen älterer Ausgaben.</summary>
        public const string DesignerProAlt = "designer-pro";

        /// <summary>Projekte — Pro-Lizenzen älterer Ausgaben.</summary>
        public const string ProjekteAlt = "projekte";

        /// <summary>
        /// Kennung aus der alten versionierten Zählung; eine unbekannte Nummer
        /// wird als „modul-N" gelesen.
        /// </summary>
        internal static string AusAlterNummer(int n) => n switch
        {
            1 => DesignerProAlt,
            2 => MahnwesenOp,
            3 => ProjekteAlt,
            _ => $"modul-{n}",
        };
    }
}
