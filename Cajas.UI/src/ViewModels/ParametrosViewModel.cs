/*
 * Loads the institution name, address and logo path from the options snapshot into bindable
 * properties. It lets the user pick a logo image, which is copied into an Assets folder beside the
 * executable. It writes the three values back into the InstitutionInfo section of
 * appsettings.json. Saving does its file work on a background thread while IsBusy is set, and both
 * commands report through StatusMessage and StatusIsError. The snapshot is read only once, in the
 * constructor, so later file changes appear only in a new instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cajas.Core.Options;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using System.Text.Json.Nodes;

namespace Cajas.UI.ViewModels;

public partial class ParametrosViewModel : ObservableObject
{
    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string address = string.Empty;

    [ObservableProperty]
    private string logoPath = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool statusIsError;

    public ParametrosViewModel(IOptionsSnapshot<InstitutionInfo> options)
    {
        // The snapshot is read once here; the view model then keeps its own copies, which the UI
        // edits until they are saved.
        var info = options.Value;
        Name = info.Name;
        Address = info.Address;
        LogoPath = info.LogoPath;
    }

    [RelayCommand]
    private void SeleccionarLogo()
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "Seleccionar Logo de la Institución",
            Filter = "Archivos de imagen|*.png;*.jpg;*.jpeg|Todos los archivos (*.*)|*.*",
            CheckFileExists = true
        };

        if (openFileDialog.ShowDialog() == true)
        {
            try
            {
                var assetsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                if (!Directory.Exists(assetsFolder))
                {
                    Directory.CreateDirectory(assetsFolder);
                }

                var fileName = Path.GetFileName(openFileDialog.FileName);
                var destinationPath = Path.Combine(assetsFolder, fileName);

                // Skips the copy when the chosen file already is the Assets copy, because copying
                // a file onto itself throws; the comparison ignores case as Windows paths do.
                if (!string.Equals(openFileDialog.FileName, destinationPath, StringComparison.OrdinalIgnoreCase))
                {
                    // With overwrite on, a logo with the same file name replaces the earlier one
                    // in Assets.
                    File.Copy(openFileDialog.FileName, destinationPath, overwrite: true);
                }

                // Stores a path relative to the base directory, so picking C:\img\logo.png yields
                // "Assets/logo.png".
                LogoPath = "Assets/" + fileName;
            }
            catch (Exception ex)
            {
                SetStatus($"Error al copiar logo: {ex.Message}", isError: true);
                // If the copy fails, the absolute path of the picked file is kept instead, so the
                // setting still points at the chosen image.
                LogoPath = openFileDialog.FileName;
            }
        }
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        IsBusy = true;
        SetStatus("Guardando parámetros...", isError: false);

        try
        {
            // File reading and writing run on a thread-pool thread; an exception thrown there
            // comes back through the await into the catch below.
            await Task.Run(() =>
            {
                // Looks beside the executable first; if the file is not there, the bare name
                // resolves against the process's current working directory.
                var appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                if (!File.Exists(appSettingsPath))
                {
                    appSettingsPath = "appsettings.json";
                }

                var json = File.ReadAllText(appSettingsPath);
                // The parsed node tree holds every other section of the file, so only the three
                // InstitutionInfo keys change and the rest keeps its values.
                var rootNode = JsonNode.Parse(json);

                if (rootNode != null)
                {
                    // Creates the section when it is missing, so the indexer assignments below
                    // have an object to write into.
                    if (rootNode["InstitutionInfo"] == null)
                    {
                        rootNode["InstitutionInfo"] = new JsonObject();
                    }

                    rootNode["InstitutionInfo"]!["Name"] = Name;
                    rootNode["InstitutionInfo"]!["Address"] = Address;
                    rootNode["InstitutionInfo"]!["LogoPath"] = LogoPath;

                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true
                    };
                    var updatedJson = rootNode.ToJsonString(options);
                    File.WriteAllText(appSettingsPath, updatedJson);
                }
            });

            SetStatus("✅  Parámetros guardados exitosamente. Los cambios se reflejarán en los próximos reportes generados.", isError: false);
        }
        catch (Exception ex)
        {
            SetStatus($"❌  Error al guardar parámetros: {ex.Message}", isError: true);
        }
        finally
        {
            // IsBusy is cleared on both success and failure.
            IsBusy = false;
        }
    }

    private void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
