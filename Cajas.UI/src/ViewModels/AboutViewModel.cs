using CommunityToolkit.Mvvm.ComponentModel;

namespace Cajas.UI.ViewModels
{
    /// <summary>
    /// ViewModel para la ventana de información/Acerca de.
    /// </summary>
    public class AboutViewModel : ObservableObject
    {
    }
}
