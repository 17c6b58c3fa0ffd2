/*
 * View model for the cashier's payment screen. The cashier picks a student by exact matricula or
 * through a search popup, then builds line items from the payment-concept catalog; concepts that
 * require subjects go through a subject-selection dialog first. The cashier then enters the amount
 * received, and the receipt is saved through the cobro service, logged in the bitacora, written as
 * a PDF to the desktop and opened. Initialize must run first: it stores the user id, loads the
 * catalog and checks for an open cash cut, which GenerarRecibo requires. The Show* flags drive the
 * overlays, and the collection handler on ConceptosSeleccionados keeps Total current.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using Cajas.Core;
using Serilog;
using System.IO;
using System.Diagnostics;

namespace Cajas.UI.ViewModels;

public partial class CobroViewModel : ObservableObject
{
    private readonly IAlumnoService _alumnoService;
    private readonly ICobroService _cobroService;
    private readonly IReporteService _reporteService;
    private readonly ICatalogosService _catalogosService;
    private readonly ICorteCajaService _corteService;
    private readonly IBitacoraService _bitacoraService;

    [ObservableProperty]
    private Alumno? _selectedAlumno;

    [ObservableProperty]
    private string _searchMatricula = "";

    [ObservableProperty]
    private string _alumnoInfo = "";

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private bool _alumnoSelected;

    [ObservableProperty]
    private string _corteInfo = "";

    [ObservableProperty]
    private bool _hayCorteActivo;

    [ObservableProperty]
    private Visibility _showAbrirCorteBtn = Visibility.Collapsed;

    [ObservableProperty]
    private string _conceptoFilter = "";
    /// <summary>
    /// Full catalog loaded by Initialize. ConceptosFiltrados filters it, and ConceptosDisponibles
    /// is the bound copy, rebuilt whenever the filter text changes.
    /// </summary>
    private IEnumerable<ConceptoPago> _allConceptos = Enumerable.Empty<ConceptoPago>();

    // Popup state
    [ObservableProperty]
    private bool _showSearchPopup;
    [ObservableProperty]
    private string _searchFilterMatricula = "";
    [ObservableProperty]
    private string _searchFilterNombre = "";
    [ObservableProperty]
    private string _searchFilterApellido = "";
    [ObservableProperty]
    private Alumno? _searchSelectedAlumno;

    // Confirmation dialog state
    [ObservableProperty]
    private bool _showConfirmDialog;
    [ObservableProperty]
    private string _montoRecibidoText = "";
    [ObservableProperty]
    private decimal _cambio;

    // Progreso
    [ObservableProperty]
    private bool _showProgreso;
    [ObservableProperty]
    private string _mensajeProgreso = "";

    // Error inline
    [ObservableProperty]
    private string _errorCobro = "";

    // Materia selector
    [ObservableProperty]
    private bool _showMateriaDialog;
    /// <summary>
    /// Concept waiting for subject selection. AbrirDialogoMaterias sets it, and ConfirmarMaterias
    /// and CancelarMaterias clear it. The preview and confirm methods do nothing while it is null.
    /// </summary>
    private ConceptoPago? _conceptoPendiente;

    // Contador de materias seleccionadas
    [ObservableProperty]
    private int _materiasSeleccionadasCount;

    // Preview del subtotal en el popup
    [ObservableProperty]
    private decimal _materiaSubtotalPreview;
    public ObservableCollection<MateriaSeleccionable> MateriasParaSeleccionar { get; } = new();
    [ObservableProperty]
    private string _materiasDialogTitulo = "";
    [ObservableProperty]
    private string _materiasDialogInfo = "";

    public ObservableCollection<ConceptoPago> ConceptosDisponibles { get; } = new();
    public ObservableCollection<DetalleCobro> ConceptosSeleccionados { get; } = new();
    public ObservableCollection<Alumno> SearchResults { get; } = new();

    /// <summary>
    /// Stays 0 until Initialize runs, and it is used as the cashier id for cash cuts, receipts and
    /// the bitacora.
    /// </summary>
    private int _currentUserId;
    /// <summary>
    /// Refreshed by VerificarCorteActivo and again by GenerarRecibo. ConfirmarRecibo reads its
    /// IdCorte and relies on GenerarRecibo having found it non-null.
    /// </summary>
    private CorteCaja? _corteActivo;

    public CobroViewModel(
        IAlumnoService alumnoService,
        ICobroService cobroService,
        IReporteService reporteService,
        ICatalogosService catalogosService,
        ICorteCajaService corteService,
        IBitacoraService bitacoraService)
    {
        _alumnoService = alumnoService;
        _cobroService = cobroService;
        _reporteService = reporteService;
        _catalogosService = catalogosService;
        _corteService = corteService;
        _bitacoraService = bitacoraService;

        // Each added line's PropertyChanged is subscribed to, so Total follows edits to Cantidad
        // (such as the increment in AgregarConceptoSinMaterias) as well as additions and removals.
        ConceptosSeleccionados.CollectionChanged += (s, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems.OfType<DetalleCobro>())
                {
                    item.PropertyChanged += DetalleCambiado;
                }
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems.OfType<DetalleCobro>())
                {
                    item.PropertyChanged -= DetalleCambiado;
                }
            }
            RecalcularTotal();
        };
    }

    private void DetalleCambiado(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RecalcularTotal();

    public IEnumerable<ConceptoPago> ConceptosFiltrados
    {
        get
        {
            // Case-insensitive substring match on description or key; for example, "insc" keeps a
            // concept whose Descripcion contains "Inscripción". A blank or whitespace-only filter
            // returns the whole catalog.
            if (!string.IsNullOrWhiteSpace(ConceptoFilter))
                return _allConceptos.Where(c =>
                    c.Descripcion.Contains(ConceptoFilter, StringComparison.OrdinalIgnoreCase) ||
                    c.Clave.Contains(ConceptoFilter, StringComparison.OrdinalIgnoreCase));
            return _allConceptos;
        }
    }

    /// <summary>
    /// ConceptosDisponibles is cleared before loading. If the catalog call throws, the error is
    /// logged, the visible list stays empty and _allConceptos keeps its previous contents.
    /// </summary>
    public void Initialize(int userId)
    {
        _currentUserId = userId;
        try
        {
            ConceptosDisponibles.Clear();
            var conceptos = _catalogosService.ObtenerConceptosPagoConMaterias();
            if (conceptos != null)
            {
                _allConceptos = conceptos.ToList();
                AplicarFiltroConceptos();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading conceptos");
        }
        // This runs outside the try, so an exception from the cash-cut service reaches the caller
        // of Initialize.
        VerificarCorteActivo();
    }

    private void AplicarFiltroConceptos()
    {
        ConceptosDisponibles.Clear();
        foreach (var c in ConceptosFiltrados)
            ConceptosDisponibles.Add(c);
    }

    /// <summary>
    /// Sets the banner text, the open button's visibility and HayCorteActivo together; the button
    /// is visible exactly when no cut is active.
    /// </summary>
    private void VerificarCorteActivo()
    {
        _corteActivo = _corteService.ObtenerCorteActual(_currentUserId);
        if (_corteActivo != null)
        {
            CorteInfo = $"Corte activo: #{_corteActivo.IdCorte} | Inicio: {_corteActivo.FechaInicio}";
            ShowAbrirCorteBtn = Visibility.Collapsed;
            HayCorteActivo = true;
        }
        else
        {
            CorteInfo = "NO HAY CORTE ABIERTO - Debe abrir un corte para cobrar";
            ShowAbrirCorteBtn = Visibility.Visible;
            HayCorteActivo = false;
        }
    }

    [RelayCommand]
    private void AbrirCorteDesdeCobro()
    {
        try
        {
            // After opening a cut, the current cut is queried again so the banner and flags
            // reflect it. Any failure message is shown in AlumnoInfo.
            _corteService.AbrirCorte(_currentUserId, 0, null);
            VerificarCorteActivo();
        }
        catch (Exception ex)
        {
            AlumnoInfo = ex.Message;
        }
    }

    [RelayCommand]
    private void SearchAlumno()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(SearchMatricula))
            {
                AlumnoInfo = "Ingrese una matricula";
                return;
            }

            // Exact lookup by trimmed matricula. When nothing is found, AlumnoSelected becomes
            // false but SelectedAlumno keeps its previous value; AddConcepto and GenerarRecibo
            // gate on AlumnoSelected.
            var alumno = _alumnoService.ObtenerPorMatricula(SearchMatricula.Trim());
            if (alumno != null)
            {
                SelectedAlumno = alumno;
                AlumnoInfo = $"{alumno.Matricula} - {alumno.Nombres} {alumno.Apellido1} {alumno.Apellido2}";
                AlumnoSelected = true;
            }
            else
            {
                AlumnoInfo = "Alumno no encontrado";
                AlumnoSelected = false;
            }
        }
        catch (Exception ex)
        {
            AlumnoInfo = "Error: " + ex.Message;
        }
    }
    #region Popup de búsqueda

    [RelayCommand]
    private void OpenSearch()
    {
        // Every opening starts from empty filters, no results and no selection.
        SearchFilterMatricula = "";
        SearchFilterNombre = "";
        SearchFilterApellido = "";
        SearchResults.Clear();
        SearchSelectedAlumno = null;
        ShowSearchPopup = true;
    }

    [RelayCommand]
    private void SearchPopup()
    {
        try
        {
            // Blank filters are passed as null and the others are trimmed; the fourth argument is
            // always null here.
            var results = _alumnoService.Buscar(
                string.IsNullOrWhiteSpace(SearchFilterMatricula) ? null : SearchFilterMatricula.Trim(),
                string.IsNullOrWhiteSpace(SearchFilterNombre) ? null : SearchFilterNombre.Trim(),
                string.IsNullOrWhiteSpace(SearchFilterApellido) ? null : SearchFilterApellido.Trim(),
                null);
            SearchResults.Clear();
            foreach (var r in results)
            {
                SearchResults.Add(r);
            }
        }
        catch (Exception ex)
        {
            // Unlike the other commands, which report errors through AlumnoInfo, search errors
            // appear in a message box.
            MessageBox.Show($"Error al buscar alumnos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void SelectSearchAlumno()
    {
        // With no row selected, nothing happens and the popup stays open. Otherwise the matricula
        // is copied into the main search box so it matches the chosen student.
        if (SearchSelectedAlumno != null)
        {
            var alumno = SearchSelectedAlumno;
            SearchMatricula = alumno.Matricula;
            SelectedAlumno = alumno;
            AlumnoInfo = $"{alumno.Matricula} - {alumno.Nombres} {alumno.Apellido1} {alumno.Apellido2}";
            AlumnoSelected = true;
            ShowSearchPopup = false;
        }
    }

    [RelayCommand]
    private void CloseSearch()
    {
        ShowSearchPopup = false;
    }
    #endregion

    [RelayCommand]
    private void AddConcepto(ConceptoPago? concepto)
    {
        if (concepto == null) return;

        // Concepts can only be added after a student is selected, because subject lists depend on
        // the student's semester.
        if (!AlumnoSelected)
        {
            AlumnoInfo = "⚠ Primero debe buscar y seleccionar un alumno.";
            return;
        }

        if (concepto.RequiereMaterias)
        {
            AbrirDialogoMaterias(concepto);
        }
        else
        {
            AgregarConceptoSinMaterias(concepto);
        }
    }

    private void AgregarConceptoSinMaterias(ConceptoPago concepto)
    {
        // Only lines without subjects are merged. Clicking a concept with CostoBase 150 twice
        // gives one line with Cantidad 2, and Total becomes 300 through the PropertyChanged
        // subscription.
        var existing = ConceptosSeleccionados.FirstOrDefault(c => c.IdConcepto == concepto.IdConcepto && !c.TieneMaterias);
        if (existing != null)
        {
            existing.Cantidad++;
        }
        else
        {
            ConceptosSeleccionados.Add(new DetalleCobro
            {
                IdConcepto = concepto.IdConcepto,
                ConceptoDescripcion = concepto.Descripcion,
                CostoUnitario = concepto.CostoBase,
                Cantidad = 1
            });
        }
        RecalcularTotal();
    }

    private void AbrirDialogoMaterias(ConceptoPago concepto)
    {
        _conceptoPendiente = concepto;
        MateriasDialogTitulo = $"{concepto.Descripcion} — Seleccione las materias";

        // ── Mostrar solo materias del semestre actual del alumno ──
        IEnumerable<Materia> materiasFuente;

        // With a semester, only that semester's subjects are offered; the label falls back to the
        // numeric id when SemestreNombre is null.
        if (SelectedAlumno?.IdSemestre != null)
        {
            materiasFuente = _catalogosService.ObtenerMateriasPorSemestre(SelectedAlumno.IdSemestre.Value).ToList();
            MateriasDialogInfo = $"Mostrando materias del semestre: {SelectedAlumno.SemestreNombre ?? SelectedAlumno.IdSemestre.Value.ToString()}";
        }
        else
        {
            // Alumno sin semestre asignado → mostrar todas
            materiasFuente = _catalogosService.ObtenerMaterias().ToList();
            MateriasDialogInfo = "El alumno no tiene semestre asignado — se muestran todas las materias.";
        }

        MateriasParaSeleccionar.Clear();
        foreach (var m in materiasFuente)
        {
            // Every row starts unselected and is given ActualizarPreviewMaterias as its selection
            // callback.
            var mSel = new MateriaSeleccionable
            {
                Materia = m,
                IsSelected = false,
                OnSelectionChanged = ActualizarPreviewMaterias
            };
            MateriasParaSeleccionar.Add(mSel);
        }
        // Since nothing is selected yet, this resets the count and subtotal preview to 0 before
        // the dialog appears.
        ActualizarPreviewMaterias();
        ShowMateriaDialog = true;
    }

    private void ActualizarPreviewMaterias()
    {
        if (_conceptoPendiente == null) return;
        MateriasSeleccionadasCount = MateriasParaSeleccionar.Count(ms => ms.IsSelected);
        // The preview is CostoBase times the number of checked subjects; for example, 3 subjects
        // at 200 give 600.
        MateriaSubtotalPreview = _conceptoPendiente.CostoBase * (MateriasSeleccionadasCount > 0 ? MateriasSeleccionadasCount : 0);
    }

    [RelayCommand]
    private void ConfirmarMaterias()
    {
        if (_conceptoPendiente == null) return;
        var seleccionadas = MateriasParaSeleccionar.Where(ms => ms.IsSelected).Select(ms => ms.Materia).ToList();
        // With no subject checked, the command returns and the dialog stays open.
        if (seleccionadas.Count == 0) return;

        ShowMateriaDialog = false;

        // Each confirmation adds a new line, even for a concept already listed. Cantidad equals
        // the number of subjects, so the line's amount matches the preview.
        var detalle = new DetalleCobro
        {
            IdConcepto = _conceptoPendiente.IdConcepto,
            ConceptoDescripcion = _conceptoPendiente.Descripcion,
            CostoUnitario = _conceptoPendiente.CostoBase,
            Cantidad = seleccionadas.Count,
            MateriasSeleccionadas = seleccionadas
        };

        ConceptosSeleccionados.Add(detalle);
        RecalcularTotal();
        // Clearing the pending concept turns later preview callbacks into no-ops. The rows stay
        // until the next AbrirDialogoMaterias clears them.
        _conceptoPendiente = null;
    }

    [RelayCommand]
    private void CancelarMaterias()
    {
        ShowMateriaDialog = false;
        _conceptoPendiente = null;
        MateriasParaSeleccionar.Clear();
    }

    [RelayCommand]
    private void RemoveConcepto(DetalleCobro? d)
    {
        if (d == null) return;
        ConceptosSeleccionados.Remove(d);
        RecalcularTotal();
    }

    private void RecalcularTotal()
    {
        // Total is the sum of Cantidad × CostoUnitario over all lines; an empty list gives 0.
        Total = ConceptosSeleccionados.Sum(d => d.Cantidad * d.CostoUnitario);
    }

    partial void OnConceptoFilterChanged(string value)
    {
        AplicarFiltroConceptos();
    }

    [RelayCommand]
    private void GenerarRecibo()
    {
        // This only validates and opens the confirmation dialog; ConfirmarRecibo does the saving.
        if (!AlumnoSelected || ConceptosSeleccionados.Count == 0)
        {
            AlumnoInfo = "Seleccione alumno y conceptos";
            return;
        }

        // The cut is queried again instead of trusting the value set at Initialize; the banner is
        // not updated here.
        _corteActivo = _corteService.ObtenerCorteActual(_currentUserId);
        if (_corteActivo == null)
        {
            AlumnoInfo = "Debe abrir un corte de caja antes de cobrar";
            return;
        }

        ErrorCobro = "";
        MontoRecibidoText = "";
        Cambio = 0;
        ShowConfirmDialog = true;
    }

    partial void OnMontoRecibidoTextChanged(string value)
    {
        // Live change preview. With Total 350, typing "500" gives 150, and an amount below Total
        // gives a negative value. Text that doesn't parse under the current culture gives 0.
        if (decimal.TryParse(value, out var m))
            Cambio = m - Total;
        else
            Cambio = 0;
    }

    [RelayCommand]
    private async Task ConfirmarRecibo()
    {
        ErrorCobro = "";

        // Validation failures keep the dialog open and show the message inline in ErrorCobro.
        if (decimal.TryParse(MontoRecibidoText, out var monto))
        {
            if (monto < Total)
            {
                ErrorCobro = "⚠ El importe recibido debe ser mayor o igual al total a cobrar.";
                return;
            }
        }
        else
        {
            ErrorCobro = "⚠ Ingrese un importe recibido válido.";
            return;
        }

        ShowConfirmDialog = false;
        ShowProgreso = true;
        try
        {
            MensajeProgreso = "Guardando Recibo...";
            // Awaiting the delay yields to the UI thread so the progress message can render before
            // the synchronous service calls below.
            await Task.Delay(100);
            // SelectedAlumno is non-null here because every path that sets AlumnoSelected to true
            // also sets SelectedAlumno.
            var recibo = new Recibo
            {
                IdAlumno = SelectedAlumno!.IdAlumno,
                IdUsuario_Cajero = _currentUserId,
                UsuarioCreacionId = _currentUserId,
                Estatus = "Pagado"
            };
            // Each line's subtotal is computed here as Cantidad × CostoUnitario. Subject lines
            // also store their subject names in Notas.
            var detalles = ConceptosSeleccionados.Select(d => new DetalleRecibo
            {
                IdConcepto = d.IdConcepto,
                Cantidad = d.Cantidad,
                CostoUnitario = d.CostoUnitario,
                Subtotal = d.Cantidad * d.CostoUnitario,
                Notas = d.TieneMaterias ? d.NombreMateriasParaBD : null
            }).ToList();

            var result = _cobroService.GenerarRecibo(recibo, detalles);

            // Uses the folio, total and id returned by the service together with the cut found in
            // GenerarRecibo.
            _bitacoraService.Registrar("Cobro", $"Recibo {result.Folio} por {result.Total:C2}, alumno {SelectedAlumno.Matricula}",
                _currentUserId, $"ReciboId={result.IdRecibo},CorteId={_corteActivo!.IdCorte}");

            MensajeProgreso = "Abriendo recibo generado...";
            await Task.Delay(200);
            var pdfBytes = _reporteService.GenerarReciboPdf(result.IdRecibo);
            // The file is named by folio on the user's desktop, so generating the same folio again
            // overwrites it.
            var savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"Recibo_{result.Folio}.pdf");
            await File.WriteAllBytesAsync(savePath, pdfBytes);
            // Failing to open the PDF is ignored, so the form is still reset afterward.
            try { Process.Start(new ProcessStartInfo(savePath) { UseShellExecute = true }); } catch { }

            // The reset runs only when every step above succeeds. An exception from saving,
            // logging or writing the PDF leaves the lines and student in place and shows the
            // message in AlumnoInfo.
            ConceptosSeleccionados.Clear();
            RecalcularTotal();
            SelectedAlumno = null;
            AlumnoInfo = "";
            AlumnoSelected = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error generating recibo");
            AlumnoInfo = "Error: " + ex.Message;
        }
        finally
        {
            // The progress overlay is hidden whether the receipt was saved or not.
            ShowProgreso = false;
        }
    }

    [RelayCommand]
    private void CancelarConfirmacion()
    {
        // Cancelling only hides the dialog; the selected student and lines are kept.
        ShowConfirmDialog = false;
    }
}
