using System.Windows;

namespace Cajas.UI;

public partial class App : Application
{
}
