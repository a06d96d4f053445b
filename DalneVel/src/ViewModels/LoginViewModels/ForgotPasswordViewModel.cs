/*
 * Changes the stored password through CredentialService and reports the outcome through the error
 * and success properties the view binds. Each attempt clears both flags first, so only the latest
 * result shows. A success also empties both entries and raises PasswordUpdatedSuccessfully.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Service.Credential;

namespace DalneVel.ViewModels.LoginViewModels;

public partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly CredentialService _credentialService;

    /// <summary>
    /// Raised with CredentialService's message once the password is changed.
    /// </summary>
    public event Action<string>? PasswordUpdatedSuccessfully;

    public ForgotPasswordViewModel(CredentialService credentialService)
    {
        _credentialService = credentialService;
    }

    [ObservableProperty]
    private string oldPassword;

    [ObservableProperty]
    private string newPassword;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EyeIcon))]
    private bool isPasswordHidden = true;

    /// <summary>
    /// NotifyPropertyChangedFor on IsPasswordHidden refreshes this icon whenever the password is
    /// hidden or shown.
    /// </summary>
    public string EyeIcon => IsPasswordHidden ? "eye_off.png" : "eye.png";

    [ObservableProperty]
    private bool hasError;

    [ObservableProperty]
    private string errorHeader;

    [ObservableProperty]
    private string errorDetails;

    [ObservableProperty]
    private bool hasSuccess;

    [ObservableProperty]
    private string successMessage;

    [RelayCommand]
    public void OnUpdatePassword()
    {
        // Both flags are reset first so an earlier error or success disappears before the new
        // check.
        HasError = false;
        HasSuccess = false;
        if (string.IsNullOrWhiteSpace(OldPassword) || string.IsNullOrWhiteSpace(NewPassword))
        {
            ShowError("Update failed", "Please enter old and new password.");
            return;
        }

        // A false return carries the service's reason in message, which becomes the error details.
        if (!_credentialService.UpdatePassword(OldPassword, NewPassword, out string? message))
        {
            ShowError("Update failed", message);
            return;
        }

        SuccessMessage = message;
        HasSuccess = true;
        // The entries are emptied only after a success; a failed attempt leaves them for
        // correction.
        OldPassword = string.Empty;
        NewPassword = string.Empty;
        PasswordUpdatedSuccessfully?.Invoke(message);
    }

    private void ShowError(string header, string details)
    {
        ErrorHeader = header;
        ErrorDetails = details;
        HasError = true;
    }
}
