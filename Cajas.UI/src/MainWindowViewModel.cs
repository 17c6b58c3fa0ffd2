/*
 * Acts as the window shell: it holds the signed-in user, the view model shown in the content area,
 * and a menu built from the user's role. Login and navigation requests arrive as messenger
 * messages. A login stores the user and rebuilds the menu, and selecting "Dashboard" at the end of
 * that rebuild starts the first navigation. NavigateTo resolves each screen's view model from the
 * service provider, gives it the user's id (and role where needed), then shows it. Navigation
 * errors are logged and shown in a message box, so they never reach the caller.
 */
namespace Cajas.UI;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Cajas.Core.Models;
using Cajas.UI.Messages;
using Cajas.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

public partial class MainWindowViewModel : ObservableObject, IRecipient<UserLoggedInMessage>, IRecipient<NavigateToMessage>
{
    /// <summary>
    /// Every screen's view model is resolved from this provider at the moment of navigation, not
    /// cached here.
    /// </summary>
    private readonly IServiceProvider _services;

    [ObservableProperty]
    private bool isDrawerOpen;

    [ObservableProperty]
    private Usuario? currentUser;

    [ObservableProperty]
    private object? currentViewModel;

    [ObservableProperty]
    private string currentViewTitle = "Iniciar Sesión";

    [ObservableProperty]
    private string? selectedMenuItem;

    /// <summary>
    /// The entries are the exact strings NavigateTo switches on. An entry with no matching case
    /// only changes the title and closes the drawer.
    /// </summary>
    public ObservableCollection<string> MenuItems { get; } = new();

    public MainWindowViewModel(IServiceProvider services)
    {
        // RegisterAll hooks both IRecipient implementations. The weak-reference messenger does not
        // keep this instance alive on its own.
        _services = services;

        // Register for messages
        WeakReferenceMessenger.Default.RegisterAll(this);

        // Start with login screen
        CurrentViewModel = _services.GetRequiredService<LoginViewModel>();
    }

    /// <summary>
    /// The user must be set before UpdateMenu, because the menu's role checks and the Dashboard
    /// navigation that UpdateMenu triggers both read CurrentUser.
    /// </summary>
    public void Receive(UserLoggedInMessage message)
    {
        CurrentUser = message.Value;
        UpdateMenu();
    }

    /// <summary>
    /// Lets other view models switch screens by name without a reference to this shell.
    /// </summary>
    public void Receive(NavigateToMessage message)
    {
        NavigateTo(message.Value);
    }

    /// <summary>
    /// The menu grows with the role. Example: an "Admin" gets 5 common + 3 + 3 + 2 = 13 entries, a
    /// "Supervisor" gets 10, and any other role or a null user gets 7.
    /// </summary>
    private void UpdateMenu()
    {
        MenuItems.Clear();

        // All users see these
        MenuItems.Add("Dashboard");
        MenuItems.Add("Cobro");
        MenuItems.Add("CorteCaja");
        MenuItems.Add("Reportes");
        MenuItems.Add("Adeudos");
        // Admin and Supervisor see additional items
        if (CurrentUser?.RolNombre is "Admin" or "Supervisor")
        {
            MenuItems.Add("Alumnos");
            MenuItems.Add("Catálogos");
            MenuItems.Add("Bitacora");
        }

        if (CurrentUser?.RolNombre == "Admin")
        {
            MenuItems.Add("Usuarios");
            MenuItems.Add("Utilerías");
            MenuItems.Add("Parámetros");
        }

        MenuItems.Add("Mi Perfil");
        MenuItems.Add("Acerca de");

        // Assigning a new value fires OnSelectedMenuItemChanged, which is what actually navigates
        // to the dashboard.
        SelectedMenuItem = "Dashboard";
    }

