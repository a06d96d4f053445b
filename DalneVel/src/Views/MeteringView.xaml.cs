namespace DalneVel.Views;

using DalneVel.ViewModels;

/// <summary>
/// Represents the view that displays all metering parameters in a grid.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MeteringView : ContentView
{
	/// <summary>
	/// Creates a new instance of <see cref="MeteringView"/> with bound ViewModel.
	/// </summary>
	/// <param name="meteringViewModel">instance of <see cref="MeteringViewModel"/></param>
	public MeteringView(MeteringViewModel meteringViewModel)
	{
		this.InitializeComponent();

		// Set after InitializeComponent so the compiled bindings in the XAML resolve against this
		// view model, which must expose MeteringParameters.
		this.BindingContext = meteringViewModel;
	}
}
