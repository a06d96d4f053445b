/*
 * Application shell whose content is built from its XAML by InitializeComponent.
 */
namespace DalneVel;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
