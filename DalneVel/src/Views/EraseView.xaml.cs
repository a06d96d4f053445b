/*
 * Hosts the erase screen, bound to the view model it is given.
 */
using DalneVel.ViewModels;

namespace DalneVel.Views;

public partial class EraseView : ContentView
{
	public EraseView(EraseDataViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
