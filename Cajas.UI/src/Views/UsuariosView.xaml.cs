/*
 * Copies both password boxes into the users view model, because PasswordBox exposes its text only
 * through its Password property rather than a binding.
 */
using System.Windows;
using System.Windows.Controls;
using Cajas.UI.ViewModels;

namespace Cajas.UI.Views
{
    public partial class UsuariosView : UserControl
    {
        public UsuariosView()
        {
            InitializeComponent();
        }

        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Does nothing when the data context is not a UsuariosViewModel.
            if (DataContext is UsuariosViewModel vm)
                vm.EditPassword = PwdBox.Password;
        }

        private void PwdConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is UsuariosViewModel vm)
                vm.EditConfirmPassword = PwdConfirmBox.Password;
        }
    }
}
