/*
 * Binds the fault records view to its view model; its handlers set the chosen record number and
 * run the read.
 */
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

	/// <summary>Writes the chosen record number to the relay, then reads that record.</summary>
	async void OnReadRecordClicked(object sender, EventArgs e)
	{
		// A null or zero number fails this test, so nothing is written, but
		// ShowSelectedRecordCommand still runs.
		if (_viewModel.SelectedRecordNumber > 0)
			await _viewModel.WriteSelectedRecordNumberCommand.ExecuteAsync(_viewModel.SelectedRecordNumber.Value);
		await _viewModel.ShowSelectedRecordCommand.ExecuteAsync(null);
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
