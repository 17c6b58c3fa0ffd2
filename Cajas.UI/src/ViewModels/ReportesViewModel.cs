/*
 * Backs the receipt report screen: a search over a date range fills a bound receipt list, which
 * the PDF and spreadsheet commands then use. Initialize must run before searching, since it sets
 * the cashier filter that every search passes to the charge service. The PDF command works on the
 * one selected receipt, while the export uses whatever the list holds at that moment rather than
 * querying again. Each command reports its outcome through the status message and logs failures.
 */
using System.Collections.ObjectModel;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Cajas.UI.ViewModels;

public partial class ReportesViewModel : ObservableObject
{
    private readonly ICobroService _cobroService;
    private readonly IReporteService _reporteService;

    [ObservableProperty]
    private DateTime _fechaDesde = DateTime.Today;

    [ObservableProperty]
    private DateTime _fechaHasta = DateTime.Today;

    [ObservableProperty]
    private Recibo? _selectedRecibo;

    [ObservableProperty]
    private string _statusMessage = "";

    public ObservableCollection<Recibo> Recibos { get; } = [];

    /// <summary>
    /// Null means no cashier restriction; only Initialize sets this field.
    /// </summary>
    private int? _filtroCajeroId;

    public ReportesViewModel(ICobroService cobroService, IReporteService reporteService)
    {
        _cobroService = cobroService;
        _reporteService = reporteService;
    }

    public void Initialize(int currentUserId, string rolNombre)
    {
        // Only the exact role name "Cajero" limits searches to the user's own receipts; any other
        // role gets null and sees every cashier's receipts.
        _filtroCajeroId = rolNombre == "Cajero" ? currentUserId : null;
    }

    [RelayCommand]
    private void BuscarRecibos()
    {
        try
        {
            // The query runs before the list is cleared, so if it throws, the previous results
            // stay on screen.
            var recibos = _cobroService.ObtenerRecibos(FechaDesde, FechaHasta, _filtroCajeroId);
            Recibos.Clear();
            // Items go into the existing collection one by one because the property is get-only
            // and bound views observe this instance.
            foreach (var r in recibos) Recibos.Add(r);
            StatusMessage = $"{Recibos.Count} recibos encontrados";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error searching recibos");
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task GenerarPdf()
    {
        // With nothing selected, only a status prompt is set and no save dialog opens.
        if (SelectedRecibo is null)
        {
            StatusMessage = "Seleccione un recibo";
            return;
        }

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = $"Recibo_{SelectedRecibo.Folio}.pdf"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                var pdfBytes = _reporteService.GenerarReciboPdf(SelectedRecibo.IdRecibo);
                await System.IO.File.WriteAllBytesAsync(saveDialog.FileName, pdfBytes);
                StatusMessage = "PDF generado exitosamente";

                // A failure to open the saved file is ignored, so the success message stays.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); }
                catch { /* Ignore if file cannot be opened */ }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error generating PDF");
                StatusMessage = $"Error: {ex.Message}";
            }
        }
    }

    [RelayCommand]
    private async Task ExportarExcel()
    {
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            FileName = $"Reporte_{DateTime.Now:yyyyMMdd}.xlsx"
        };

        if (saveDialog.ShowDialog() == true)
        {
            try
            {
                var dt = new System.Data.DataTable();
                dt.Columns.Add("Folio");
                dt.Columns.Add("Alumno");
                dt.Columns.Add("Cajero");
                dt.Columns.Add("Fecha");
                dt.Columns.Add("Total", typeof(decimal));
                dt.Columns.Add("Estatus");

                // This exports the rows currently listed, so an empty search produces a sheet with
                // only the header columns.
                foreach (var r in Recibos)
                    dt.Rows.Add(r.Folio, r.AlumnoNombre, r.CajeroNombre, r.FechaHora, r.Total, r.Estatus);

                var xlBytes = _reporteService.ExportarExcel(dt);
                await System.IO.File.WriteAllBytesAsync(saveDialog.FileName, xlBytes);
                StatusMessage = "Excel exportado exitosamente";

                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); }
                catch { /* Ignore */ }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error exporting Excel");
                StatusMessage = $"Error: {ex.Message}";
            }
        }
    }
}
