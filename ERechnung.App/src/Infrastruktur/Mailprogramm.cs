using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using ERechnung.Mail;
using Microsoft.Win32;

namespace ERechnung.App.Infrastruktur;

/// <summary>Das Standard-E-Mail-Programm, wie Windows es meldet. Ohne verlässliche
/// Aussage ist der Name leer.</summary>
public sealed record Mailprogramminfo(string? Name, bool Mapi)
{
    /// <summary>Der Satz für den Hinweisdialog – hier und nicht im Oberflächencode,
    /// damit Auswertung und Sprache beieinander stehen.</summary>
    public string Text => Name switch
    {
        null => "Windows nennt kein Standard-E-Mail-Programm. " +
                "OBVOLIN-Kontor öffnet eine neue E-Mail ohne Anhänge und zeigt den Ordner mit den Dateien zum Hineinziehen.",
        _ when Mapi => "Standard-E-Mail-Programm: " + Name + ". Die E-Mail öffnet sich dort mit allen Anhängen.",
        _ => "Standard-E-Mail-Programm: " + Name + ". Es unterstützt keine Übergabe mit Anhängen; " +
             "OBVOLIN-Kontor öffnet eine neue E-Mail und zeigt den Ordner mit den Dateien zum Hineinziehen."
    };
}

/// <summary>Übergabe einer E-Mail mit ihren Anhängen an das Standard-E-Mail-Programm.</summary>
public static class Mailprogrammuebergabe
{
    /// <summary>So lange wird auf die Antwort von MAPISendMail gewartet; danach gilt die Übergabe
    /// als geöffnet.</summary>
    private static readonly TimeSpan Wartezeit = TimeSpan.FromSeconds(3);

