/*
 * Code-behind with no logic beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class AlumnoSearchView : UserControl
{
    public AlumnoSearchView()
    {
        InitializeComponent();
    }
}
