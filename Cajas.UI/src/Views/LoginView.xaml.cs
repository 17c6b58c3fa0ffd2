/*
 * Mirrors the password box into LoginViewModel.Password on every change, because WPF's PasswordBox
 * offers no bindable password property.
 */
using System.Windows.Controls;
using Cajas.UI.ViewModels;

namespace Cajas.UI.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = pwdBox.Password;
    }
}
