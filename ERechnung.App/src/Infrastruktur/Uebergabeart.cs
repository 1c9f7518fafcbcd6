/*
 * Declares Uebergabeart, which has three values; Mapi is first and is therefore the default.
 */
using ERechnung.Mail;

namespace ERechnung.App.Infrastruktur;

public enum Uebergabeart { Mapi, Abgebrochen, Ersatzweg }
