/*
 * Drives a debts report. Initialize loads the payment concepts and, for the Cajero role, fixes a
 * cashier filter. The Buscar command then asks the report service for one concept and date range
 * and caches every row it returns. The status filter copies a subset of that cache into
 * Resultados, which the view shows, while the summary totals always count the whole cache. Export
 * commands write the data to a user-chosen Excel or PDF file, and VerRecibo opens one paid
 * receipt.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using Microsoft.Win32;
using Serilog;

namespace Cajas.UI.ViewModels
{
    public partial class AdeudosViewModel : ObservableObject
    {
        private readonly IReporteService _reporteService;
        private readonly ICatalogosService _catalogosService;
        /// <summary>
        /// Null means no cashier restriction. It stays null until Initialize sets it for the Cajero
        /// role, so a Buscar run before Initialize queries the payments of every cashier.
        /// </summary>
        private int? _filtroCajeroId;
        /// <summary>
        /// Unfiltered result of the last successful search. Only Buscar replaces it, and it is the
        /// source for both the status filter and the summary totals.
        /// </summary>
        private List<AdeudoAlumno> _todosLosResultados = new();

        public ObservableCollection<ConceptoPago>    Conceptos       { get; } = new();
        public ObservableCollection<AdeudoAlumno>    Resultados      { get; } = new();
        /// <summary>
        /// These labels must match the strings tested in AplicarFiltroEstatus, because any other
        /// value shows all rows.
        /// </summary>
        public IReadOnlyList<string> OpcionesFiltro { get; } = new[] { "Todos", "Solo Pagados", "Solo Pendientes" };

        [ObservableProperty] private ConceptoPago? selectedConcepto;
        /// <summary>
        /// The default range covers the last month up to today.
        /// </summary>
        [ObservableProperty] private DateTime fechaDesde = DateTime.Today.AddMonths(-1);
        [ObservableProperty] private DateTime fechaHasta = DateTime.Today;
        [ObservableProperty] private string filtroEstatus = "Todos";
        [ObservableProperty] private int totalPagados;
        [ObservableProperty] private int totalPendientes;
        [ObservableProperty] private int totalAlumnos;
        [ObservableProperty] private decimal montoTotal;
        [ObservableProperty] private bool hayResultados;
        [ObservableProperty] private string statusMessage = "Seleccione un concepto y presione Buscar.";

        public AdeudosViewModel(IReporteService reporteService, ICatalogosService catalogosService)
        {
            _reporteService   = reporteService;
            _catalogosService = catalogosService;
        }

        /// <summary>
        /// The role is compared to the literal "Cajero", and any other role sees all cashiers.
        /// Concepts are cleared before reloading so repeated calls don't duplicate them. On failure
        /// the list may be partly filled and the error is shown in StatusMessage.
        /// </summary>
        public void Initialize(int currentUserId, string rolNombre)
        {
            // Los cajeros solo ven sus propios cobros
            _filtroCajeroId = rolNombre == "Cajero" ? currentUserId : null;
            try
            {
                Conceptos.Clear();
                foreach (var c in _catalogosService.ObtenerConceptosPago())
                    Conceptos.Add(c);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error cargando conceptos para Adeudos");
                StatusMessage = $"Error cargando conceptos: {ex.Message}";
            }
        }

        /// <summary>
        /// Runs on every change of the status filter and re-filters the cached rows without
        /// querying the service again.
        /// </summary>
        partial void OnFiltroEstatusChanged(string value) => AplicarFiltroEstatus();

        private void AplicarFiltroEstatus()
        {
            var todos = FiltroEstatus switch
            {
                "Solo Pagados"    => _todosLosResultados.Where(x => x.EsPagado),
                "Solo Pendientes" => _todosLosResultados.Where(x => !x.EsPagado),
                _                 => _todosLosResultados.AsEnumerable()
            };

            Resultados.Clear();
            foreach (var r in todos) Resultados.Add(r);
            // The summary must be recomputed after Resultados is refilled, because HayResultados
            // and the message read its count.
            ActualizarResumen();
        }

        /// <summary>
        /// Counts and amount come from the full cache, not the filtered view. With 10 students of
        /// whom 4 paid, "Solo Pendientes" shows 6 rows, yet TotalPagados stays 4 and the message
        /// reads "6 registros mostrados de 10".
        /// </summary>
        private void ActualizarResumen()
        {
            TotalPagados    = _todosLosResultados.Count(x => x.EsPagado);
            TotalPendientes = _todosLosResultados.Count(x => !x.EsPagado);
            TotalAlumnos    = _todosLosResultados.Count;
            // A missing paid amount adds zero, so paid rows of 100, null and 50 total 150.
            MontoTotal      = _todosLosResultados.Where(x => x.EsPagado).Sum(x => x.MontoPagado ?? 0);
            HayResultados   = Resultados.Count > 0;
            StatusMessage   = $"{Resultados.Count} registros mostrados de {TotalAlumnos} alumnos activos.";
        }

        [RelayCommand]
        private void Buscar()
        {
            if (SelectedConcepto is null)
            {
                StatusMessage = "⚠ Seleccione un concepto antes de buscar.";
                return;
            }
            // Equal dates are allowed; only a start date after the end date is rejected.
            if (FechaDesde > FechaHasta)
            {
                StatusMessage = "⚠ La fecha de inicio no puede ser mayor a la fecha final.";
                return;
            }
            try
            {
                StatusMessage = "Consultando...";
                // ToList runs the query once so later filtering and exports reuse the rows. If the
                // call throws, the previous cache and view stay as they were.
                _todosLosResultados = _reporteService.ObtenerAdeudos(
                    SelectedConcepto.IdConcepto, FechaDesde, FechaHasta, _filtroCajeroId).ToList();
                AplicarFiltroEstatus();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error en consulta de adeudos");
                StatusMessage = $"Error: {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task ExportarExcel()
        {
            // The guard checks the unfiltered cache, so it only blocks an export when the last
            // search returned no rows.
            if (_todosLosResultados.Count == 0)
            {
                StatusMessage = "No hay datos para exportar. Realice una búsqueda primero.";
                return;
            }

            var nombreConcepto = SelectedConcepto?.Descripcion ?? "Concepto";
            var saveDialog = new SaveFileDialog
            {
                Filter   = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Adeudos_{nombreConcepto}_{FechaDesde:yyyyMMdd}_{FechaHasta:yyyyMMdd}.xlsx"
            };
            // ShowDialog returns a nullable bool, so a cancel and a missing answer both end here.
            if (saveDialog.ShowDialog() != true) return;

            try
            {
                var dt = new DataTable();
                // Column order must match the argument order in dt.Rows.Add below; every value is
                // stored as text.
                dt.Columns.Add("Matrícula");
                dt.Columns.Add("Nombre");
                dt.Columns.Add("Especialidad");
                dt.Columns.Add("Semestre");
                dt.Columns.Add("Grupo");
                dt.Columns.Add("Estatus");
                dt.Columns.Add("Folio");
                dt.Columns.Add("Fecha Pago");
                dt.Columns.Add("Monto");
                dt.Columns.Add("Materias");

                // Only the rows currently shown are exported, so the status filter applies to the
                // Excel file.
                foreach (var r in Resultados)
                    dt.Rows.Add(r.Matricula, r.NombreCompleto, r.Especialidad, r.Semestre,
                                r.Grupo, r.Estatus, r.Folio ?? "", r.FechaPago ?? "", r.MontoTexto,
                                r.MateriasPagadas ?? "");

                var bytes = _reporteService.ExportarExcel(dt);
                await File.WriteAllBytesAsync(saveDialog.FileName, bytes);
                StatusMessage = $"Excel exportado: {Path.GetFileName(saveDialog.FileName)}";
                // Opening the file through the shell is best effort. The empty catch keeps a
                // successful export from being reported as an error when no viewer opens it.
                try { Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); } catch { }
            }
            catch (Exception ex) { Log.Error(ex, "Error exportando Excel de Adeudos"); StatusMessage = $"Error al exportar: {ex.Message}"; }
        }

        [RelayCommand]
        private async Task GenerarPdf()
        {
            if (_todosLosResultados.Count == 0)
            {
                StatusMessage = "No hay datos para generar PDF. Realice una búsqueda primero.";
                return;
            }

            var nombreConcepto = SelectedConcepto?.Descripcion ?? "Concepto";
            var saveDialog = new SaveFileDialog
            {
                Filter   = "PDF (*.pdf)|*.pdf",
                FileName = $"Adeudos_{nombreConcepto}_{FechaDesde:yyyyMMdd}_{FechaHasta:yyyyMMdd}.pdf"
            };
            if (saveDialog.ShowDialog() != true) return;

            try
            {
                StatusMessage = "Generando PDF...";
                // Unlike the Excel export, the PDF receives the full unfiltered cache, so the
                // status filter does not apply here.
                var bytes = _reporteService.GenerarAdeudosPdf(
                    _todosLosResultados, nombreConcepto, FechaDesde, FechaHasta);
                await File.WriteAllBytesAsync(saveDialog.FileName, bytes);
                StatusMessage = $"PDF generado: {Path.GetFileName(saveDialog.FileName)}";
                try { Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); } catch { }
            }
            catch (Exception ex) { Log.Error(ex, "Error generando PDF de Adeudos"); StatusMessage = $"Error al generar PDF: {ex.Message}"; }
        }

        [RelayCommand]
        private async Task VerRecibo(AdeudoAlumno? adeudo)
        {
            // Silently ignores a null row, an unpaid row, or a row without a receipt id.
            if (adeudo is null || !adeudo.EsPagado || !adeudo.IdRecibo.HasValue) return;
            try
            {
                StatusMessage = "Generando recibo...";
                var bytes    = _reporteService.GenerarReciboPdf(adeudo.IdRecibo.Value);
                // The name depends only on the folio, so viewing the same receipt again overwrites
                // the same temp file.
                var tempFile = Path.Combine(Path.GetTempPath(), $"Recibo_{adeudo.Folio}.pdf");
                await File.WriteAllBytesAsync(tempFile, bytes);
                // Unlike in the exports, this call is not wrapped, so if the shell cannot open the
                // PDF the outer catch reports an error.
                Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
                StatusMessage = $"Recibo {adeudo.Folio} abierto.";
            }
            catch (Exception ex) { Log.Error(ex, "Error al ver recibo desde el reporte de adeudos"); StatusMessage = $"Error: {ex.Message}"; }
        }
    }
}
