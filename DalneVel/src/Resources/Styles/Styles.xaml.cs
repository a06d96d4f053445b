/*
 * Partial MAUI resource dictionary whose entries come from paired XAML, compiled at build time
 * rather than parsed at runtime.
 */
namespace DalneVel.Resources.Styles {
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    public partial class Styles: global::Microsoft.Maui.Controls.ResourceDictionary {
        public  Styles () {
            // Generated from the XAML; without this call the dictionary would hold no resources.
            this.InitializeComponent();
        }
    }
}
