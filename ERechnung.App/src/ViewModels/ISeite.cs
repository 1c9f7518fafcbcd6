/*
 * Declares ISeite, whose implementers provide one Task-returning method, LadenAsync.
 */
namespace ERechnung.App.ViewModels;

public interface ISeite
{
    Task LadenAsync();
}
