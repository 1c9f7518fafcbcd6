namespace ERechnung.App.ViewModels;

/// <summary>Ein wählbarer Wert mit Anzeigetext.</summary>
public sealed record Auswahlwert(object Wert, string Text);
