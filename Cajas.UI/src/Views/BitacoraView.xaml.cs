/*
 * Code-behind that only initializes its XAML-defined components.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class BitacoraView : UserControl
{
    public BitacoraView()
    {
        InitializeComponent();
    }
}
