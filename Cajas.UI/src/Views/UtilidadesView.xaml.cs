/*
 * Code-behind for the utilities view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views
{
    public partial class UtilidadesView : UserControl
    {
        public UtilidadesView()
        {
            InitializeComponent();
        }
    }
}
