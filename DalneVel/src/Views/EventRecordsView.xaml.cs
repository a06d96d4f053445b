/*
 * Binds the event records view to its view model and copies a picked record number into it.
 */
using DalneVel.ViewModels.EventRecordViewModel;

namespace DalneVel.Views;

public partial class EventRecordsView : ContentView
{
	private readonly EventRecordsViewModel _viewModel;

	public EventRecordsView(EventRecordsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = _viewModel = viewModel;
	}

	void OnRecordNumberSelected(object sender, SelectionChangedEventArgs e)
	{
		// An empty selection or an item that is not an int is ignored; a number closes the
		// dropdown.
		if (e.CurrentSelection.FirstOrDefault() is int number)
		{
			_viewModel.SelectedRecordNumber = number;
			_viewModel.IsDropdownVisible = false;
		}
	}
}
