/*
 * View model for the subscription page. It loads active customers, active tax rates and all
 * subscriptions through the main view model's data access, and it edits one subscription together
 * with its positions. It also drives the billing flow: drafts are created, then finalized, then
 * sent or opened in the mail program, and open debits are gathered into a SEPA file and later
 * booked as collected. LadenAsync refills every collection and keeps the current selection by id,
 * while ListenLadenAsync refreshes only the draft, to-send and debit lists. Data calls run inside
 * Meldung.SicherAsync, and every path that changes documents then calls BelegeGeaendert on the
 * main view model.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ERechnung.Anwendung;
using ERechnung.App.Fenster;
using ERechnung.App.Infrastruktur;
using ERechnung.Core.Model;
using ERechnung.Core.Sicherheit;
using ERechnung.Mail;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

public partial class AboViewModel : ObservableObject, ISeite
{
	private readonly HauptViewModel _haupt;

	public AboViewModel(HauptViewModel haupt)
	{
		_haupt = haupt;
		Intervalle = Enum.GetValues<Abointervall>();
		Laufzeiten = Enum.GetValues<Abolaufzeit>();
		Modi = Enum.GetValues<Abomodus>();
		// Both permissions are read once from the user's role when the view model is built, so
		// they do not follow later role changes.
		DarfBelege = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.BelegeBearbeiten);
		DarfBuchhaltung = Rechte.Darf(_haupt.Daten.Benutzer.Rolle, Recht.Buchhaltung);
	}

	private IDatenzugriff Daten => _haupt.Daten;

	public ObservableCollection<Abo> Liste { get; } = [];
	public ObservableCollection<Kunde> Kunden { get; } = [];
	public ObservableCollection<Steuersatz> Steuersaetze { get; } = [];
	public ObservableCollection<Aboposition> Positionen { get; } = [];
	public ObservableCollection<Auswahlzeile<Belegzeile>> Entwuerfe { get; } = [];
	public ObservableCollection<Auswahlzeile<Lastschriftzeile>> Lastschriften { get; } = [];
	public ObservableCollection<Auswahlzeile<Belegzeile>> ZumVersand { get; } = [];
	public IReadOnlyList<Abointervall> Intervalle { get; }
	public IReadOnlyList<Abolaufzeit> Laufzeiten { get; }
	public IReadOnlyList<Abomodus> Modi { get; }
	public bool DarfBelege { get; }
	public bool DarfBuchhaltung { get; }

	public async Task LadenAsync()
	{
		// The id is captured before the lists are cleared so that the same subscription is
		// reselected after the reload. The edited subscription wins over the list selection, and
		// if the id is no longer present the first entry is taken.
		var id = Abo?.Id ?? Auswahl?.Id;
		Kunden.Clear();
		foreach (var k in (await Daten.ListeAsync<Kunde>()).Where(k => k.Aktiv).OrderBy(k => k.Anzeigename))
			Kunden.Add(k);
		Steuersaetze.Clear();
		foreach (var s in (await Daten.ListeAsync<Steuersatz>()).Where(s => s.Aktiv)) Steuersaetze.Add(s);
		Liste.Clear();
		foreach (var a in await Daten.AbosAsync()) Liste.Add(a);
		Auswahl = Liste.FirstOrDefault(a => a.Id == id) ?? Liste.FirstOrDefault();
		// With an empty list the editor is emptied too, because nothing would otherwise replace
		// the previously edited subscription.
		if (Auswahl is null)
		{
			Abo = null;
			Positionen.Clear();
		}
		await ListenLadenAsync();
	}

	private async Task ListenLadenAsync()
	{
		Entwuerfe.Clear();
		foreach (var b in await Daten.BelegeAsync(new Belegfilter { NurAbo = true, Status = Belegstatus.Entwurf }))
			Entwuerfe.Add(new Auswahlzeile<Belegzeile>(b));

		ZumVersand.Clear();
		foreach (var v in await Daten.BelegeAsync(new Belegfilter { NurAbo = true, Status = Belegstatus.Festgeschrieben }))
			ZumVersand.Add(new Auswahlzeile<Belegzeile>(v));

		var mail = await Daten.MailEinstellungenAsync();
		UeberMailprogramm = mail.Konto.Weg == Versandweg.Mailprogramm;

		Lastschriften.Clear();
		foreach (var l in await Daten.LastschriftenAsync(true))
			Lastschriften.Add(new Auswahlzeile<Lastschriftzeile>(l) { Gewaehlt = l.InDatei is null });
	}

	// ----- Abo bearbeiten ---------------------------------------------------

	[ObservableProperty] private bool ueberMailprogramm;

	[ObservableProperty] private Abo? auswahl;

	/// <summary>
	/// A selection copies its positions into the editable collection. A null selection, as set by
	/// Neu, leaves the editor as it is so that a new subscription can be filled in.
	/// </summary>
	partial void OnAuswahlChanged(Abo? value)
	{
		if (value is null) return;
		Abo = value;
		Positionen.Clear();
		foreach (var p in value.Positionen) Positionen.Add(p);
	}

	[ObservableProperty] private Abo? abo;
	[ObservableProperty] private string status = "";

	[RelayCommand]
	private void Neu()
	{
		Auswahl = null;
		var heute = DateOnly.FromDateTime(DateTime.Today);
		// Beginn is the first day of the following month, and a day in December rolls over into
		// January of the next year. KundeId stays 0 when there are no active customers.
		Abo = new Abo
		{
			Bezeichnung = "",
			KundeId = Kunden.FirstOrDefault()?.Id ?? 0,
			Beginn = new DateOnly(heute.Year, heute.Month, 1).AddMonths(1)
		};
		Positionen.Clear();
		Positionen.Add(new Aboposition { Bezeichnung = "", Menge = 1, Einheit = "MON" });
		Status = "Neues Abo – bitte ausfüllen und speichern.";
	}

	[RelayCommand]
	private void PositionHinzufuegen()
		=> Positionen.Add(new Aboposition { Bezeichnung = "", Menge = 1, Einheit = "MON" });

	[RelayCommand]
	private void PositionEntfernen(Aboposition? p)
	{
		if (p is not null) Positionen.Remove(p);
	}

	[RelayCommand]
	private async Task SpeichernAsync()
	{
		if (Abo is null) return;
		var abo = Abo;
		// Positions are edited in the separate collection, so they are copied back into the
		// subscription before it is saved.
		abo.Positionen = [.. Positionen];
		if (!await Meldung.SicherAsync(async () =>
		{
			// The returned subscription replaces the local one, so the status line below shows the
			// values the save produced.
			abo = await Daten.AboSpeichernAsync(abo);
			Abo = abo;
			await LadenAsync();
			Auswahl = Liste.FirstOrDefault(x => x.Id == abo.Id);
		})) return;
		Status = $"Gespeichert ({DateTime.Now:HH:mm:ss}). Nächste Rechnung am {abo.NaechsteRechnungAm:dd.MM.yyyy}.";
	}

	[RelayCommand]
	private async Task LoeschenAsync()
	{
		// Only stored subscriptions (Id greater than 0) can be deleted, and only after the user
		// confirms.
		if (Abo is not { Id: > 0 } a || !Meldung.Frage($"Abo „{a.Bezeichnung}“ löschen?")) return;
		if (await Meldung.SicherAsync(async () =>
		{
			await Daten.AboLoeschenAsync(a.Id);
			// Abo is cleared first so that LadenAsync falls back on the old selection's id. That
			// id no longer exists, so the first remaining subscription is selected.
			Abo = null;
			await LadenAsync();
		}))
			Status = "Gelöscht.";
	}

	// ----- Rechnungen erzeugen und versenden --------------------------------

	[RelayCommand]
	private async Task ErstellenAsync()
	{
		await Meldung.SicherAsync(async () =>
		{
			var erg = await Daten.AboRechnungenErzeugenAsync();
			await LadenAsync();
			_haupt.BelegeGeaendert();
			Meldung.Info(Zusammenfassung("Abo-Rechnungen erstellt", erg));
		});
	}

	[RelayCommand]
	private async Task FreigebenAsync()
	{
		// Only checked drafts are released, identified by their document ids.
		List<int> ids = [.. Entwuerfe.Where(z => z.Gewaehlt).Select(z => z.Wert.Id)];
		if (ids.Count == 0)
		{
			Meldung.Info("Bitte mindestens einen Entwurf auswählen.");
			return;
		}
		if (!Meldung.Frage(
			UeberMailprogramm
				? $"{ids.Count} Abo-Rechnung(en) festschreiben? Danach stehen sie unter „Zum Versand“ und lassen sich nacheinander im E-Mail-Programm öffnen."
				: $"{ids.Count} Abo-Rechnung(en) festschreiben und an die Kunden per E-Mail senden?"))
			return;

		// erg stays null when SicherAsync does not complete the call, and then nothing further is
		// reported.
		Aboergebnis? erg = null;
		await Meldung.SicherAsync(async () =>
		{
			erg = await Daten.AboEntwuerfeFreigebenAsync(ids);
			await LadenAsync();
			_haupt.BelegeGeaendert();
		});
		if (erg is null) return;
		// Without the mail-program route, the summary is the only feedback shown.
		if (!UeberMailprogramm)
		{
			Meldung.Info(Zusammenfassung("Festgeschrieben", erg));
			return;
		}

		// After the reload, the to-send list is matched against the released documents. For
		// example, if the result holds ids 5 and 7 and the list holds 3, 5 and 7, then 5 and 7 are
		// offered for sending.
		List<Belegzeile> frisch = [.. ZumVersand.Where(z => erg.Belege.Any(b => b.Id == z.Wert.Id)).Select(z => z.Wert)];
		if (frisch.Count > 0 && Meldung.Frage(
				$"{Zusammenfassung("Festgeschrieben", erg)}\n\n{frisch.Count} Rechnung(en) jetzt nacheinander im E-Mail-Programm öffnen?"))
			await NacheinanderSendenAsync(frisch);
		else if (frisch.Count == 0)
			Meldung.Info(Zusammenfassung("Festgeschrieben", erg));
	}

	[RelayCommand]
	private async Task ZumVersandSendenAsync()
	{
		List<Belegzeile> zeilen = [.. ZumVersand.Where(z => z.Gewaehlt).Select(z => z.Wert)];
		if (zeilen.Count == 0)
		{
			Meldung.Info("Bitte mindestens eine Rechnung auswählen.");
			return;
		}
		await NacheinanderSendenAsync(zeilen);
	}

	/// <summary>
	/// Each document opens its own modal send window. If a window is closed without confirmation
	/// and more documents remain, the user decides whether to continue; after the last document no
	/// question is asked. The lists are reloaded whether or not every send went through.
	/// </summary>
	private async Task NacheinanderSendenAsync(List<Belegzeile> zeilen)
	{
		for (var i = 0; i < zeilen.Count; i++)
		{
			var fenster = new VersandFenster(Daten, zeilen[i]) { Owner = System.Windows.Application.Current.MainWindow };
			if (fenster.ShowDialog() != true && i < zeilen.Count - 1)
			{
				if (!Meldung.Frage($"Mit der nächsten Rechnung weitermachen? (noch {zeilen.Count - 1 - i})"))
					break;
			}
		}
		await LadenAsync();
		_haupt.BelegeGeaendert();
	}

	// ----- Lastschrifteinzug (SEPA-Datei) ----------------------------------

	[RelayCommand]
	private async Task LastschriftdateiAsync()
	{
		// Debits are identified by the id of their document.
		List<int> ids = [.. Lastschriften.Where(z => z.Gewaehlt).Select(z => z.Wert.BelegId)];
		if (ids.Count == 0)
		{
			Meldung.Info("Bitte mindestens eine Lastschrift auswählen.");
			return;
		}
		await Meldung.SicherAsync(async () =>
		{
			var erg = await Daten.LastschriftdateiErstellenAsync(ids);
			var dlg = new SaveFileDialog
			{
				Title = "Lastschriftdatei speichern",
				FileName = erg.Dateiname,
				Filter = "SEPA-Lastschrift (pain.008, *.xml)|*.xml"
			};
			// The file is written only if the save dialog is confirmed. The lists are refreshed
			// either way, because the file was already produced by the data call.
			if (dlg.ShowDialog() == true)
			{
				await File.WriteAllBytesAsync(dlg.FileName, erg.Xml);
				Meldung.Info($"Lastschriftdatei mit {erg.Anzahl} Einzug/Einzügen über {erg.Summe:N2} € gespeichert.\n\n" +
					"Bitte im Online-Banking unter „SEPA-Lastschrift – Datei hochladen“ einreichen. " +
					"Nach der Ausführung durch die Bank hier „Als eingezogen buchen“ wählen.");
			}
			await ListenLadenAsync();
		});
	}

	[RelayCommand]
	private async Task EingezogenAsync()
	{
		// Only debits that already appear in a file can be booked as collected.
		List<int> ids = [.. Lastschriften.Where(z => z.Gewaehlt && z.Wert.InDatei is not null).Select(z => z.Wert.BelegId)];
		if (ids.Count == 0)
		{
			Meldung.Info("Bitte Lastschriften auswählen, die bereits in einer Lastschriftdatei eingereicht wurden.");
			return;
		}
		if (!Meldung.Frage($"{ids.Count} Lastschrift(en) als bezahlt buchen (Zahlung am Einzugsdatum)?"))
			return;
		await Meldung.SicherAsync(async () =>
		{
			await Daten.LastschriftenEingezogenAsync(ids);
			await ListenLadenAsync();
			_haupt.BelegeGeaendert();
		});
	}

	/// <summary>
	/// Builds a message with the title and the number of documents, followed by any messages after
	/// a blank line, one per line, for example "Festgeschrieben: 2".
	/// </summary>
	private static string Zusammenfassung(string titel, Aboergebnis e)
		=> $"{titel}: {e.Belege.Count}" +
		   (e.Meldungen.Count > 0 ? "\n\n" + string.Join("\n", e.Meldungen) : "");
}
