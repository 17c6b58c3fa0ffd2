/*
 * Backs a student search-and-edit screen. The search filters go to the alumno service, and its
 * results fill Resultados. Editing copies the selected row into the Form* properties, and
 * SaveAlumno turns those back into an Alumno to create or update. The catalog collections that
 * feed the dropdowns load in Initialize and reload after a successful import. Initialize must run
 * before any command, because it sets the user id that stamps creations, updates and
 * deactivations. The layout and import commands go through the import service and report back in
 * message boxes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;
using Microsoft.Win32;

namespace Cajas.UI.ViewModels;

public partial class AlumnoSearchViewModel : ObservableObject
{
    private readonly IAlumnoService _alumnoService;
    private readonly ICatalogosService _catalogosService;
    /// <summary>
    /// Used both to produce the spreadsheet template and to run the bulk import.
    /// </summary>
    private readonly IImportacionCatalogosService _importService;

    // --- Buscador ---
    [ObservableProperty] private string searchMatricula = "";
    [ObservableProperty] private string searchNombre = "";
    [ObservableProperty] private string searchApellido = "";
    /// <summary>
    /// Null means no specialty filter and is passed through unchanged.
    /// </summary>
    [ObservableProperty] private int? searchEspecialidadId;

    /// <summary>
    /// Get-only collections keep the same instance for the bindings and are only cleared and
    /// refilled.
    /// </summary>
    public ObservableCollection<Alumno> Resultados { get; } = new();
    public ObservableCollection<Especialidad> Especialidades { get; } = new();
    public ObservableCollection<Turno> Turnos { get; } = new();
    public ObservableCollection<Semestre> Semestres { get; } = new();
    public ObservableCollection<Grupo> Grupos { get; } = new();
    public ObservableCollection<Genero> Generos { get; } = new();

    // --- Selección / Formulario ---
    [ObservableProperty] private Alumno? selectedAlumno;
    /// <summary>
    /// Form fields hold raw user text. SaveAlumno trims and upper-cases the name and ID fields when
    /// it builds the record.
    /// </summary>
    [ObservableProperty] private string formMatricula = "";
    [ObservableProperty] private string formNombres = "";
    [ObservableProperty] private string formApellido1 = "";
    [ObservableProperty] private string formApellido2 = "";
    [ObservableProperty] private string formGenero = "";
    [ObservableProperty] private string formFechaNacimiento = "";
    [ObservableProperty] private string formCurp = "";
    /// <summary>
    /// Catalog ids stay null when nothing is selected in the matching dropdown.
    /// </summary>
    [ObservableProperty] private int? formIdEspecialidad;
    [ObservableProperty] private int? formIdTurno;
    [ObservableProperty] private int? formIdSemestre;
    [ObservableProperty] private int? formIdGrupo;
    /// <summary>
    /// Starts as "Inscrito" and ClearForm resets it to the same value, so new records default to
    /// that status.
    /// </summary>
    [ObservableProperty] private string formEstatus = "Inscrito";
    /// <summary>
    /// Decides in SaveAlumno whether the form updates SelectedAlumno or creates a new record.
    /// </summary>
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private bool showForm;
    /// <summary>
    /// Id of the row copied into the form by EditAlumno, so a later change of selection does not
    /// change which record SaveAlumno updates.
    /// </summary>
    private int _idAlumnoEditando;
    /// <summary>
    /// Stays 0 until Initialize runs, and every create, update and deactivate call is stamped with
    /// it.
    /// </summary>
    private int _currentUserId;

    /// <summary>
    /// Passed as the second argument to the import service's ImportarAlumnos on each import.
    /// </summary>
    [ObservableProperty] private bool alumnosPurgar = false;

    public AlumnoSearchViewModel(IAlumnoService alumnoService, ICatalogosService catalogosService, IImportacionCatalogosService importService)
    {
        _alumnoService = alumnoService;
        _catalogosService = catalogosService;
        _importService = importService;
    }

    /// <summary>
    /// Sets the user id, loads the catalogs, then runs an unfiltered search. An exception is logged
    /// and swallowed, so a failure while loading catalogs also skips the initial search.
    /// </summary>
    public void Initialize(int userId)
    {
        try
        {
            _currentUserId = userId;
            LoadCatalogos();
            SearchCommand.Execute(null);
        }
        catch (System.Exception ex) { Serilog.Log.Logger.Error(ex, "Error initializing AlumnoSearchViewModel"); }
    }

    /// <summary>
    /// Each collection is cleared before it is refilled, so repeated calls, such as after an
    /// import, do not duplicate entries.
    /// </summary>
    private void LoadCatalogos()
    {
        Especialidades.Clear(); foreach (var e in _catalogosService.ObtenerEspecialidades()) Especialidades.Add(e);
        Turnos.Clear(); foreach (var t in _catalogosService.ObtenerTurnos()) Turnos.Add(t);
        Semestres.Clear(); foreach (var s in _catalogosService.ObtenerSemestres()) Semestres.Add(s);
        Grupos.Clear(); foreach (var g in _catalogosService.ObtenerGrupos()) Grupos.Add(g);
        Generos.Clear(); foreach (var g in _catalogosService.ObtenerGeneros()) Generos.Add(g);
    }

    [RelayCommand]
    private void Search()
    {
        try
        {
            // Turns whitespace-only filters into null. For example, SearchNombre "  " becomes
            // null, while SearchMatricula "A12" is sent as is.
            var results = _alumnoService.Buscar(
                string.IsNullOrWhiteSpace(SearchMatricula) ? null : SearchMatricula,
                string.IsNullOrWhiteSpace(SearchNombre) ? null : SearchNombre,
                string.IsNullOrWhiteSpace(SearchApellido) ? null : SearchApellido,
                SearchEspecialidadId);

            // Clears first, so a null result from the service leaves the list empty instead of
            // showing stale rows.
            Resultados.Clear();
            if (results != null)
            {
                foreach (var a in results) Resultados.Add(a);
            }
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Logger.Error(ex, "Error searching alumnos");
            MessageBox.Show($"Error al buscar alumnos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void NewAlumno()
    {
        ClearForm();
        IsEditing = false;
        ShowForm = true;
    }

    [RelayCommand]
    private void EditAlumno()
    {
        // Does nothing when no row is selected.
        if (SelectedAlumno == null) return;
        FormMatricula = SelectedAlumno.Matricula;
        FormNombres = SelectedAlumno.Nombres;
        FormApellido1 = SelectedAlumno.Apellido1;
        // Nullable record fields become "" so the text boxes bind to a string.
        FormApellido2 = SelectedAlumno.Apellido2 ?? "";
        FormGenero = SelectedAlumno.Genero ?? "";
        FormFechaNacimiento = SelectedAlumno.FechaNacimiento ?? "";
        FormCurp = SelectedAlumno.CURP ?? "";
        FormIdEspecialidad = SelectedAlumno.IdEspecialidad;
        FormIdTurno = SelectedAlumno.IdTurno;
        FormIdSemestre = SelectedAlumno.IdSemestre;
        FormIdGrupo = SelectedAlumno.IdGrupo;
        FormEstatus = SelectedAlumno.Estatus;
        _idAlumnoEditando = SelectedAlumno.IdAlumno;
        IsEditing = true;
        ShowForm = true;
    }

    [RelayCommand]
    private void SaveAlumno()
    {
        // Turns form text into the record. " ab12 " becomes "AB12" and a blank Apellido2 becomes
        // null. Genero and FechaNacimiento go through unchanged unless blank. CURP is upper-cased
        // but not trimmed.
        var dto = new Alumno
        {
            Matricula = FormMatricula?.Trim().ToUpper() ?? "",
            Nombres = FormNombres?.Trim().ToUpper() ?? "",
            Apellido1 = FormApellido1?.Trim().ToUpper() ?? "",
            Apellido2 = string.IsNullOrWhiteSpace(FormApellido2) ? null : FormApellido2.Trim().ToUpper(),
            Genero = string.IsNullOrWhiteSpace(FormGenero) ? null : FormGenero,
            FechaNacimiento = string.IsNullOrWhiteSpace(FormFechaNacimiento) ? null : FormFechaNacimiento,
            CURP = string.IsNullOrWhiteSpace(FormCurp) ? null : FormCurp.ToUpper(),
            IdEspecialidad = FormIdEspecialidad,
            IdTurno = FormIdTurno,
            IdSemestre = FormIdSemestre,
            IdGrupo = FormIdGrupo,
            Estatus = FormEstatus
        };

        try
        {
            if (IsEditing)
            {
                // Takes the id of the row that EditAlumno copied into the form, whatever is
                // selected now.
                dto.IdAlumno = _idAlumnoEditando;
                dto.UsuarioModificacionId = _currentUserId;
                _alumnoService.Actualizar(dto);
            }
            else
            {
                dto.UsuarioCreacionId = _currentUserId;
                _alumnoService.Crear(dto);
            }
        }
        catch (System.Exception ex)
        {
            // The form stays open with what was typed.
            MessageBox.Show($"Error al guardar el alumno: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Hides the form and reruns the search with the current filters so the list shows the
        // saved data.
        ShowForm = false;
        SearchCommand.Execute(null);
    }

    [RelayCommand]
    private void DeleteAlumno()
    {
        if (SelectedAlumno == null) return;
        // Deactivates the record through the service, then refreshes the results with the same
        // filters.
        try
        {
            _alumnoService.Desactivar(SelectedAlumno.IdAlumno, _currentUserId);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Error al desactivar el alumno: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        SearchCommand.Execute(null);
    }

    [RelayCommand]
    private void CancelForm() => ShowForm = false;

    private void ClearForm()
    {
        FormMatricula = ""; FormNombres = ""; FormApellido1 = "";
        FormApellido2 = ""; FormGenero = ""; FormFechaNacimiento = "";
        FormCurp = ""; FormIdEspecialidad = null; FormIdTurno = null;
        FormIdSemestre = null; FormIdGrupo = null; FormEstatus = "Inscrito";
    }

    [RelayCommand]
    private void DescargarLayoutAlumnos()
    {
        try
        {
            // Writes the generated workbook to the user's desktop. File.WriteAllBytes replaces any
            // existing Layout_Alumnos.xlsx there.
            var bytes = _importService.GenerarLayoutExcel("Alumnos");
            var fileName = "Layout_Alumnos.xlsx";
            var path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), fileName);
            File.WriteAllBytes(path, bytes);

            MessageBox.Show(
                $"Layout guardado en el Escritorio:\n{fileName}\n\n" +
                "Llena los datos a partir de la fila 2 (borra la fila de ejemplo) y usa el botón\n" +
                "'Importar desde Excel' para cargarlo al sistema.",
                "Layout descargado", MessageBoxButton.OK, MessageBoxImage.Information);

            // Opens the file with the shell's default handler. A failure here is ignored because
            // the file is already saved and the user has been told where.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
        }
        catch (System.Exception ex)
        {
            // Covers failures both in generating the template and in writing the file.
            MessageBox.Show($"Error al generar el layout: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ImportarAlumnos()
    {
        // Null or blank means the dialog was cancelled, so nothing is imported.
        var filePath = AbrirDialogoExcel();
        if (string.IsNullOrWhiteSpace(filePath)) return;

        try
        {
            // The using declaration keeps the stream open until the method ends. The catch below
            // shows its access message for any exception, including one thrown by the import
            // service.
            using var stream = File.OpenRead(filePath);
            var resultado = _importService.ImportarAlumnos(stream, AlumnosPurgar);
            MostrarResultado(resultado);

            // Only a successful import refreshes the results list and reloads the catalog
            // collections.
            if (resultado.Exitoso)
            {
                SearchCommand.Execute(null);
                LoadCatalogos();
            }
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"No se pudo abrir el archivo:\n{ex.Message}\n\n¿Está abierto en Excel?",
                "Error de acceso", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string? AbrirDialogoExcel()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Seleccionar archivo Excel de alumnos",
            Filter = "Archivo Excel (*.xlsx)|*.xlsx",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns bool?, so both false and null give a null path.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <summary>
    /// Builds a single message from the summary, every error, and at most 10 warnings. With 13
    /// warnings, 10 are listed, followed by "...y 3 advertencia(s) más."
    /// </summary>
    private static void MostrarResultado(ResultadoImportacion resultado)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(resultado.Resumen);

        if (resultado.Errores.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("❌ Errores:");
            foreach (var e in resultado.Errores) sb.AppendLine($"  • {e}");
        }

        if (resultado.Advertencias.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("⚠ Advertencias:");
            foreach (var w in resultado.Advertencias.Take(10)) sb.AppendLine($"  • {w}");
            if (resultado.Advertencias.Count > 10)
                sb.AppendLine($"  ...y {resultado.Advertencias.Count - 10} advertencia(s) más.");
        }

        // The icon and title follow Exitoso alone, not whether any errors or warnings were listed.
        var icon = resultado.Exitoso ? MessageBoxImage.Information : MessageBoxImage.Warning;
        var title = resultado.Exitoso ? "Importación completada" : "Importación con errores";
        MessageBox.Show(sb.ToString(), title, MessageBoxButton.OK, icon);
    }
}
