namespace ERechnung.Core.Lizenzierung;

/// <summary>
/// Der Lizenzstand – abgeleitet aus Lizenz (oder ihrem Fehlen), Beta-Beginn, heutigem Datum und dem
/// zuletzt gesehenen Datum. Die Ableitung liegt im Kern, damit sie unabhängig von der Benutzeroberfläche
/// geprüft und einzeln genutzt werden kann. In Testphase und Beta sind die öffentlichen Module nutzbar (siehe <see cref="Hat" />);
/// die <em>Schreibsperre an den Musterkunden</em> (<see cref="ERechnung.Core.Model.Kunde.IstMuster" />)
/// übernimmt die Anwendung.
/// </summary>
public sealed record Lizenzstand(
    Lizenzzustand Zustand,
    Lizenz? Lizenz,
    DateOnly? Testende,
    DateOnly Heute,
    bool UhrZurueckgestellt = false,
    DateOnly? Probeende = null)
    {
    /// <summary>Warum <see cref="Lizenzzustand.OnlineGesperrt"/> gilt.</summary>
    public Onlinegrund Onlinegrund { get; init; }

    /// <summary>Seit wie vielen Tagen die Lizenz nicht online geprüft werden konnte.</summary>
    public int? TageOhneAbgleich { get; init; }

    /// <summary>Ein zusätzlicher Hinweis aus der Online-Prüfung.</summary>
    public string? Onlinehinweis { get; init; }

    /// <summary>Die Nummer dieser Installation.</summary>
    public string? Installationsnummer { get; init; }

    /// <summary>Leitet den Lizenzstand aus Lizenz, Beginn der Testphase, heutigem und zuletzt gesehenem Datum ab.</summary>
    public static Lizenzstand Bestimmen(
        Lizenz? lizenz,
        DateOnly? testbeginn,
        DateOnly heute,
        DateOnly? zuletztGesehen = null,
        string? firmenname = null,
        DateOnly? probeende = null,
        bool uhrZurueckgestellt = false)
        {
        // Das gesetzte Beta-Ende gewinnt, sofern angegeben – sonst die Vorgabe des Produkts.
        var ende = probeende ?? Produkt.Probeende;
        // Die Testphase endet drei Monate nach ihrem Beginn.
        DateOnly? testende = testbeginn is null ? null : testbeginn.Value.AddMonths(3);

        // Geht die eingestellte Systemzeit mehr als einen Tag zurück (Toleranz für die Zeitzone), liegt ein
        // wahrscheinlicher Betrugsversuch vor: Die Ableitung fällt auf "abgelaufen" – lesbar, aber keine neuen
        // Belege.
        if (uhrZurueckgestellt || (zuletztGesehen is { } gesehen && heute.DayNumber < gesehen.DayNumber - 1))
            return new Lizenzstand(Lizenzzustand.Abgelaufen, lizenz, testende, heute, true, ende);

        var gueltigeLizenz = lizenz is not null && lizenz.GiltFuer(firmenname);

        if (lizenz is not null && gueltigeLizenz && heute <= lizenz.GueltigBis)
            return new Lizenzstand(Lizenzzustand.Lizenziert, lizenz, null, heute, Probeende: ende);

        // Testphase: bis drei Monate nach ihrem Beginn.
        if (testende is { } tb && heute <= tb)
            return new Lizenzstand(Lizenzzustand.Testphase, lizenz, testende, heute, Probeende: ende);

        if (lizenz is not null && !gueltigeLizenz && heute <= lizenz.GueltigBis)
            return new Lizenzstand(Lizenzzustand.AndereFirma, lizenz, testende, heute, Probeende: ende);

        if (heute <= ende)
            return new Lizenzstand(Lizenzzustand.OhneLizenz, lizenz, testende, heute, Probeende: ende);

        return new Lizenzstand(Lizenzzustand.Abgelaufen, lizenz, testende, heute, Probeende: ende);
        }

    /// <summary>Ob die Beta gilt – ohne Lizenz oder, mit einer Lizenz für eine andere Firma, bis zum Beta-Ende (<see cref="Probeende" />).</summary>
    public bool Probe => Zustand == Lizenzzustand.OhneLizenz
                          || (Zustand == Lizenzzustand.AndereFirma && Probeende is { } pe && Heute <= pe);

    /// <summary>
    /// Nutzbar sind Testphase, gültige Lizenz und Beta.
    /// </summary>
    public bool Nutzbar => Zustand is Lizenzzustand.Testphase or Lizenzzustand.Lizenziert || Probe;

    /// <summary>Ob das Modul genutzt werden darf – mit gültiger Lizenz nach deren Modulen, in Testphase und Beta nur die öffentlichen Module.</summary>
    public bool Hat(string modul) => Zustand switch
        {
        Lizenzzustand.Testphase => Modulkatalog.Finden(modul) is { Typ: Modultyp.Public },
        Lizenzzustand.Lizenziert => Lizenz!.HatModul(modul, Heute),
        _ => Probe && Modulkatalog.Finden(modul) is { Typ: Modultyp.Public }
        };

    /// <summary>Erlaubte Anzahl Arbeitsplätze – mit Lizenz deren Zahl, in Testphase und Beta drei, sonst einer.</summary>
    public int Arbeitsplaetze => Zustand == Lizenzzustand.Lizenziert
        ? Lizenz!.Arbeitsplaetze
        : (Zustand == Lizenzzustand.Testphase || Probe ? 3 : 1);

    /// <summary>Das Datum, an dem die Beta bzw. die gültige Zeitspanne endet.</summary>
    public DateOnly? Ende => Zustand switch
        {
        Lizenzzustand.Testphase => Testende,
        Lizenzzustand.Lizenziert => Lizenz!.GueltigBis,
        _ => Probe ? Probeende : (Lizenz?.GueltigBis ?? Testende ?? Probeende)
        };

    /// <summary>Tage bis zum Ablauf bzw. Verlängerung – <c>null</c>, wenn gerade nichts nutzbar ist.</summary>
    public int? TageBisAblauf => Nutzbar && Ende is { } e ? e.DayNumber - Heute.DayNumber : null;

    /// <summary>Ein Satz, der den Zustand knapp erklärt – für die Statusleiste.</summary>
    public string Text => Zustand switch
        {
        Lizenzzustand.Testphase => $"Testphase bis {Testende:dd.MM.yyyy} (alle Module)",
        Lizenzzustand.Lizenziert => $"Lizenz {Lizenz!.Lizenznummer} für {Lizenz.Kunde}, gültig bis {Lizenz.GueltigBis:dd.MM.yyyy} – {Lizenz.Moduletext}, {Lizenz.Arbeitsplaetze} Arbeitsplatz/-plätze" + (Lizenz.IstFirmengebunden ? ", Firma(en): " + Lizenz.Firmentext : ""),
        Lizenzzustand.AndereFirma => $"Die Lizenz {Lizenz!.Lizenznummer} gilt für {Lizenz.Firmentext}, nicht für die Firma in den Firmendaten. Bitte den Firmennamen prüfen oder eine Lizenz für diese Firma anfordern – " +
            (Probe ? $"bis dahin gilt die Beta bis {Probeende:dd.MM.yyyy}: alles ist nutzbar." : "bis dahin sind neue Belege nur an den Musterkunden möglich."),
        Lizenzzustand.OnlineGesperrt => Onlinegrund switch
            {
            Onlinegrund.AnderswoAktiviert => "Diese Lizenz ist bereits auf einem anderen Rechner aktiviert. Falls Sie den Rechner nicht gewechselt haben oder zurückwechseln möchten, setzen Sie die Aktivierung im Kundencenter zurück. Bis dahin sind neue Belege nur an den Musterkunden möglich; alle vorhandenen Belege bleiben lesbar.",
            Onlinegrund.Gesperrt => $"Die Lizenz {Lizenz?.Lizenznummer} ist beim Hersteller gesperrt oder unbekannt. Bitte wenden Sie sich an den Hersteller. Alle vorhandenen Belege bleiben lesbar.",
            _ => $"Seit {TageOhneAbgleich} Tagen konnte die Lizenz nicht online geprüft werden (erlaubt sind 7 Tage). Bitte die Internetverbindung herstellen und unter „Lizenz“ „Jetzt online abgleichen“ wählen. Alle vorhandenen Belege bleiben lesbar."
            },
        Lizenzzustand.Abgelaufen => UhrZurueckgestellt
            ? "Datum und Uhrzeit des Rechners sind zurückgestellt (sie liegen vor dem zuletzt verwendeten Zeitpunkt). Bitte Datum und Uhrzeit prüfen – bis dahin sind keine neuen Belege möglich; das Archiv bleibt lesbar."
            : (Lizenz is not null || Testende is not null ? $"Lizenz bzw. Testphase abgelaufen{(Ende is { } a ? $" am {a:dd.MM.yyyy}" : "")} – alle Belege bleiben lesbar, druckbar und exportierbar; neue Belege sind bis zur Verlängerung nur an den Musterkunden möglich."
            : $"Die Beta ist am {Probeende:dd.MM.yyyy} abgelaufen. Alle Belege bleiben lesbar, druckbar und exportierbar; neue Belege, Festschreiben und Versand sind nur an den Musterkunden möglich. Bitte eine Lizenz einspielen – danach geht es mit allen Daten, Nummern und Entwürfen nahtlos weiter."),
        _ => $"Beta bis {Probeende:dd.MM.yyyy}: Alle Funktionen und Module sind nutzbar, Belege sind echte Belege (ohne Wasserzeichen, mit eigener Bankverbindung, Nummernkreisen und Export). Nach dem Kauf einer Lizenz geht es nahtlos weiter; ohne Lizenz bleiben danach alle Belege lesbar, neue Belege gehen erst wieder mit Lizenz."
        };
    }
