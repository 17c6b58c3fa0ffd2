/*
 * Keeps audit log entries from the injected service in a bindable observable collection, filled
 * only when Load is called.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Cajas.Core.Interfaces;
using Cajas.Core.Models;

namespace Cajas.UI.ViewModels;

public class BitacoraViewModel : ObservableObject
{
    private readonly IBitacoraService _bitacoraService;
    public ObservableCollection<Bitacora> Entradas { get; } = new ObservableCollection<Bitacora>();

    public BitacoraViewModel(IBitacoraService bitacoraService)
    {
        _bitacoraService = bitacoraService;
    }

    public void Load()
    {
        // Clearing first makes repeated loads replace the list instead of appending duplicates.
        Entradas.Clear();
        foreach (var item in _bitacoraService.ObtenerHistorial())
        {
            Entradas.Add(item);
        }
    }
}
