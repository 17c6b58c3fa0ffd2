/*
 * Backs a catalog-maintenance screen with one form per catalog: specialties, shifts, semesters,
 * groups, genders, subjects and payment concepts. Each catalog keeps an observable list refreshed
 * from the catalog service, a selected item whose values fill the form fields, and Save and Delete
 * commands that clear the form and reload the list. Most catalogs also have Excel commands: one
 * writes a template to the Desktop, and another imports a chosen file through the import service.
 * The payment-concept form reuses the subject list as a checkable set and computes a total cost
 * from the base cost and the number of subjects checked.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public partial class CatalogosViewModel : ObservableObject
{
    /// <summary>
    /// Catalog reads and writes go through this service, the price-list PDF through the report
    /// service, and Excel templates and imports through the import service.
    /// </summary>
    private readonly ICatalogosService   _service;
    private readonly IReporteService     _reporteService;
    private readonly IImportacionCatalogosService _importService;

    [ObservableProperty] private int selectedTabIndex;

    public CatalogosViewModel(ICatalogosService service, IReporteService reporteService, IImportacionCatalogosService importService)
    {
        _service         = service;
        _reporteService  = reporteService;
        _importService   = importService;
    }

    /// <summary>Carga todos los catálogos para una primera visualización.</summary>
    public void LoadAll()
    {
        // Subjects load before concepts so that the checkable subject list for the concept form
        // exists before concepts can be selected.
        LoadEspecialidades();
        LoadTurnos();
        LoadSemestres();
        LoadGrupos();
        LoadGeneros();
        LoadMaterias();
        LoadConceptos();
    }

    // --- Especialidades ---
    public ObservableCollection<Especialidad> Especialidades { get; } = new();
    [ObservableProperty] private Especialidad? selectedEspecialidad;
    [ObservableProperty] private string        espNombre = "";
    [ObservableProperty] private bool          espPurgar;

    /// <summary>
    /// Only a non-null selection fills the form, so setting the selection to null after a save or
    /// delete leaves the fields as the command set them.
    /// </summary>
    partial void OnSelectedEspecialidadChanged(Especialidad? value)
    {
        if (value is not null) EspNombre = value.Nombre;
    }

    private void LoadEspecialidades()
    {
        // The collection is cleared and refilled in place rather than replaced, because the
        // getter-only property keeps the same instance for the view.
        Especialidades.Clear();
        foreach (var e in _service.ObtenerEspecialidades()) Especialidades.Add(e);
    }

    [RelayCommand]
    private void SaveEspecialidad()
    {
        // Blank or whitespace names are ignored without a message.
        if (string.IsNullOrWhiteSpace(EspNombre)) return;
        // With a selection, that same object is edited and saved; with none, a new entity is
        // created. The name is stored trimmed and upper-cased, so " informática " is saved as
        // "INFORMÁTICA".
        var e = SelectedEspecialidad ?? new Especialidad();
        e.Nombre = EspNombre.Trim().ToUpper();
        _service.GuardarEspecialidad(e);
        // The form is emptied before the reload so that a later save starts a new record instead
        // of editing the one just saved.
        EspNombre = ""; SelectedEspecialidad = null;
        LoadEspecialidades();
    }

    [RelayCommand]
    private void DeleteEspecialidad()
    {
        if (SelectedEspecialidad is null) return;
        // Deletion is by the selected item's id; the field is cleared here because the null
        // selection does not reset it.
        _service.EliminarEspecialidad(SelectedEspecialidad.IdEspecialidad);
        SelectedEspecialidad = null; EspNombre = "";
        LoadEspecialidades();
    }

    [RelayCommand] private void DescargarLayoutEspecialidades() => DescargarLayout("Especialidades");

    [RelayCommand]
    private void ImportarEspecialidades()
    {
        // A cancelled dialog returns null and ends the command with nothing imported.
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            // The file stays open only for the duration of the import call and is released when
            // the try block ends.
            using var stream = File.OpenRead(path);
            // The purge checkbox is passed to the importer as is; the list reloads only when the
            // result reports success, while errors and warnings are shown either way.
            var res = _importService.ImportarEspecialidades(stream, EspPurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadEspecialidades();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Turnos ---
    public ObservableCollection<Turno> Turnos { get; } = new();
    [ObservableProperty] private Turno? selectedTurno;
    [ObservableProperty] private string  turnoNombre = "";
    [ObservableProperty] private bool    turnoPurgar;

    partial void OnSelectedTurnoChanged(Turno? value)
    {
        // Same pattern as specialties: a non-null selection copies its name into the editable
        // field.
        if (value is not null) TurnoNombre = value.Nombre;
    }

    private void LoadTurnos()
    {
        Turnos.Clear();
        foreach (var t in _service.ObtenerTurnos()) Turnos.Add(t);
    }

    [RelayCommand]
    private void SaveTurno()
    {
        // Shift save follows the specialty steps: ignore a blank name, edit the selection or a new
        // entity, store the name trimmed and upper-case, then clear the form and reload.
        if (string.IsNullOrWhiteSpace(TurnoNombre)) return;
        var t = SelectedTurno ?? new Turno();
        t.Nombre = TurnoNombre.Trim().ToUpper();
        _service.GuardarTurno(t);
        TurnoNombre = ""; SelectedTurno = null;
        LoadTurnos();
    }

    [RelayCommand]
    private void DeleteTurno()
    {
        if (SelectedTurno is null) return;
        // Deletes by the selected shift's id, then resets the form and list.
        _service.EliminarTurno(SelectedTurno.IdTurno);
        SelectedTurno = null; TurnoNombre = "";
        LoadTurnos();
    }

    [RelayCommand] private void DescargarLayoutTurnos() => DescargarLayout("Turnos");

    [RelayCommand]
    private void ImportarTurnos()
    {
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Imports shifts, optionally purging first, and reloads the list only on success.
            var res = _importService.ImportarTurnos(stream, TurnoPurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadTurnos();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Semestres ---
    public ObservableCollection<Semestre> Semestres { get; } = new();
    [ObservableProperty] private Semestre? selectedSemestre;
    [ObservableProperty] private string    semestreNombre = "";
    [ObservableProperty] private bool      semestrePurgar;

    partial void OnSelectedSemestreChanged(Semestre? value)
    {
        if (value is not null) SemestreNombre = value.Nombre;
    }

    private void LoadSemestres()
    {
        Semestres.Clear();
        foreach (var s in _service.ObtenerSemestres()) Semestres.Add(s);
    }

    [RelayCommand]
    private void SaveSemestre()
    {
        // Semester save uses the same steps as the other name-only catalogs.
        if (string.IsNullOrWhiteSpace(SemestreNombre)) return;
        var s = SelectedSemestre ?? new Semestre();
        s.Nombre = SemestreNombre.Trim().ToUpper();
        _service.GuardarSemestre(s);
        SemestreNombre = ""; SelectedSemestre = null;
        LoadSemestres();
    }

    [RelayCommand]
    private void DeleteSemestre()
    {
        if (SelectedSemestre is null) return;
        // Deletes by the selected semester's id.
        _service.EliminarSemestre(SelectedSemestre.IdSemestre);
        SelectedSemestre = null; SemestreNombre = "";
        LoadSemestres();
    }

    [RelayCommand] private void DescargarLayoutSemestres() => DescargarLayout("Semestres");

    [RelayCommand]
    private void ImportarSemestres()
    {
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Imports semesters with the purge flag and reloads only on success.
            var res = _importService.ImportarSemestres(stream, SemestrePurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadSemestres();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Grupos ---
    public ObservableCollection<Grupo> Grupos { get; } = new();
    [ObservableProperty] private Grupo? selectedGrupo;
    [ObservableProperty] private string grupoNombre = "";
    [ObservableProperty] private bool   grupoPurgar;

    partial void OnSelectedGrupoChanged(Grupo? value)
    {
        if (value is not null) GrupoNombre = value.Nombre;
    }

    private void LoadGrupos()
    {
        Grupos.Clear();
        foreach (var g in _service.ObtenerGrupos()) Grupos.Add(g);
    }

    [RelayCommand]
    private void SaveGrupo()
    {
        // Group save uses the same name-only steps; the name is upper-cased before saving.
        if (string.IsNullOrWhiteSpace(GrupoNombre)) return;
        var g = SelectedGrupo ?? new Grupo();
        g.Nombre = GrupoNombre.Trim().ToUpper();
        _service.GuardarGrupo(g);
        GrupoNombre = ""; SelectedGrupo = null;
        LoadGrupos();
    }

    [RelayCommand]
    private void DeleteGrupo()
    {
        if (SelectedGrupo is null) return;
        // Deletes by the selected group's id.
        _service.EliminarGrupo(SelectedGrupo.IdGrupo);
        SelectedGrupo = null; GrupoNombre = "";
        LoadGrupos();
    }

    [RelayCommand] private void DescargarLayoutGrupos() => DescargarLayout("Grupos");

    [RelayCommand]
    private void ImportarGrupos()
    {
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Imports groups with the purge flag and reloads only on success.
            var res = _importService.ImportarGrupos(stream, GrupoPurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadGrupos();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Géneros ---
    public ObservableCollection<Genero> Generos { get; } = new();
    [ObservableProperty] private Genero? selectedGenero;
    [ObservableProperty] private string generoClave  = "";
    [ObservableProperty] private string generoNombre = "";

    partial void OnSelectedGeneroChanged(Genero? value)
    {
        // A gender fills two fields, key and name.
        if (value is not null) { GeneroClave = value.Clave; GeneroNombre = value.Nombre; }
    }

    private void LoadGeneros()
    {
        Generos.Clear();
        foreach (var g in _service.ObtenerGeneros()) Generos.Add(g);
    }

    [RelayCommand]
    private void SaveGenero()
    {
        // Both key and name must be non-blank, or nothing is saved.
        if (string.IsNullOrWhiteSpace(GeneroClave) || string.IsNullOrWhiteSpace(GeneroNombre)) return;
        var g = SelectedGenero ?? new Genero();
        g.Clave  = GeneroClave.Trim().ToUpper();
        g.Nombre = GeneroNombre.Trim().ToUpper();
        _service.GuardarGenero(g);
        GeneroClave = ""; GeneroNombre = ""; SelectedGenero = null;
        LoadGeneros();
    }

    [RelayCommand]
    private void DeleteGenero()
    {
        if (SelectedGenero is null) return;
        // Genders are deleted by their key, not by a numeric id, and this catalog has no template
        // or import commands.
        _service.EliminarGenero(SelectedGenero.Clave);
        SelectedGenero = null; GeneroClave = ""; GeneroNombre = "";
        LoadGeneros();
    }

    // --- Materias ---
    public ObservableCollection<Materia> Materias { get; } = new();
    [ObservableProperty] private Materia? selectedMateria;
    [ObservableProperty] private string  matClave    = "";
    [ObservableProperty] private string  matNombre   = "";
    [ObservableProperty] private int?    matIdSemestre;
    [ObservableProperty] private bool    matPurgar;

    partial void OnSelectedMateriaChanged(Materia? value)
    {
        if (value is not null)
        {
            MatClave = value.Clave;
            MatNombre = value.Nombre;
            // The semester id is nullable, so a subject with no semester clears the semester
            // field.
            MatIdSemestre = value.IdSemestre;
        }
    }

    private void LoadMaterias()
    {
        Materias.Clear();
        // Before the subject list is rebuilt, the ids of the subjects checked in the concept form
        // are saved so the new wrappers can keep those checks. On the first load from LoadAll this
        // set is empty.
        var selectedIds = MateriasParaConcepto
            .Where(ms => ms.IsSelected)
            .Select(ms => ms.Materia.IdMateria)
            .ToHashSet();

        foreach (var m in _service.ObtenerMaterias()) Materias.Add(m);

        MateriasParaConcepto.Clear();
        foreach (var m in Materias)
        {
            // Each subject gets a selectable wrapper whose change callback recalculates the
            // concept total, so checking or unchecking a subject updates the cost.
            var ms = new MateriaSeleccionable
            {
                Materia = m,
                IsSelected = selectedIds.Contains(m.IdMateria),
                OnSelectionChanged = RecalcularCostoConcepto
            };
            MateriasParaConcepto.Add(ms);
        }
        // Recalculated once after the rebuild because the count of checked subjects may have
        // changed when subjects were added or removed.
        RecalcularCostoConcepto();
    }

    [RelayCommand]
    private void SaveMateria()
    {
        if (string.IsNullOrWhiteSpace(MatClave) || string.IsNullOrWhiteSpace(MatNombre)) return;
        var m = SelectedMateria ?? new Materia();
        m.Clave       = MatClave.Trim().ToUpper();
        m.Nombre      = MatNombre.Trim().ToUpper();
        // A null semester field saves the subject with no semester.
        m.IdSemestre  = MatIdSemestre;
        _service.GuardarMateria(m);
        MatClave = ""; MatNombre = ""; MatIdSemestre = null; SelectedMateria = null;
        // Reloading subjects also rebuilds the concept form's checklist, keeping current checks by
        // id.
        LoadMaterias();
    }

    [RelayCommand]
    private void DeleteMateria()
    {
        if (SelectedMateria is null) return;
        // Deletes by the subject's id; a deleted subject drops out of the checklist on reload.
        _service.EliminarMateria(SelectedMateria.IdMateria);
        SelectedMateria = null; MatClave = ""; MatNombre = ""; MatIdSemestre = null;
        LoadMaterias();
    }

    [RelayCommand] private void DescargarLayoutMaterias() => DescargarLayout("Materias");

    [RelayCommand]
    private void ImportarMaterias()
    {
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Imports subjects with the purge flag; a successful import reloads both the subject
            // list and the concept checklist.
            var res = _importService.ImportarMaterias(stream, MatPurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadMaterias();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Conceptos ---
    public ObservableCollection<ConceptoPago> Conceptos { get; } = new();
    /// <summary>
    /// One wrapper per loaded subject, rebuilt by LoadMaterias; its checked states are what a saved
    /// concept is linked to.
    /// </summary>
    public ObservableCollection<MateriaSeleccionable> MateriasParaConcepto { get; } = new();
    [ObservableProperty] private ConceptoPago? selectedConcepto;
    [ObservableProperty] private string  conClave        = "";
    [ObservableProperty] private string  conDescripcion  = "";
    [ObservableProperty] private decimal conCostoBase;
    [ObservableProperty] private bool    conAplicaIVA;
    [ObservableProperty] private bool    conPurgar;
    [ObservableProperty] private string  conError        = "";
    [ObservableProperty] private bool    conRequiereMaterias;
    [ObservableProperty] private int     conMateriasCount;
    /// <summary>
    /// A computed, read-only result of base cost times checked-subject count; it is never saved
    /// with the concept.
    /// </summary>
    [ObservableProperty] private decimal conCostoTotal;

    partial void OnSelectedConceptoChanged(ConceptoPago? value)
    {
        if (value is null) return;
        ConClave            = value.Clave;
        ConDescripcion      = value.Descripcion;
        ConCostoBase        = value.CostoBase;
        // The model stores tax as an int flag; only the value 1 counts as applying tax.
        ConAplicaIVA        = value.AplicaIVA == 1;
        ConRequiereMaterias = value.RequiereMaterias;
        ConError            = "";
        var ids = value.Materias.Select(m => m.IdMateria).ToHashSet();
        // The checklist is set to match exactly the subjects linked to this concept, unchecking
        // any others.
        foreach (var ms in MateriasParaConcepto) ms.IsSelected = ids.Contains(ms.Materia.IdMateria);
        // Setting the base cost above already recalculated the total, but that was before the
        // checks were updated, so the total is computed again here.
        RecalcularCostoConcepto();
    }

    /// <summary>
    /// Editing the base cost updates the total at once.
    /// </summary>
    partial void OnConCostoBaseChanged(decimal value) => RecalcularCostoConcepto();

    private void LoadConceptos()
    {
        Conceptos.Clear();
        // Concepts load together with their linked subjects, which the selection handler needs to
        // restore the checklist.
        foreach (var c in _service.ObtenerConceptosPagoConMaterias()) Conceptos.Add(c);
    }

    private void RecalcularCostoConcepto()
    {
        // The base cost is multiplied by the number of checked subjects, with no checks counting
        // as one. For example, base 150 with 3 checked gives 450, and with none checked gives 150.
        ConMateriasCount = MateriasParaConcepto.Count(ms => ms.IsSelected);
        ConCostoTotal = ConCostoBase * (ConMateriasCount > 0 ? ConMateriasCount : 1);
    }

    [RelayCommand]
    private void SaveConcepto()
    {
        ConError = "";
        // Unlike the other forms, a blank key or description shows a message instead of returning
        // silently.
        if (string.IsNullOrWhiteSpace(ConClave) || string.IsNullOrWhiteSpace(ConDescripcion))
        { ConError = "Clave y descripción son requeridas."; return; }
        var c = SelectedConcepto ?? new ConceptoPago();
        c.Clave            = ConClave.Trim().ToUpper();
        c.Descripcion      = ConDescripcion.Trim().ToUpper();
        c.CostoBase        = ConCostoBase;
        c.AplicaIVA        = ConAplicaIVA ? 1 : 0;
        c.RequiereMaterias = ConRequiereMaterias;
        var selectedMateriaIds = MateriasParaConcepto.Where(ms => ms.IsSelected).Select(ms => ms.Materia.IdMateria).ToList();
        // The checked subject ids go to the service, and when none are checked it is passed null
        // instead of an empty list.
        _service.GuardarConceptoPago(c, selectedMateriaIds.Count > 0 ? selectedMateriaIds : null);
        // The form is cleared, including all checks, so the next save starts a new concept with no
        // subjects.
        LimpiarFormularioConcepto();
        LoadConceptos();
    }

    [RelayCommand]
    private void DeleteConcepto()
    {
        if (SelectedConcepto is null) return;
        // Deletes by the concept's id, then clears the form and reloads the list.
        _service.EliminarConceptoPago(SelectedConcepto.IdConcepto);
        LimpiarFormularioConcepto();
        LoadConceptos();
    }

    private void LimpiarFormularioConcepto()
    {
        // Setting the base cost to zero also triggers a recalculation through its change handler.
        ConClave = ""; ConDescripcion = ""; ConCostoBase = 0; ConAplicaIVA = false;
        ConRequiereMaterias = false; ConError = ""; SelectedConcepto = null;
        // Checks are cleared on the existing wrappers and the subject list is not reloaded.
        foreach (var ms in MateriasParaConcepto) ms.IsSelected = false;
        RecalcularCostoConcepto();
    }

    [RelayCommand] private void DescargarLayoutConceptosPago() => DescargarLayout("ConceptosPago");

    [RelayCommand]
    private void ImportarConceptosPago()
    {
        var path = AbrirDialogoExcel(); if (path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            // Imports concepts with the purge flag; on success only the concept list reloads, not
            // the subject checklist.
            var res = _importService.ImportarConceptosPago(stream, ConPurgar);
            MostrarResultado(res);
            if (res.Exitoso) LoadConceptos();
        }
        catch (Exception ex) { MostrarErrorArchivo(ex); }
    }

    // --- Lista de precios ---
    [RelayCommand]
    private async Task ImprimirListaPrecios()
    {
        try
        {
            // A failure in generating or writing the price list is shown in a message; the command
            // never raises an error to the window.
            var pdf  = _reporteService.GenerarListaPreciosPdf();
            // The PDF is always written to the same Desktop file name, so each run overwrites the
            // previous one.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ListaPrecios.pdf");
            await File.WriteAllBytesAsync(path, pdf);
            // The PDF is opened with the shell's default program; if that fails, the error is
            // ignored because the file is already saved.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error al generar la lista de precios: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // --- helpers de importación ---
    private void DescargarLayout(string catalogo)
    {
        try
        {
            // The catalog name selects the template and names the file; for example "Turnos" gives
            // Layout_Turnos.xlsx on the Desktop, replacing any earlier copy.
            var bytes  = _importService.GenerarLayoutExcel(catalogo);
            var fname  = $"Layout_{catalogo}.xlsx";
            var path   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fname);
            File.WriteAllBytes(path, bytes);
            // The message tells the user to fill in data from row 2 and remove the example row
            // before using the import button.
            System.Windows.MessageBox.Show(
                $"Layout guardado en el Escritorio:\n{fname}\n\nLlena los datos a partir de la fila 2 (borra la fila de ejemplo) y usa el botón\n\'Importar desde Excel\' para cargarlo al sistema.",
                "Layout descargado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Opening the template is a convenience, and a failure to open is ignored once the
            // file is written.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { }
        }
        catch (Exception ex)
        {
            // Any failure while generating or writing the template is shown here, so the command
            // does not throw.
            System.Windows.MessageBox.Show($"Error al generar el layout: {ex.Message}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private static string? AbrirDialogoExcel()
    {
        // Only single .xlsx files that already exist can be chosen.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar archivo Excel para importar",
            Filter = "Archivo Excel (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so only an explicit true yields the path, and a
        // cancel or close yields null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <summary>
    /// Shown when the chosen file cannot be read or the import throws, so the command ends with a
    /// message instead of an unhandled error.
    /// </summary>
    private static void MostrarErrorArchivo(Exception ex) =>
        System.Windows.MessageBox.Show($"No se pudo abrir el archivo:\n{ex.Message}\n\n¿Está abierto en Excel?",
            "Error de acceso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

    private static void MostrarResultado(ResultadoImportacion res)
    {
        // The message starts with the summary, then lists every error, then lists warnings.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(res.Resumen);

        if (res.Errores.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("❌ Errores:");
            foreach (var e in res.Errores) sb.AppendLine($"  • {e}");
        }

        if (res.Advertencias.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("⚠ Advertencias:");
            // Only the first ten warnings are listed, followed by a count of the rest; with 14
            // warnings, ten lines are shown plus "...y 4 advertencia(s) más."
            foreach (var w in res.Advertencias.Take(10)) sb.AppendLine($"  • {w}");
            if (res.Advertencias.Count > 10) sb.AppendLine($"  ...y {res.Advertencias.Count - 10} advertencia(s) más.");
        }

        // The title and icon depend only on the success flag, not on whether warnings exist.
        var icono = res.Exitoso ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning;
        var titulo = res.Exitoso ? "Importación completada" : "Importación con errores";
        System.Windows.MessageBox.Show(sb.ToString(), titulo,
            System.Windows.MessageBoxButton.OK, icono);
    }
}
