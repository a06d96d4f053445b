using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace DalneVel.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication, IXamlMetadataProvider
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		// Loads the markup-defined resources before anything else runs, so styles and dictionaries
		// exist when the shared application starts.
		this.InitializeComponent();
	}

	/// <summary>
	/// Windows only hosts; all pages, services and configuration come from the shared builder.
	/// </summary>
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
