/*
 * Opens hyperlinks clicked in this view with the system's default handler.
 */
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Cajas.UI.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// UseShellExecute lets the OS open the URL. Setting Handled stops WPF from navigating itself.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        e.Handled = true;
    }
}
