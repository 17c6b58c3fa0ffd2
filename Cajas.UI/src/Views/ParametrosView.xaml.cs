/*
 * Code-behind with no behavior beyond building its XAML controls.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class ParametrosView : UserControl
{
    public ParametrosView()
    {
        InitializeComponent();
    }
}
