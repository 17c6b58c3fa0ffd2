/*
 * Start screen after login: who is signed in, today's paid receipts (own ones for a "Cajero", all
 * for other roles, as in Reportes) and the state of the user's cash session.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly ICobroService _cobroService;
    private readonly ICorteCajaService _corteService;

    [ObservableProperty]
    private string nombreUsuario = string.Empty;

    [ObservableProperty]
    private string rolUsuario = string.Empty;

    [ObservableProperty]
    private int recibosHoy;

    [ObservableProperty]
    private decimal totalHoy;

    [ObservableProperty]
    private string estadoCorte = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public DashboardViewModel(ICobroService cobroService, ICorteCajaService corteService)
    {
        _cobroService = cobroService;
        _corteService = corteService;
    }

    /// <summary>
    /// Name and role are set before the try, so they still show when the queries below fail.
    /// </summary>
    public void LoadData(Usuario usuario)
    {
        NombreUsuario = usuario.Nombre;
        RolUsuario = usuario.RolNombre ?? string.Empty;

        try
        {
            int? cajeroId = usuario.RolNombre == "Cajero" ? usuario.IdUsuario : null;
            // Today to today covers a single day, and only receipts with Estatus "Pagado" count.
            // For example, receipts of 100 and 50 that are Pagado plus one of 30 in another status
            // give RecibosHoy 2 and TotalHoy 150.
            var pagados = _cobroService.ObtenerRecibos(DateTime.Today, DateTime.Today, cajeroId)
                .Where(r => r.Estatus == "Pagado").ToList();
            RecibosHoy = pagados.Count;
            TotalHoy = pagados.Sum(r => r.Total);

            // Uses the signed-in user's own open session, even for roles that see everyone's
            // receipts, worded by DescribirCorte just as on the Corte screen.
            EstadoCorte = CorteCajaViewModel.DescribirCorte(_corteService.ObtenerCorteActual(usuario.IdUsuario));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error loading dashboard");
            StatusMessage = $"Error: {ex.Message}";
        }
    }
}
