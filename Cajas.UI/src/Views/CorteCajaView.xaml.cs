/*
 * Copies the reopen password box into its view model, because PasswordBox.Password cannot be
 * data-bound.
 */
using System.Windows.Controls;
using Cajas.UI.ViewModels;

namespace Cajas.UI.Views;

public partial class CorteCajaView : UserControl
{
    public CorteCajaView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every change, so the view model always holds the current text.
    /// </summary>
    private void ReabrirPwd_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is PasswordBox pb && DataContext is CorteCajaViewModel vm)
            vm.ReabrirPassword = pb.Password;
    }
}
