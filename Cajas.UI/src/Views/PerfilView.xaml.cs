/*
 * Copies three password boxes (current, new and confirmation) into matching PerfilViewModel
 * properties on every keystroke, because PasswordBox.Password cannot be bound. Changes made while
 * the DataContext is not a PerfilViewModel are not copied.
 */
using System.Windows.Controls;
using Cajas.UI.ViewModels;

namespace Cajas.UI.Views;

public partial class PerfilView : UserControl
{
    public PerfilView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast assumes the handler is attached only to a PasswordBox; any other sender throws
    /// InvalidCastException.
    /// </summary>
    private void CurrentPwdBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PerfilViewModel vm)
            vm.CurrentPassword = ((PasswordBox)sender).Password;
    }

    private void NewPwdBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PerfilViewModel vm)
            vm.NewPassword = ((PasswordBox)sender).Password;
    }

    private void ConfirmNewPwdBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is PerfilViewModel vm)
            vm.ConfirmNewPassword = ((PasswordBox)sender).Password;
    }
}