    private void NavigateTo(string viewName)
    {
        // The title and drawer change before the switch, so they take effect even when resolving
        // or initializing the view model fails.
        CurrentViewTitle = viewName;
        IsDrawerOpen = false;

        try
        {
            switch (viewName)
            {
                // This is how a session ends: the user and menu are cleared, so no role-gated
                // entries stay visible.
                case "Login":
                    CurrentViewModel = _services.GetRequiredService<LoginViewModel>();
                    CurrentUser = null;
                    MenuItems.Clear();
                    break;

                case "Dashboard":
                    var dash = _services.GetRequiredService<DashboardViewModel>();
                    // Screens are initialized only when a user is signed in; otherwise the
                    // resolved view model is shown as it is.
                    if (CurrentUser != null) dash.LoadData(CurrentUser);
                    CurrentViewModel = dash;
                    break;

                case "Cobro":
                    var cobro = _services.GetRequiredService<CobroViewModel>();
                    if (CurrentUser != null) cobro.Initialize(CurrentUser.IdUsuario);
                    CurrentViewModel = cobro;
                    break;

                case "Alumnos":
                    var search = _services.GetRequiredService<AlumnoSearchViewModel>();
                    if (CurrentUser != null) search.Initialize(CurrentUser.IdUsuario);
                    CurrentViewModel = search;
                    break;

                case "Catálogos":
                    var catalogos = _services.GetRequiredService<CatalogosViewModel>();
                    // Catalogs and the audit log load without any user context.
                    catalogos.LoadAll();
                    CurrentViewModel = catalogos;
                    break;

                case "Reportes":
                    var reports = _services.GetRequiredService<ReportesViewModel>();
                    // Reports, debts and the register close receive the role name as well as the
                    // user id.
                    if (CurrentUser != null) reports.Initialize(CurrentUser.IdUsuario, CurrentUser.RolNombre);
                    CurrentViewModel = reports;
                    break;

                case "Adeudos":
                    var adeudos = _services.GetRequiredService<AdeudosViewModel>();
                    if (CurrentUser != null) adeudos.Initialize(CurrentUser.IdUsuario, CurrentUser.RolNombre);
                    CurrentViewModel = adeudos;
                    break;
                
                case "CorteCaja":
                    var corteCaja = _services.GetRequiredService<CorteCajaViewModel>();
                    if (CurrentUser != null) corteCaja.Initialize(CurrentUser.IdUsuario, CurrentUser.RolNombre);
                    CurrentViewModel = corteCaja;
                    break;
                case "Bitacora":
                    var bitacora = _services.GetRequiredService<BitacoraViewModel>();
                    bitacora.Load();
                    CurrentViewModel = bitacora;
                    break;

                case "Usuarios":
                    var usuarios = _services.GetRequiredService<UsuariosViewModel>();
                    if (CurrentUser != null) usuarios.Initialize(CurrentUser.IdUsuario);
                    CurrentViewModel = usuarios;
                    break;

                case "Utilerías":
                    var utilidades = _services.GetRequiredService<UtilidadesViewModel>();
                    if (CurrentUser != null) utilidades.Initialize(CurrentUser.IdUsuario);
                    CurrentViewModel = utilidades;
                    break;

                case "Parámetros":
                    // Parameters and About are shown with no initialization call.
                    CurrentViewModel = _services.GetRequiredService<ParametrosViewModel>();
                    break;

                case "Mi Perfil":
                    var perfil = _services.GetRequiredService<PerfilViewModel>();
                    if (CurrentUser != null) perfil.Initialize(CurrentUser.IdUsuario);
                    CurrentViewModel = perfil;
                    break;

                case "Acerca de":
                    CurrentViewModel = _services.GetRequiredService<AboutViewModel>();
                    break;
            }
        }
        catch (Exception ex)
        {
            // The assignment to CurrentViewModel comes after initialization, so on failure the
            // previous screen stays visible under the new title.
            Log.Logger.Error(ex, "Error navigating to {ViewName}", viewName);
            System.Windows.MessageBox.Show($"Error al navegar a {viewName}: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Generated hook called by the toolkit's property setter when the value changes. Null is
    /// skipped, for example when the menu list is cleared.
    /// </summary>
    partial void OnSelectedMenuItemChanged(string? value)
    {
        if (value != null)
        {
            NavigateTo(value);
            IsDrawerOpen = false;
        }
    }

    /// <summary>
    /// The toolkit generates ToggleDrawerCommand from this method for the view to bind.
    /// </summary>
    [RelayCommand]
    private void ToggleDrawer()
    {
        IsDrawerOpen = !IsDrawerOpen;
    }

    /// <summary>
    /// The "Login" case also clears CurrentUser, so clearing it here first is harmless.
    /// </summary>
    [RelayCommand]
    private void Logout()
    {
        CurrentUser = null;
        NavigateTo("Login");
    }
}
