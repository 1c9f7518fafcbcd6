/*
 * Static UI actions on documents, shared across view models. Each action shows a dialog owned by
 * the main window, runs its data call through Meldung.SicherAsync, and opens any resulting
 * document in a new editor through HauptViewModel. The returned boolean is false when a dialog is
 * cancelled, a question is declined or the data call fails, and also when an existing draft is
 * merely opened.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ERechnung.App.Infrastruktur;
using ERechnung.Anwendung;
using ERechnung.Core.Model;

namespace ERechnung.App.ViewModels
{
    public static class Belegaktionen
    {
        private static Window Besitzer => Application.Current.MainWindow;

        /// <summary>
        /// Maps a full Beleg to a list row. The recipient shows the company name and falls back to
        /// the person's name when the company is null; null is passed for one row field.
        /// </summary>
        public static Belegzeile Zeile(Beleg b) => new(b.Id, b.Art, b.Status, b.Nummer, b.Datum,
            b.EmpfaengerFirma ?? b.EmpfaengerName, b.KundeKundennummer, b.SummeNetto, b.SummeBrutto, b.Zahlbetrag, b.Faelligkeit,
            b.FestgeschriebenAm, null, b.Betreff);

        /// <summary>Duplizieren als Entwurf – auch von festgeschriebenen Belegen aus möglich.</summary>
        public static async Task<bool> DuplizierenAsync(HauptViewModel haupt, Belegzeile quelle)
        {
            var dialog = new Fenster.DuplizierenFenster(haupt.Daten, quelle) { Owner = Besitzer };
            // ShowDialog returns bool?, so closing or cancelling (anything but true) aborts before
            // any data is touched.
            if (dialog.ShowDialog() != true) return false;

            Duplizierergebnis? ergebnis = null;
            // The result is captured through the closure because SicherAsync only reports success
            // or failure. On false the method exits before the result is read.
            if (!await Meldung.SicherAsync(async () =>
                ergebnis = await haupt.Daten.DuplizierenAsync(quelle.Id, dialog.Ziel, dialog.KundeIds, dialog.PreiseAktualisieren))) return false;

            HinweiseZeigen(ergebnis!.Hinweise);
            // A single copy opens straight in an editor. Several copies are only reported by
            // count, together with the chosen target type.
            if (ergebnis.Belege.Count == 1)
                await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, ergebnis.Belege[0]));
            else
                Meldung.Info($"{ergebnis.Belege.Count} Entwürfe ({Anzeige.Text(dialog.Ziel)}) wurden angelegt.");
            return true;
        }

        /// <summary>Neu bearbeiten: Entwürfe öffnen, festgeschriebene per Storno korrigieren.</summary>
        public static async Task<bool> NeuBearbeitenAsync(HauptViewModel haupt, Belegzeile beleg)
        {
            // Drafts are reloaded by id and opened directly. False is returned because nothing new
            // was created.
            if (!beleg.IstFestgeschrieben)
            {
                await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, await haupt.Daten.BelegLadenAsync(beleg.Id)));
                return false;
            }

            var dialog = new Fenster.NeuBearbeitenFenster($"{Anzeige.Text(beleg.Art)} {beleg.Nummer}") { Owner = Besitzer };
            if (dialog.ShowDialog() != true) return false;
            // Using the document as a template skips cancellation entirely and reuses the
            // duplicate flow.
            if (dialog.Wahl == Fenster.NeuBearbeitenWahl.AlsVorlage)
                return await DuplizierenAsync(haupt, beleg);

            // Every remaining choice cancels the document. Only Korrigieren also requests a copy,
            // and the confirmation text mentions the copy only in that case.
            var kopie = dialog.Wahl == Fenster.NeuBearbeitenWahl.Korrigieren;
            if (!Meldung.Frage($"{Anzeige.Text(beleg.Art)} {beleg.Nummer} wirklich stornieren?\n\n" +
                "Es wird eine Stornorechnung mit eigener Nummer erzeugt, festgeschrieben und archiviert. " +
                "Die Originalrechnung bleibt erhalten." + (kopie ? "\nAnschließend wird eine Kopie als neuer Entwurf geöffnet." : ""))) return false;

            Korrekturergebnis? ergebnis = null;
            if (!await Meldung.SicherAsync(async () => ergebnis = await haupt.Daten.KorrigierenAsync(beleg.Id, kopie))) return false;

            Meldung.Info($"Stornorechnung {ergebnis!.Storno.Nummer} wurde erstellt und archiviert. Bitte auch dem Kunden zusenden.");
            // An editor opens only when the result carries a copy; otherwise the cancellation
            // alone counts as success.
            if (ergebnis.Kopie is not null)
                await haupt.OeffnenAsync(new BelegEditorViewModel(haupt, ergebnis.Kopie));
            return true;
        }

        /// <summary>Angenommene/abgelehnte Angebote.</summary>
        public static async Task<bool> AngebotsstatusAsync(IDatenzugriff daten, Belegzeile beleg, Belegstatus status)
            => beleg.Art == Belegart.Angebot &&
               await Meldung.SicherAsync(() => daten.BelegstatusSetzenAsync(beleg.Id, status));

        /// <summary>
        /// Keeps every message whose severity is not Hinweis, plus Hinweis entries whose text
        /// mentions EU or XRechnung. If none remain, no message box appears.
        /// </summary>
        private static void HinweiseZeigen(IReadOnlyList<ERechnung.Core.Berechnung.Pruefmeldung> hinweise)
        {
            var wichtige = hinweise.Where(h => h.Schwere != ERechnung.Core.Berechnung.Schwere.Hinweis || h.Text.Contains("EU")
                                                                                                   || h.Text.Contains("XRechnung")).ToList();
            if (wichtige.Count > 0)
                Meldung.Info("Bitte die Steuerkonstellation prüfen:\n\n• " + string.Join("\n• ", wichtige.Select(h => h.Text)));
        }
    }
}
