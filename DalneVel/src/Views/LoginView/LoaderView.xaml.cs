namespace DalneVel.Views.LoginView;

/// <summary>
/// Overlay shown while work runs; Progress is the percentage done (0 to 100).
/// </summary>
public partial class LoaderView : ContentView
{
    public static readonly BindableProperty ProgressProperty =
        BindableProperty.Create(nameof(Progress), typeof(double), typeof(LoaderView), 0d);

    public LoaderView()
    {
        InitializeComponent();
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }
}
