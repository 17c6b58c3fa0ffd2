/*
 * Code-behind that only loads the shell's XAML; its DataContext is the MainWindowViewModel.
 */
using System.Windows;

namespace Cajas.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
