/*
 * Turns double-clicks in two lists into the payment view model's commands, so the mouse gesture
 * does what the matching command would.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Cajas.Core.Models;
using Cajas.UI.ViewModels;

namespace Cajas.UI.Views;

public partial class CobroView : UserControl
{
    public CobroView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs only when the selection is a ConceptoPago and the data context is a CobroViewModel;
    /// otherwise the double-click does nothing.
    /// </summary>
    private void ConceptosDisponibles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox listBox && listBox.SelectedItem is ConceptoPago concepto && DataContext is CobroViewModel viewModel)
        {
            viewModel.AddConceptoCommand.Execute(concepto);
        }
    }

    /// <summary>
    /// Passes no parameter, because the command acts on the view model's own SearchSelectedAlumno,
    /// which must already be set.
    /// </summary>
    private void SearchResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CobroViewModel viewModel && viewModel.SearchSelectedAlumno != null)
        {
            viewModel.SelectSearchAlumnoCommand.Execute(null);
        }
    }
}
