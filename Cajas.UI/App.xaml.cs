/*
 * Start of the program: reads appsettings.json beside the executable, sets up the Serilog file
 * log, registers the Core services and the view models, creates or updates the database and shows
 * the main window. Errors that reach the dispatcher are logged and shown. The log is flushed on
 * exit.
 */
using System.IO;
using System.Windows;
using Cajas.Core.Data;
using Cajas.Core.Interfaces;
using Cajas.Core.Options;
using Cajas.Core.Services;
using Cajas.UI.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;

namespace Cajas.UI;

public partial class App : Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "cajas-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        // An error that leaves a command (a refused insert, a file that cannot be opened) is logged
        // and shown, and the user stays on the screen.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Error no controlado");
            MessageBox.Show($"Error: {args.Exception.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        try
        {
            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            var services = new ServiceCollection();
            services.AddLogging(b => b.AddSerilog());
            services.Configure<ConnectionStrings>(config.GetSection("ConnectionStrings"));
            services.Configure<InstitutionInfo>(config.GetSection("InstitutionInfo"));
            // Institution data is read afresh for each screen, so what Parámetros saves reaches
            // the next reports and the next Parámetros screen.
            services.AddTransient<IOptionsSnapshot<InstitutionInfo>>(sp =>
                new OptionsManager<InstitutionInfo>(sp.GetRequiredService<IOptionsFactory<InstitutionInfo>>()));
            services.AddTransient<IOptions<InstitutionInfo>>(sp => sp.GetRequiredService<IOptionsSnapshot<InstitutionInfo>>());

            services.AddSingleton<AppDbContext>();
            services.AddSingleton<DatabaseInitializer>();
            services.AddSingleton<IAlumnoService, AlumnoService>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<IBitacoraService, BitacoraService>();
            services.AddSingleton<ICatalogosService, CatalogosService>();
            services.AddSingleton<ICobroService, CobroService>();
            services.AddSingleton<ICorteCajaService, CorteCajaService>();
            services.AddSingleton<IImportacionCatalogosService, ImportacionCatalogosService>();
            services.AddTransient<IReporteService, ReporteService>();
            services.AddSingleton<IUtilidadesService, UtilidadesService>();

            services.AddTransient<LoginViewModel>();
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<CobroViewModel>();
            services.AddTransient<AlumnoSearchViewModel>();
            services.AddTransient<CatalogosViewModel>();
            services.AddTransient<ReportesViewModel>();
            services.AddTransient<AdeudosViewModel>();
            services.AddTransient<CorteCajaViewModel>();
            services.AddTransient<BitacoraViewModel>();
            services.AddTransient<UsuariosViewModel>();
            services.AddTransient<UtilidadesViewModel>();
            services.AddTransient<ParametrosViewModel>();
            services.AddTransient<PerfilViewModel>();
            services.AddTransient<AboutViewModel>();
            services.AddSingleton<MainWindowViewModel>();

            _services = services.BuildServiceProvider();
            _services.GetRequiredService<DatabaseInitializer>().Initialize();

            var window = new MainWindow { DataContext = _services.GetRequiredService<MainWindowViewModel>() };
            window.Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Error al iniciar la aplicación");
            MessageBox.Show($"Error al iniciar la aplicación: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
