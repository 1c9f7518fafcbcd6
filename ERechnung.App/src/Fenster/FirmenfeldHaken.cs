/*
 * Pairs a company field with its display text and a chosen flag.
 */
using WpfMeldung = System.Windows.MessageBox;
using Microsoft.Win32;
using ERechnung.Core.Layout;
using ERechnung.Core.Model;
using ERechnung.Export.Pdf;
using Wpf.Ui.Controls;

namespace ERechnung.App.Fenster;

public sealed record FirmenfeldHaken(Firmenfeld Feld, string Text, bool Gewaehlt);
