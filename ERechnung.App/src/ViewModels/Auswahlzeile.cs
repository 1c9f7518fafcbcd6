/*
 * A selectable row that holds a fixed value; its observable selection flag starts as true.
 */
namespace ERechnung.App.ViewModels;

/// <summary>Eine auswählbare Zeile mit ihrem Wert.</summary>
public sealed partial class Auswahlzeile<T>(T wert) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public T Wert { get; } = wert;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _gewaehlt = true;
}
