/*
 * Backs the database utilities screen: Initialize stores the admin id and database path, then
 * fills the size text, the table list and the backup history, all of which read that path.
 * Commands change the selection flags on the table rows, empty the selected tables after two
 * Yes/No prompts, copy the database to a chosen file, or replace it from one and restart the
 * process. Service work runs on a background task while IsBusy is set. After the work, an audit
 * entry is written and the screen data is reloaded. Every outcome goes through SetStatus, which
 * sets the message and its error flag together.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Interfaces;

namespace Cajas.UI.ViewModels;

// ─────────────────────────────────────────────────────────────────────────────
// ViewModel
// ─────────────────────────────────────────────────────────────────────────────
public partial class UtilidadesViewModel : ObservableObject
{
    private readonly IUtilidadesService _utilidadesService;
    private readonly IBitacoraService _bitacoraService;
    /// <summary>
    /// Set only by Initialize and passed to every service and audit call, so it stays 0 until
    /// Initialize runs.
    /// </summary>
    private int _idUsuarioAdmin;

    // ── Propiedades observables ──────────────────────────────────────────────
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool statusIsError;

    /// <summary>
    /// Rebuilt from the service by CargarTablas, which also clears any selection the user had made.
    /// </summary>
    public ObservableCollection<TableItem> Tablas { get; } = new();
    /// <summary>
    /// Holds display strings only, not paths, so entries cannot be used to pick a file to restore.
    /// </summary>
    public ObservableCollection<string> BackupHistory { get; } = new();

    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string dbPath = string.Empty;
    [ObservableProperty] private string dbFileSize = string.Empty;

    public UtilidadesViewModel(
        IUtilidadesService utilidadesService,
        IBitacoraService bitacoraService)
    {
        _utilidadesService = utilidadesService;
        _bitacoraService = bitacoraService;
    }

    // ── Initialize ───────────────────────────────────────────────────────────
    public void Initialize(int idUsuarioAdmin)
    {
        // DbPath must be set before the next three calls, because the size text and the backup
        // history both read it.
        _idUsuarioAdmin = idUsuarioAdmin;
        DbPath = _utilidadesService.ObtenerRutaBaseDatos();
        ActualizarInfoBD();
        CargarTablas();
        LoadBackupHistory();
    }

    /// <summary>
    /// Shows a size only when the file exists; any exception while reading it shows a dash instead.
    /// </summary>
    private void ActualizarInfoBD()
    {
        try
        {
            if (File.Exists(DbPath))
            {
                var info = new FileInfo(DbPath);
                DbFileSize = FormatFileSize(info.Length);
            }
        }
        catch { DbFileSize = "—"; }
    }

    /// <summary>
    /// Uses 1024-based units, for example 1536 bytes gives 1.5 KB and 5242880 gives 5.00 MB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1024.0 / 1024.0:F2} MB";
    }

    // ── Tablas ───────────────────────────────────────────────────────────────
    public void CargarTablas()
    {
        Tablas.Clear();
        var info = _utilidadesService.ObtenerInfoTablas();
        foreach (var t in info)
        {
            // Copies each service record into a new row with IsSelected false, so reloading after
            // an operation starts with nothing selected.
            Tablas.Add(new TableItem
            {
                TableName = t.TableName,
                DisplayName = t.DisplayName,
                Category = t.Category,
                Description = t.Description,
                RecordCount = t.RecordCount,
                CanClear = t.CanClear,
                BlockedReason = t.BlockedReason,
                IsSelected = false
            });
        }
    }

    // ── Respaldo/Restaurar ───────────────────────────────────────────────────
    private void LoadBackupHistory()
    {
        BackupHistory.Clear();
        try
        {
            // Lists every .db file in the database's folder except the live database, newest
            // first, capped at ten. A backup saved elsewhere or under another extension never
            // appears here.
            var files = Directory.GetFiles(
                        Path.GetDirectoryName(DbPath) ?? ".",
                        "*.db")
                .Where(f => !f.Equals(DbPath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                .Take(10);

            foreach (var f in files)
            {
                var fi = new FileInfo(f);
                BackupHistory.Add(
                    $"{fi.Name}  —  {fi.LastWriteTime:dd/MM/yyyy HH:mm}  —  {FormatFileSize(fi.Length)}");
            }
        }
        catch { /* ignore */ }
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private void SeleccionarTodos()
    {
        // Only adds clearable tables and leaves the rest untouched, so it cannot select a blocked
        // table.
        foreach (var t in Tablas.Where(t => t.CanClear))
            t.IsSelected = true;
    }

    [RelayCommand]
    private void DesmarcarTodos()
    {
        foreach (var t in Tablas)
            t.IsSelected = false;
    }

    [RelayCommand]
    private void SeleccionarCatalogos()
    {
        // Assigns every row, so tables outside the Catálogo category lose any earlier selection.
        foreach (var t in Tablas)
            t.IsSelected = t.CanClear && t.Category == "Catálogo";
    }

    [RelayCommand]
    private void SeleccionarOperacion()
    {
        foreach (var t in Tablas)
            t.IsSelected = t.CanClear && t.Category == "Operación";
    }

    [RelayCommand]
    private async Task VaciarSeleccionadosAsync()
    {
        // The selection is captured once, so the names shown, the tables emptied and the names
        // logged are always the same list.
        var seleccionadas = Tablas.Where(t => t.IsSelected).ToList();
        if (!seleccionadas.Any())
        {
            SetStatus("Selecciona al menos una tabla.", isError: true);
            return;
        }

        var nombresSeleccionados = string.Join("\n  • ", seleccionadas.Select(t => t.DisplayName));

        var r1 = MessageBox.Show(
            $"⚠️  ADVERTENCIA: Se eliminarán TODOS los registros de:\n\n  • {nombresSeleccionados}\n\n" +
            "Esta operación es IRREVERSIBLE.\n\n" +
            "Los catálogos base (Roles, Usuarios, Conceptos) serán re-inicializados automáticamente.\n\n" +
            "¿Deseas continuar?",
            "Confirmar Vaciado de Tablas",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (r1 != MessageBoxResult.Yes) return;

        // Segunda confirmación para evitar accidentes
        var r2 = MessageBox.Show(
            "Escribe CONFIRMAR en el siguiente paso para proceder.\n\n¿Estás absolutamente seguro?",
            "Confirmación Final",
            MessageBoxButton.YesNo,
            MessageBoxImage.Stop);

        // Both prompts must return Yes; the second one only asks again and takes no typed input.
        if (r2 != MessageBoxResult.Yes) return;

        IsBusy = true;
        SetStatus("Procesando...");

        try
        {
            var tableNames = seleccionadas.Select(t => t.TableName).ToList();

            // Runs the delete off the UI thread. If it throws, no audit entry is written and the
            // error goes to the status line.
            await Task.Run(() =>
                _utilidadesService.VaciarTablas(tableNames, _idUsuarioAdmin));

            var desc = string.Join(", ", seleccionadas.Select(t => t.DisplayName));
            // The last argument joins the internal table names with pipes, while the description
            // uses display names.
            _bitacoraService.Registrar("RESET_BD", $"Vaciado selectivo ejecutado. Tablas: {desc}",
                _idUsuarioAdmin, "Tablas: " + string.Join("|", tableNames));

            SetStatus($"✅  Vaciado completado exitosamente. {seleccionadas.Count} tabla(s) procesadas.");
            // Reloads the record counts and the file size so the screen reflects the emptied
            // tables.
            CargarTablas();
            ActualizarInfoBD();
        }
        catch (Exception ex)
        {
            SetStatus($"❌  Error: {ex.Message}", isError: true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CrearRespaldoAsync()
    {
        // The suggested name embeds the local time to the second, so repeated backups do not
        // suggest the same name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar Respaldo de Base de Datos",
            Filter = "Base de datos SQLite (*.db)|*.db|Todos los archivos (*.*)|*.*",
            FileName = $"CajasEscolar_Respaldo_{DateTime.Now:yyyyMMdd_HHmmss}.db",
            DefaultExt = ".db"
        };

        if (dlg.ShowDialog() != true) return;

        IsBusy = true;
        SetStatus("Creando respaldo...");

        try
        {
            var rutaDestino = dlg.FileName;
            await Task.Run(() => _utilidadesService.CrearRespaldo(rutaDestino));

            // The file info is read after the copy finishes, so the size that is logged and shown
            // is the size of the new backup.
            var info = new FileInfo(rutaDestino);
            _bitacoraService.Registrar("RESPALDO_CREADO",
                $"Respaldo creado: {info.Name} ({FormatFileSize(info.Length)})",
                _idUsuarioAdmin, rutaDestino);

            SetStatus($"✅  Respaldo creado: {info.Name}  ({FormatFileSize(info.Length)})");
            LoadBackupHistory();
        }
        catch (Exception ex)
        {
            SetStatus($"❌  Error al crear respaldo: {ex.Message}", isError: true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RestaurarRespaldoAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar Archivo de Respaldo",
            Filter = "Base de datos SQLite (*.db)|*.db|Todos los archivos (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true) return;

        var r = MessageBox.Show(
            $"⚠️  ATENCIÓN: Se reemplazará la base de datos actual con:\n\n{dialog.FileName}\n\n" +
            "La aplicación se REINICIARÁ automáticamente después de restaurar.\n\n" +
            "¿Deseas continuar?",
            "Confirmar Restauración",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (r != MessageBoxResult.Yes) return;

        IsBusy = true;
        SetStatus("Restaurando respaldo...");

        try
        {
            // Captured before the restore so the logged name comes from the chosen file even after
            // the live database is replaced.
            var fi = new FileInfo(dialog.FileName);
            await Task.Run(() => _utilidadesService.RestaurarRespaldo(dialog.FileName));

            _bitacoraService.Registrar("RESPALDO_RESTAURADO",
                $"BD restaurada desde: {fi.Name}",
                _idUsuarioAdmin, dialog.FileName);

            MessageBox.Show(
                "✅  Respaldo restaurado exitosamente.\n\nLa aplicación se reiniciará ahora.",
                "Restauración Exitosa",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Reiniciar la aplicación
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            // Starts a new instance from the current executable when its path is known. The
            // current app shuts down either way.
            if (!string.IsNullOrEmpty(exePath))
                System.Diagnostics.Process.Start(exePath);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetStatus($"❌  Error al restaurar: {ex.Message}", isError: true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Refrescar()
    {
        CargarTablas();
        ActualizarInfoBD();
        LoadBackupHistory();
        SetStatus("Información actualizada.");
    }

    /// <summary>
    /// Keeps the message and its error flag in step, so a success message after an error clears the
    /// red state.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
