/*
 * Shows and edits the signed-in user's display name and, optionally, changes their password.
 * Initialize must be called with the user id before Guardar, since both look the user up by that
 * id in the full list from ObtenerUsuarios. Guardar checks inputs in a fixed order and stops at
 * the first failure with an ErrorMessage. It then passes the updated user and either the new
 * password or null to ActualizarUsuario. The password fields are cleared after loading and after a
 * successful save.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public partial class PerfilViewModel : ObservableObject
{
    private readonly ICatalogosService _catalogosService;
    private readonly IAuthService _authService;
    /// <summary>
    /// Zero until Initialize runs; every user lookup matches on this id.
    /// </summary>
    private int _currentUserId;

    [ObservableProperty]
    private string editNombre = string.Empty;

    [ObservableProperty]
    private string editUsername = string.Empty;

    [ObservableProperty]
    private string currentPassword = string.Empty;

    [ObservableProperty]
    private string newPassword = string.Empty;

    [ObservableProperty]
    private string confirmNewPassword = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? successMessage;

    public PerfilViewModel(
        ICatalogosService catalogosService,
        IAuthService authService)
    {
        _catalogosService = catalogosService;
        _authService = authService;
    }

    public void Initialize(int currentUserId)
    {
        _currentUserId = currentUserId;
        LoadUserData();
    }

    private void LoadUserData()
    {
        var user = _catalogosService.ObtenerUsuarios().FirstOrDefault(u => u.IdUsuario == _currentUserId);
        // An unknown id leaves the edit fields at their previous values, yet the password fields
        // and messages below are still cleared.
        if (user != null)
        {
            EditNombre = user.Nombre;
            EditUsername = user.Username;
        }

        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmNewPassword = string.Empty;
        ErrorMessage = null;
        SuccessMessage = null;
    }

    [RelayCommand]
    private void Guardar()
    {
        // Both messages are cleared first so only the outcome of this attempt is shown.
        ErrorMessage = null;
        SuccessMessage = null;

        if (string.IsNullOrWhiteSpace(EditNombre))
        {
            ErrorMessage = "El nombre es obligatorio.";
            return;
        }

        var user = _catalogosService.ObtenerUsuarios().FirstOrDefault(u => u.IdUsuario == _currentUserId);
        if (user == null)
        {
            ErrorMessage = "Error al obtener la información del usuario actual.";
            return;
        }

        // Validar cambio de contraseña
        bool wantsToChangePassword = !string.IsNullOrWhiteSpace(CurrentPassword)
                                     || !string.IsNullOrWhiteSpace(NewPassword)
                                     || !string.IsNullOrWhiteSpace(ConfirmNewPassword);

        // Filling any one of the three password fields counts as a change request, so all three
        // are then checked.
        if (wantsToChangePassword)
        {
            if (string.IsNullOrWhiteSpace(CurrentPassword))
            {
                ErrorMessage = "Ingresa tu contraseña actual para confirmar el cambio.";
                return;
            }

            // Validar contraseña actual llamando a Login
            var verifiedUser = _authService.Login(user.Username, CurrentPassword);
            // A null result stops the save before the length or match rules are checked.
            if (verifiedUser == null)
            {
                ErrorMessage = "La contraseña actual es incorrecta.";
                return;
            }

            // Length is counted on the text that is saved, without surrounding spaces, so "12345 "
            // is rejected while "123456" passes.
            if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Trim().Length < 6)
            {
                ErrorMessage = "La nueva contraseña debe tener al menos 6 caracteres.";
                return;
            }

            // String inequality here is ordinal and case-sensitive, so "Clave1" and "clave1" do
            // not match.
            if (NewPassword != ConfirmNewPassword)
            {
                ErrorMessage = "La nueva contraseña y su confirmación no coinciden.";
                return;
            }
        }

        try
        {
            // Only the name is trimmed and written back; EditUsername is never copied onto the
            // user, so edits to it are not applied.
            user.Nombre = EditNombre.Trim();
            // Null when no password change was requested; otherwise the new password with
            // surrounding spaces removed.
            string? finalPass = wantsToChangePassword ? NewPassword.Trim() : null;
            
            _catalogosService.ActualizarUsuario(user, finalPass);

            // Only the password fields are cleared on success; the edited name stays on screen.
            SuccessMessage = "Perfil actualizado exitosamente.";
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmNewPassword = string.Empty;
        }
        catch (Exception ex)
        {
            // Any exception from the update is shown by its message, and the password fields stay
            // filled for another try.
            ErrorMessage = ex.Message;
        }
    }
}
