/*
 * Declares NeuBearbeitenWahl, which has four values; Keine is first and is therefore the default
 * value.
 */
using System.Windows;

namespace ERechnung.App.Fenster;

public enum NeuBearbeitenWahl { Keine, Korrigieren, Stornieren, AlsVorlage }
