/*
 * Checks the typed user name and password with the auth service. On success it sends
 * UserLoggedInMessage, which the shell turns into the menu and the Dashboard; on failure it shows
 * ErrorMessage. Password is set by LoginView's code-behind, since PasswordBox cannot be bound.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cajas.Core.Interfaces;
using Cajas.UI.Messages;

namespace Cajas.UI.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _authService;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    public LoginViewModel(IAuthService authService)
    {
        _authService = authService;
    }

    [RelayCommand]
    private void Login()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Ingrese usuario y contraseña";
            return;
        }

        try
        {
            var user = _authService.Login(Username.Trim(), Password);
            if (user == null)
            {
                ErrorMessage = "Usuario o contraseña incorrectos";
                return;
            }

            Serilog.Log.Information("Inicio de sesión: {Username}", user.Username);
            WeakReferenceMessenger.Default.Send(new UserLoggedInMessage(user));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error en inicio de sesión");
            ErrorMessage = $"Error: {ex.Message}";
        }
    }
}
