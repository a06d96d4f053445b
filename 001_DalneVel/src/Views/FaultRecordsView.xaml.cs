using DalneVel.ViewModels;

namespace DalneVel.Views;

public partial class FaultRecordsView : ContentView
{
	private readonly FaultRecordsViewModel _viewModel;

	public FaultRecordsView(FaultRecordsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = _viewModel = viewModel;
	}

	void OnRecordNumberSelected(object sender, SelectionChangedEventArgs e)
	{
		if (e.CurrentSelection.FirstOrDefault() is int number)
		{
			_viewModel.SelectedRecordNumber = number;
			_viewModel.IsDropdownVisible = false;
		}
	}
}
