/*
 * Drives a user-management screen. LoadAll fills Usuarios and Roles from the catalog service, and
 * the commands open an edit panel, validate it, create, update or delete users, and record each
 * successful change through the bitacora service. Initialize must run first because it stores the
 * acting user's id, which both the admin check and every Registrar call use. The Edit* properties
 * are shared form state: NuevoUsuario and EditarUsuario fill them and show the panel, Guardar
 * reads them, and Cancelar or a successful save hides the panel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public partial class UsuariosViewModel : ObservableObject
{
    private readonly ICatalogosService _catalogosService;
    private readonly IBitacoraService _bitacoraService;
    /// <summary>
    /// Acting user's id, set only by Initialize; it stays 0 until then.
    /// </summary>
    private int _idUsuarioAdmin;

    public ObservableCollection<Usuario> Usuarios { get; } = new();
    public ObservableCollection<Rol> Roles { get; } = new();

    [ObservableProperty]
    private bool isPanelVisible;

    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private string panelTitle = "Nuevo Usuario";

    [ObservableProperty]
    private int editId;

    [ObservableProperty]
    private string editNombre = string.Empty;

    [ObservableProperty]
    private string editUsername = string.Empty;

    [ObservableProperty]
    private string editPassword = string.Empty;

    [ObservableProperty]
    private string editConfirmPassword = string.Empty;

    [ObservableProperty]
    private Rol? editRol;

    [ObservableProperty]
    private bool editActivo = true;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private Usuario? selectedUsuario;

    public UsuariosViewModel(ICatalogosService catalogosService, IBitacoraService bitacoraService)
    {
        _catalogosService = catalogosService;
        _bitacoraService = bitacoraService;
    }

    /// <summary>
    /// The id is stored before loading, so the first admin check after Initialize already looks up
    /// the right user.
    /// </summary>
    public void Initialize(int idUsuarioAdmin)
    {
        _idUsuarioAdmin = idUsuarioAdmin;
        LoadAll();
    }

    /// <summary>
    /// Both collections are cleared before refilling, so repeated calls replace the lists instead
    /// of appending duplicates.
    /// </summary>
    public void LoadAll()
    {
        Usuarios.Clear();
        foreach (var u in _catalogosService.ObtenerUsuarios())
            Usuarios.Add(u);

        Roles.Clear();
        foreach (var r in _catalogosService.ObtenerRoles())
            Roles.Add(r);
    }

    /// <summary>
    /// Looks up the acting user in the loaded Usuarios list rather than asking the service, so an
    /// empty or stale list yields false; the role name must equal "Admin" exactly, case included.
    /// </summary>
    private bool IsCurrentUserAdmin()
    {
        var currentUser = Usuarios.FirstOrDefault(u => u.IdUsuario == _idUsuarioAdmin);
        return currentUser?.RolNombre == "Admin";
    }

    [RelayCommand]
    private void NuevoUsuario()
    {
        if (!IsCurrentUserAdmin())
        {
            System.Windows.MessageBox.Show("Solo el administrador puede crear nuevos usuarios.",
                "Acceso Denegado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        EditId = 0;
        EditNombre = string.Empty;
        EditUsername = string.Empty;
        EditPassword = string.Empty;
        EditConfirmPassword = string.Empty;
        // Preselects the first role; with no roles loaded this is null and Guardar will ask for
        // one.
        EditRol = Roles.FirstOrDefault();
        EditActivo = true;
        ErrorMessage = null;
        PanelTitle = "Nuevo Usuario";
        IsEditing = false;
        IsPanelVisible = true;
    }

    [RelayCommand]
    private void EditarUsuario(Usuario? usuario)
    {
        if (usuario is null) return;

        if (!IsCurrentUserAdmin())
        {
            System.Windows.MessageBox.Show("Solo el administrador puede editar usuarios.",
                "Acceso Denegado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        EditId = usuario.IdUsuario;
        EditNombre = usuario.Nombre;
        EditUsername = usuario.Username;
        // Password fields start blank; saving with them blank makes Guardar pass null as the
        // password.
        EditPassword = string.Empty;
        EditConfirmPassword = string.Empty;
        // Matches by role id; if no loaded role has the user's IdRol, EditRol is null and saving
        // stops until a role is picked.
        EditRol = Roles.FirstOrDefault(r => r.IdRol == usuario.IdRol);
        // Activo is stored as an integer and only 1 counts as active.
        EditActivo = usuario.Activo == 1;
        ErrorMessage = null;
        PanelTitle = $"Editar: {usuario.Nombre}";
        IsEditing = true;
        IsPanelVisible = true;
    }

    [RelayCommand]
    private void Cancelar()
    {
        IsPanelVisible = false;
        ErrorMessage = null;
    }

    [RelayCommand]
    private void Guardar()
    {
        // Checks run in order and return at the first failure, so only one message shows at a
        // time.
        ErrorMessage = null;

        if (string.IsNullOrWhiteSpace(EditNombre))
        {
            ErrorMessage = "El nombre es obligatorio.";
            return;
        }

        if (string.IsNullOrWhiteSpace(EditUsername))
        {
            ErrorMessage = "El nombre de usuario es obligatorio.";
            return;
        }

        if (EditRol is null)
        {
            ErrorMessage = "Selecciona un rol.";
            return;
        }

        // A blank password is accepted only when editing an existing user.
        if (string.IsNullOrWhiteSpace(EditPassword) && !IsEditing)
        {
            ErrorMessage = "La contraseña es obligatoria para nuevos usuarios.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(EditPassword))
        {
            // Confirmation is compared on the raw text, so "secret1" against "secret1 " is a
            // mismatch even though both trim alike.
            if (EditPassword != EditConfirmPassword)
            {
                ErrorMessage = "Las contraseñas no coinciden.";
                return;
            }

            // Length is checked on the trimmed text that is saved, so "  abc  " is rejected.
            if (EditPassword.Trim().Length < 6)
            {
                ErrorMessage = "La contraseña debe tener al menos 6 caracteres.";
                return;
            }
        }

        try
        {
            // Name and username are trimmed and the username lowercased, so " Ana " is saved and
            // logged as "ana".
            var usuario = new Usuario
            {
                IdUsuario = EditId,
                Nombre = EditNombre.Trim(),
                Username = EditUsername.Trim().ToLower(),
                IdRol = EditRol.IdRol,
                Activo = EditActivo ? 1 : 0
            };

            if (IsEditing)
            {
                // A blank password becomes null; otherwise the trimmed text is sent.
                _catalogosService.ActualizarUsuario(usuario, string.IsNullOrWhiteSpace(EditPassword) ? null : EditPassword.Trim());
                _bitacoraService.Registrar("USUARIO_EDITADO", $"Usuario '{usuario.Username}' actualizado.", _idUsuarioAdmin);
            }
            else
            {
                _catalogosService.CrearUsuario(usuario, EditPassword.Trim());
                _bitacoraService.Registrar("USUARIO_CREADO", $"Usuario '{usuario.Username}' creado.", _idUsuarioAdmin);
            }

            // The panel hides and lists reload only after the service call and log entry both
            // succeed; any exception leaves the panel open showing its message.
            IsPanelVisible = false;
            LoadAll();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void EliminarUsuario(Usuario? usuario)
    {
        if (usuario is null) return;

        if (!IsCurrentUserAdmin())
        {
            System.Windows.MessageBox.Show("Solo el administrador puede eliminar usuarios.",
                "Acceso Denegado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Deletion asks for explicit confirmation after the admin check passes.
        var confirmResult = System.Windows.MessageBox.Show(
            $"¿Estás seguro de eliminar al usuario '{usuario.Nombre}' ({usuario.Username})?\n\nEsta acción no se puede deshacer.",
            "Confirmar Eliminación",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes cancels without calling the service.
        if (confirmResult != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            _catalogosService.EliminarUsuario(usuario.IdUsuario);
            _bitacoraService.Registrar("USUARIO_ELIMINADO", $"Usuario '{usuario.Username}' eliminado.", _idUsuarioAdmin);
            LoadAll();
        }
        catch (Exception ex)
        {
            // Service errors appear in a warning box and the lists are not reloaded.
            System.Windows.MessageBox.Show(ex.Message, "No se puede eliminar",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void Refrescar()
    {
        // Reloads both lists from the service without touching the edit panel or its fields.
        LoadAll();
    }
}
