// What the WinUI XAML compiler generates for WinUI/App.xaml (its InitializeComponent and the
// program's Main), written by hand because that compiler does not run here.
namespace DalneVel.WinUI
{
    public partial class App
    {
        /// <summary>
        /// App.xaml declares no resources, so there is nothing to load.
        /// </summary>
        public void InitializeComponent()
        {
        }
    }

    public static class Program
    {
        [global::System.STAThread]
        static void Main(string[] args)
        {
            global::Microsoft.UI.Xaml.Application.Start(_ => new App());
        }
    }
}
