/*
 * Code-behind for the reports view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Cajas.UI.Views
{
    public partial class ReportesView : UserControl
    {
        public ReportesView()
        {
            InitializeComponent();
        }
    }
}
