/*
 * Hosts the BI matrix screen, bound to the view model it is given.
 */
namespace DalneVel.Views;

public partial class BIMatrixView : ContentView
{
	public BIMatrixView(ViewModels.BIMatrixViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
