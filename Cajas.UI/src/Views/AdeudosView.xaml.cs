/*
 * Code-behind that only builds its XAML-defined control tree.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views;

public partial class AdeudosView : UserControl
{
    public AdeudosView()
    {
        InitializeComponent();
    }
}
