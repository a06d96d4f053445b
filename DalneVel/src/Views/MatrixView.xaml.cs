/*
 * Builds the XAML-defined controls, then binds them to the supplied view model.
 */
namespace DalneVel.Views;

public partial class MatrixView : ContentView
{
	public MatrixView(ViewModels.MatrixViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
