/*
 * Code-behind that only builds its XAML-defined controls.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class CatalogosView : UserControl
{
    public CatalogosView()
    {
        InitializeComponent();
    }
}