    /// <summary>Standard-E-Mail-Programm und ob es Anhänge annimmt, wie Windows es meldet.</summary>
    public static Mailprogramminfo Erkennen()
    {
        try
        {
            // Die Wahl des Benutzers unter HKCU geht vor, sonst gilt die der Maschine.
            string? schluessel = null;
            foreach (var sammlung in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var clients = sammlung.OpenSubKey(@"Software\Clients\Mail");
                if (clients?.GetValue(null) is string s && !string.IsNullOrWhiteSpace(s))
                    { schluessel = s.Trim(); break; }
            }
            if (schluessel is null) return new(null, false);

            // MAPI-Unterstützung zeigt sich an einem eingetragenen DLLPath bzw. DLLPathEx,
            // zuerst unter HKLM, dann unter HKCU gesucht.
            bool mapi = false;
            foreach (var sammlung in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using var client = sammlung.OpenSubKey(@"Software\Clients\Mail\" + schluessel);
                if (client?.GetValue("DLLPath") is string || client?.GetValue("DLLPathEx") is string)
                    { mapi = true; break; }
            }

            string? name = schluessel;
            using (var client = Registry.LocalMachine.OpenSubKey(@"Software\Clients\Mail\" + schluessel))
                if (client?.GetValue(null) is string s && !string.IsNullOrWhiteSpace(s))
                    name = s.Trim();

            return new(name, mapi);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                    or IOException or UnauthorizedAccessException)
        {
            // Windows hat nichts beizutragen – nicht „gar keins", sondern „wir wissen
            // es nicht". Die Übergabe braucht trotzdem einen Weg nach draußen.
            return new(null, false);
        }
    }

    public static async Task<Uebergabeart> OeffnenAsync(Nachricht n, IReadOnlyList<string> dateien)
    {
        if (Erkennen().Mapi)
        {
            var ergebnis = MapiAsync(n, dateien);
            if (ergebnis != await Task.WhenAny(ergebnis, Task.Delay(Wartezeit)))
                return Uebergabeart.Mapi;   // das Mailprogramm zeigt die Nachricht noch an
            var code = await ergebnis;
            if (code == MapiErfolg) return Uebergabeart.Mapi;
            if (code == MapiNutzerAbbruch) return Uebergabeart.Abgebrochen;
        }

        Ersatzweg(n, dateien);
        return Uebergabeart.Ersatzweg;
    }

    /// <summary>Ersatzweg ohne MAPI: eine neue E-Mail per mailto-Link öffnen, den Text in die
    /// Zwischenablage legen und den Ordner mit den Anhängen zeigen.</summary>
    public static void Ersatzweg(Nachricht n, IReadOnlyList<string> dateien)
    {
        // mailto: statt Anlegen: ohne verlässliche MAPI-Schnittstelle gibt es keinen Weg,
        // ordentlich neue Nachrichten anzulegen, ohne ins Blaue zu senden.
        var (link, textMitgegeben) = Mailprogramm.MailtoLink(n, Mailprogramm.MaxLinkLaenge);
        try { Clipboard.SetText(Mailprogramm.Zeilenumbrueche(n.Text)); }
        catch (System.Runtime.InteropServices.COMException) { }   // Zwischenablage belegt
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }   // kein Mailprogramm – hier auch kein Versuch
        if (dateien.Count > 0) OrdnerZeigen(dateien);
    }

    /// <summary>Führt MAPISendMail auf einem eigenen STA-Hintergrundthread aus; das Ergebnis
    /// kommt als Task.</summary>
    private static Task<uint> MapiAsync(Nachricht n, IReadOnlyList<string> dateien)
    {
        var tcs = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ein eigener Thread: ohne ihn gäbe es keine Wartezeit, denn MAPISendMail blockiert
        // den Aufrufer.
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(MapiSenden(n, dateien)); }
            // Fehlt die MAPI-DLL oder versagt sie, gilt MAPI als nicht vorhanden –
            // dann nimmt der Aufrufer den Ersatzweg.
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                            or System.Runtime.InteropServices.SEHException
                                            or System.Runtime.InteropServices.COMException)
                { tcs.SetResult(MapiNichtVorhanden); }
        }) { IsBackground = true, Name = "MAPI-Übergabe" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>MAPISendMail aufrufen.</summary>
    private static uint MapiSenden(Nachricht n, IReadOnlyList<string> dateien)
    {
        var empfaenger = n.An.Select(a => (Art: MapiTo, Name: a))
        .Concat(n.Cc.Select(a => (Art: MapiCc, Name: a)))
        .Concat(n.Bcc.Select(a => (Art: MapiBcc, Name: a)))
        .Select(e => new MapiRecipDescW
        {
            ulRecipClass = e.Art,
            lpszName = e.Name,
            lpszAddress = "SMTP:" + e.Name,
        })
        .ToList();

        var anhaenge = dateien.Select(d => new MapiFileDescW
        {
            nPosition = uint.MaxValue,         // keine feste Stelle im Text
            lpszPathName = d,
            lpszFileName = Path.GetFileName(d),
        }).ToList();

        var pRecips = ErzeugeFeld(empfaenger);
        var pFiles = ErzeugeFeld(anhaenge);
        try
        {
            var msg = new MapiMessageW
            {
                lpszSubject = n.Betreff,
                lpszNoteText = Mailprogramm.Zeilenumbrueche(n.Text),
                nRecipCount = (uint)empfaenger.Count,
                lpRecips = pRecips,
                nFileCount = (uint)anhaenge.Count,
                lpFiles = pFiles,
            };
            return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref msg, MapiLogonUi | MapiDialog, 0);
        }
        finally
        {
            // DestroyStructure gibt die mit StructureToPtr angelegten Zeichenketten wieder frei.
            LoescheFeld<MapiRecipDescW>(pRecips, empfaenger.Count);
            LoescheFeld<MapiFileDescW>(pFiles, anhaenge.Count);
        }
    }

    private static IntPtr ErzeugeFeld<T>(List<T> eintraege) where T : struct
    {
        if (eintraege.Count == 0) return IntPtr.Zero;
        var groesse = Marshal.SizeOf<T>();
        var block = Marshal.AllocHGlobal(groesse * eintraege.Count);
        for (var i = 0; i < eintraege.Count; i++)
            Marshal.StructureToPtr(eintraege[i], block + i * groesse, false);
        return block;
    }

    private static void LoescheFeld<T>(IntPtr p, int anzahl) where T : struct
    {
        if (p == IntPtr.Zero) return;
        var groesse = Marshal.SizeOf<T>();
        for (var i = 0; i < anzahl; i++)
            Marshal.DestroyStructure<T>(p + i * groesse);
        Marshal.FreeHGlobal(p);
    }

    private static void OrdnerZeigen(IReadOnlyList<string> dateien)
    {
        var ordner = ILCreateFromPathW(Path.GetDirectoryName(dateien[0])!);
        var pidls = dateien.Select(ILCreateFromPathW).ToArray();
        try
        {
            // Alle markieren, nicht nur die erste – der Nutzer soll sie auf einmal ziehen können.
            if (ordner != IntPtr.Zero && pidls.All(p => p != IntPtr.Zero)
                && SHOpenFolderAndSelectItems(ordner, (uint)pidls.Length, pidls, 0) == S_OK)
                return;
        }
        finally
        {
            foreach (var p in pidls.Where(p => p != IntPtr.Zero)) ILFree(p);
            if (ordner != IntPtr.Zero) ILFree(ordner);
        }

        // Ersatz: den Explorer mit der ersten Datei markiert öffnen.
        try { Process.Start("explorer.exe", "/select,\"" + dateien[0] + "\""); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>Schalter und Empfängerarten für MAPISendMail.</summary>
    private const uint MapiDialog = 8, MapiLogonUi = 1, MapiTo = 1, MapiCc = 2, MapiBcc = 3;
    private const uint MapiErfolg = 0, MapiNutzerAbbruch = 1, MapiNichtVorhanden = uint.MaxValue;
    private const int S_OK = 0;

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MAPISendMailW(IntPtr session, IntPtr uiParam,
        ref MapiMessageW message, uint flags, uint reserved);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr ILCreateFromPathW(string pfad);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern void ILFree(IntPtr pidl);

    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int SHOpenFolderAndSelectItems(IntPtr ordner, uint anzahl,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] eintraege, uint flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public uint ulReserved;
        public string? lpszSubject;
        public string? lpszNoteText;
        public string? lpszMessageType;
        public string? lpszDateReceived;
        public string? lpszConversationID;
        public uint flFlags;
        public IntPtr lpOriginator;
        public uint nRecipCount;
        public IntPtr lpRecips;
        public uint nFileCount;
        public IntPtr lpFiles;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDescW
    {
        public uint ulReserved;
        public uint ulRecipClass;
        public string? lpszName;
        public string? lpszAddress;
        public uint ulEIDSize;
        public IntPtr lpEntryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public uint ulReserved;
        public uint flFlags;
        public uint nPosition;
        public string? lpszPathName;
        public string? lpszFileName;
        public IntPtr lpFileType;
    }
}
