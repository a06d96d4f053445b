/*
 * Signs the user in from the username and password entries, with the outcome shown through
 * HasError, ErrorHeader and ErrorDetails. IsLoading is set only after the empty-entry check, and
 * it is cleared in a finally block on every path after that. On success the sign-in window is
 * replaced by a window holding MainPage from the service container.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Service.Credential;
using DalneVel.Views;
using DalneVel.Views.LoginView;

namespace DalneVel.ViewModels.LoginViewModels;

public partial class LoginViewModel : ObservableObject
{
    [ObservableProperty]
    private string username;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EyeIcon))]
    private bool isPasswordHidden = true;

    /// <summary>
    /// NotifyPropertyChangedFor on IsPasswordHidden refreshes this icon when visibility is toggled.
    /// </summary>
    public string EyeIcon => IsPasswordHidden ? "eye_off.png" : "eye.png";

    [ObservableProperty]
    private bool hasError;

    [ObservableProperty]
    private string errorHeader;

    [ObservableProperty]
    private string errorDetails;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Checks the entries with CredentialService; on success the quick connect page opens in a new
    /// window and the sign-in window closes.
    /// </summary>
    [RelayCommand]
    public async Task OnLogin()
    {
        HasError = false;
        // Empty or whitespace entries fail before the service is asked, and IsLoading never turns
        // on.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ShowError("Login failed", "Please enter username and password.");
            return;
        }

        IsLoading = true;
        try
        {
            var credentialService = MauiProgram.ServiceProvider.GetRequiredService<CredentialService>();
            // On failure the service's message becomes the error details, and the finally block
            // still clears IsLoading.
            if (!credentialService.ValidatePassword(Username, Password, out string? message, out bool isMasterLogin))
            {
                ShowError("Login failed", message);
                return;
            }

            // The sign-in window is found by its page type. If none matches, the new window still
            // opens and no window is closed.
            var loginWindow = Application.Current.Windows.FirstOrDefault(w => w.Page is AuthBasePage);
            var mainPage = MauiProgram.ServiceProvider.GetRequiredService<MainPage>();
            Application.Current.OpenWindow(new Window(mainPage));
            if (loginWindow != null)
                Application.Current.CloseWindow(loginWindow);
            // The password is cleared only after the window switch; a failed login keeps it in the
            // entry.
            Password = string.Empty;
        }
        finally
        {
            // Clears the busy state on success, on a failed validation and on any exception.
            IsLoading = false;
        }
    }

    private void ShowError(string header, string details)
    {
        ErrorHeader = header;
        ErrorDetails = details;
        HasError = true;
    }
}
