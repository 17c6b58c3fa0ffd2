/*
 * Cash session screen: opens and closes the user's session, lists past sessions by date range
 * (own ones for a "Cajero", all for other roles), shows the selected session's paid receipts and
 * its PDF, and reopens a closed session once a Supervisor or Admin signs off with user name and
 * password. Amounts are typed as text and parsed here, so bad input gives a message. Every
 * outcome is reported through StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public partial class CorteCajaViewModel : ObservableObject
{
    private readonly ICorteCajaService _corteService;
    private readonly IReporteService _reporteService;
    private readonly IAuthService _authService;

    /// <summary>
    /// _userId and _rolNombre stay 0 and empty until Initialize sets them, so Initialize has to run
    /// before any command; with an empty role BuscarHistorial takes the branch that passes no user
    /// id.
    /// </summary>
    private int _userId;
    private string _rolNombre = string.Empty;
    /// <summary>
    /// The user's open session, or null. AbrirCorte and CerrarCorte decide from this field without
    /// asking the service, and CargarCorteActual refreshes it after each open, close and reopen.
    /// </summary>
    private CorteCaja? _corteActual;

    [ObservableProperty]
    private string estadoCorte = string.Empty;

    /// <summary>
    /// Starts as "0", so a session can be opened without typing a fund; zero passes the check in
    /// AbrirCorte.
    /// </summary>
    [ObservableProperty]
    private string fondoTexto = "0";

    [ObservableProperty]
    private string montoDeclaradoTexto = string.Empty;

    [ObservableProperty]
    private string observaciones = string.Empty;

    [ObservableProperty]
    private string resumenCierre = string.Empty;

    /// <summary>
    /// Both dates start at today, so the search that Initialize runs lists only sessions for today.
    /// </summary>
    [ObservableProperty]
    private DateTime fechaDesde = DateTime.Today;

    [ObservableProperty]
    private DateTime fechaHasta = DateTime.Today;

    [ObservableProperty]
    private CorteCaja? selectedCorte;

    [ObservableProperty]
    private string reabrirUsuario = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Set by CorteCajaView's code-behind, since PasswordBox cannot be bound.
    /// </summary>
    public string ReabrirPassword { get; set; } = string.Empty;

    /// <summary>
    /// BuscarHistorial clears and refills this collection in place rather than replacing it, so the
    /// view stays bound to this one instance.
    /// </summary>
    public ObservableCollection<CorteCaja> Historial { get; } = [];

    /// <summary>
    /// The service returns Dapper rows; they are copied into dictionaries so the view can bind
    /// columns by key, e.g. [Folio].
    /// </summary>
    public ObservableCollection<Dictionary<string, object?>> Detalle { get; } = [];

    public CorteCajaViewModel(ICorteCajaService corteService, IReporteService reporteService, IAuthService authService)
    {
        _corteService = corteService;
        _reporteService = reporteService;
        _authService = authService;
    }

    /// <summary>
    /// Loads the open session first and the history second. The history search sets StatusMessage
    /// last, so after Initialize the user sees the count of sessions found.
    /// </summary>
    public void Initialize(int userId, string? rolNombre)
    {
        _userId = userId;
        _rolNombre = rolNombre ?? string.Empty;
        CargarCorteActual();
        BuscarHistorial();
    }

    private void CargarCorteActual()
    {
        _corteActual = _corteService.ObtenerCorteActual(_userId);
        EstadoCorte = DescribirCorte(_corteActual);
    }

    /// <summary>
    /// The open session's line, also shown on the Dashboard.
    /// </summary>
    public static string DescribirCorte(CorteCaja? corte) => corte == null
        ? "No tiene un corte de caja abierto."
        : $"Corte #{corte.IdCorte} abierto desde {corte.FechaInicio}, fondo {corte.FondoApertura ?? 0:C2}";

    [RelayCommand]
    private void AbrirCorte()
    {
        if (_corteActual != null)
        {
            StatusMessage = "Ya tiene un corte abierto";
            return;
        }
        // decimal.TryParse reads the text with the current culture's separators. A negative amount
        // parses but is refused, so "-50" gets the same message as "abc", while "0" opens the
        // session with a zero fund.
        if (!decimal.TryParse(FondoTexto, out var fondo) || fondo < 0)
        {
            StatusMessage = "Ingrese un fondo de apertura válido";
            return;
        }

        try
        {
            // Blank or whitespace-only notes are sent as null rather than as an empty string.
            var corte = _corteService.AbrirCorte(_userId, fondo, string.IsNullOrWhiteSpace(Observaciones) ? null : Observaciones);
            // Both lists are refreshed before StatusMessage is set, so the success message
            // replaces the count message that BuscarHistorial writes. Observaciones is cleared
            // only on success, so the typed notes stay after a failure.
            CargarCorteActual();
            BuscarHistorial();
            Observaciones = string.Empty;
            StatusMessage = $"Corte #{corte.IdCorte} abierto";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error opening corte");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CerrarCorte()
    {
        if (_corteActual == null)
        {
            StatusMessage = "No tiene un corte abierto";
            return;
        }
        // Uses the same parse rule as the opening fund: zero is a valid count, and a negative or
        // unreadable amount is refused.
        if (!decimal.TryParse(MontoDeclaradoTexto, out var declarado) || declarado < 0)
        {
            StatusMessage = "Ingrese el monto contado";
            return;
        }

        try
        {
            var corte = _corteService.CerrarCorte(_corteActual.IdCorte, declarado, string.IsNullOrWhiteSpace(Observaciones) ? null : Observaciones);
            // The summary shows the three amounts as the service returned them for the closed
            // session. No arithmetic is done here, so the sign of Diferencia is whatever the
            // service computed.
            ResumenCierre = $"Corte #{corte.IdCorte} cerrado. Calculado: {corte.MontoCalculado:C2}   Declarado: {corte.MontoDeclarado:C2}   Diferencia: {corte.Diferencia:C2}";
            MontoDeclaradoTexto = string.Empty;
            Observaciones = string.Empty;
            // Reloading after the close lets EstadoCorte follow whatever open session the service
            // now reports for this user.
            CargarCorteActual();
            BuscarHistorial();
            StatusMessage = "Corte cerrado";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error closing corte");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void BuscarHistorial()
    {
        try
        {
            // The role is matched as an exact string, so only "Cajero" narrows the search to this
            // user; any other role, or none, passes null.
            var cortes = _corteService.ObtenerHistorial(_rolNombre == "Cajero" ? _userId : null, FechaDesde, FechaHasta);
            Historial.Clear();
            foreach (var c in cortes) Historial.Add(c);
            // Each search overwrites StatusMessage. The commands that call this method set their
            // own message afterwards, so their message is the one shown.
            StatusMessage = $"{Historial.Count} cortes encontrados";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error searching cortes");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    partial void OnSelectedCorteChanged(CorteCaja? value)
    {
        // Cleared first, so a null selection or a failed load leaves the detail empty instead of
        // showing the previous session's receipts.
        Detalle.Clear();
        if (value == null) return;

        try
        {
            // Declaring the loop variable's type casts each row. A row that is not an IDictionary
            // throws InvalidCastException, which the catch reports, and any rows added before it
            // stay in Detalle.
            foreach (IDictionary<string, object?> row in _corteService.ObtenerDetalleCorte(value.IdCorte))
                Detalle.Add(new Dictionary<string, object?>(row));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error loading corte detail");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task GenerarPdf()
    {
        if (SelectedCorte is null)
        {
            StatusMessage = "Seleccione un corte";
            return;
        }

        // The suggested name carries the session number, e.g. Corte_15.pdf for session 15.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = $"Corte_{SelectedCorte.IdCorte}.pdf"
        };

        // ShowDialog returns a nullable bool; cancelling gives false, and then nothing is written
        // or reported.
        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                // The PDF is built synchronously on the UI thread; only the file write is awaited.
                var pdfBytes = _reporteService.GenerarReporteCortePdf(SelectedCorte.IdCorte);
                await System.IO.File.WriteAllBytesAsync(saveDialog.FileName, pdfBytes);
                StatusMessage = "PDF generado exitosamente";

                // Opens the saved file with the shell's default program. A failure here is
                // swallowed, so a saved PDF still counts as success.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); }
                catch { /* Ignore if file cannot be opened */ }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error generating corte PDF");
                StatusMessage = $"Error: {ex.Message}";
            }
        }
    }

    [RelayCommand]
    private void ReabrirCorte()
    {
        if (SelectedCorte is null)
        {
            StatusMessage = "Seleccione un corte cerrado";
            return;
        }
        // The user name must have non-blank text and is trimmed before login, while the password
        // only has to be non-empty and is passed exactly as typed.
        if (string.IsNullOrWhiteSpace(ReabrirUsuario) || string.IsNullOrEmpty(ReabrirPassword))
        {
            StatusMessage = "Ingrese usuario y contraseña del supervisor";
            return;
        }

        try
        {
            // Runs the same credential check as the login screen, but on the supervisor's user
            // name and password; the signed-in user of this screen does not change.
            var supervisor = _authService.Login(ReabrirUsuario.Trim(), ReabrirPassword);
            if (supervisor == null)
            {
                StatusMessage = "Usuario o contraseña de supervisor incorrectos";
                return;
            }
            // A null RolNombre matches neither pattern, so a user without a role is refused in the
            // same way as any other role.
            if (supervisor.RolNombre is not ("Supervisor" or "Admin"))
            {
                StatusMessage = "El usuario no tiene permiso para reabrir cortes";
                return;
            }

            // The service returns a separate session record, and the status message shows that
            // record's number, not the number of the selected session.
            var nuevo = _corteService.ReabrirCorte(SelectedCorte.IdCorte, supervisor.IdUsuario);
            ReabrirUsuario = string.Empty;
            CargarCorteActual();
            BuscarHistorial();
            StatusMessage = $"Corte reabierto como #{nuevo.IdCorte}";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error reopening corte");
            StatusMessage = $"Error: {ex.Message}";
        }
    }
}
