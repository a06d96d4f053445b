/*
 * Wraps a given view in a page and binds the page to a login view model.
 */
using DalneVel.ViewModels.LoginViewModels;
using Microsoft.Maui.Controls;

namespace DalneVel.Views.LoginView
{
    public partial class AuthBasePage : ContentPage
    {
        public AuthBasePage(ContentView innerView, LoginViewModel? loginViewModel = null)
        {
            InitializeComponent();
            ContentContainer.Content = innerView;
            // Uses the passed model first, then the view's own, else a new one.
            BindingContext = loginViewModel ?? innerView.BindingContext as LoginViewModel ?? new LoginViewModel();
        }
    }
}
