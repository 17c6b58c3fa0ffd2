/*
 * Code-behind that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
