/*
 * Login view code-behind that binds the injected view model, toggles password masking on both the
 * view model and the entry, and starts login when password entry completes.
 */
using DalneVel.ViewModels.LoginViewModels;

namespace DalneVel.Views.LoginView;

public partial class LoginPage : ContentView
{
    public LoginPage(LoginViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private void OnTogglePasswordVisibilityClicked(object sender, EventArgs e)
    {
        // Does nothing if the binding context is no longer a LoginViewModel.
        var bindingContext = BindingContext as LoginViewModel;
        if (bindingContext is not null)
        {
            bindingContext.IsPasswordHidden = !bindingContext.IsPasswordHidden;
            // Copies the new flag onto the entry so its masking matches the view model right away.
            PasswordEntry.IsPassword = bindingContext.IsPasswordHidden;
        }
    }

    private void PasswordEntry_Completed(object sender, EventArgs e)
    {
        var bindingContext = BindingContext as LoginViewModel;
        if (bindingContext is not null)
        {
            bindingContext.OnLogin();
        }
    }
}
