using CommunityToolkit.Mvvm.ComponentModel;

namespace EvlaVio.UI.ViewModels;

/// <summary>Busy, status and error state that every window shows.</summary>
public abstract partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasError;

    protected void SetError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    protected void ClearError()
    {
        ErrorMessage = "";
        HasError = false;
    }
}
