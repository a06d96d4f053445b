/*
 * Code-behind for a password-reset view: it takes its view model through the constructor, toggles
 * the new-password field between hidden and shown, and asks the view model to update the password
 * when that field is completed.
 */
using DalneVel.ViewModels.LoginViewModels;

namespace DalneVel.Views.LoginView;

public partial class ForgotPasswordPage : ContentView
{
    private readonly Window _parentWindow; // Store reference to the parent window

    public ForgotPasswordPage(ForgotPasswordViewModel vm, Window parentWindow)
    {
        InitializeComponent();
        BindingContext = vm;
        _parentWindow = parentWindow;
    }

    private void OnTogglePasswordVisibilityClicked(object sender, EventArgs e)
    {
        // The pattern check does nothing if the binding context is null or of another type.
        if (BindingContext is ForgotPasswordViewModel vm)
        {
            vm.IsPasswordHidden = !vm.IsPasswordHidden; // Toggle password visibility
            NewPasswordEntry.IsPassword = vm.IsPasswordHidden; // Update the entry field's IsPassword property
        }
    }

    private void PasswordEntry_Completed(object sender, EventArgs e)
    {
        if (BindingContext is ForgotPasswordViewModel viewModel)
        {
            // Completed fires when the user finishes the entry, such as by pressing Return.
            viewModel.OnUpdatePassword();
        }
    }

}
