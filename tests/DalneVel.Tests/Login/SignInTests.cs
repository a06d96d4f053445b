/*
 * Signs in through LoginViewModel and changes the password from Device Home, using users.xml in
 * the app data folder that AppFixture sets up. The SignIn helper records which windows already
 * exist, runs OnLogin on the UI thread, and counts the new MainPage windows. It closes them again
 * as long as another window stays open. Credentials resolves the CredentialService from the app's
 * service provider, so its password state is shared across tests. Each test that changes users.xml
 * or a password restores it in a finally block.
 */
using DalneVel.Library.Helper;
using DalneVel.Library.Models.Login;
using DalneVel.Library.Service.Credential;
using DalneVel.Tests.Device;
using DalneVel.Tests.Support;
using DalneVel.ViewModels.LoginViewModels;
using DalneVel.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace DalneVel.Tests.Login;

/// <summary>
/// Sign in and change password through LoginViewModel, ForgotPasswordViewModel and CredentialService,
/// with users.xml in the temporary app data folder AppFixture sets.
/// </summary>
[Collection("App")]
public class SignInTests(AppFixture app)
{
    static CredentialService Credentials => MauiProgram.ServiceProvider.GetRequiredService<CredentialService>();

    /// <summary>Signs in through LoginViewModel; returns the view model and the quick connect windows it opened (closed again).</summary>
    static (LoginViewModel ViewModel, int Opened) SignIn(string user, string password)
    {
        var viewModel = new LoginViewModel { Username = user, Password = password };
        var before = AppFixture.OnUi(() => MauiApp.Current.Windows.ToList());
        AppFixture.RunOnUi(viewModel.OnLogin);
        // Only windows that were absent before the login and show MainPage are counted, so a
        // Device Home or password window that was already open is not taken for a new quick
        // connect.
        var opened = AppFixture.OnUi(() => MauiApp.Current.Windows.Except(before).Where(w => w.Page is MainPage).ToList());
        AppFixture.OnUi(() =>
        {
            // The window count is checked again before each close, so the last open window is
            // never closed and the app always keeps one window.
            foreach (var window in opened.Where(_ => MauiApp.Current.Windows.Count > 1))
                MauiApp.Current.CloseWindow(window);
            return true;
        });
        return (viewModel, opened.Count);
    }

    [Theory]
    [InlineData("admin", "admin@123", false, null)]
    [InlineData("admin", "master@123", true, null)]
    [InlineData("admin", "wrong", false, "Incorrect username or password.")]
    [InlineData("master", "master@123", false, "Incorrect username or password.")]
    [InlineData("", "admin@123", false, "Please enter username and password.")]
    [InlineData("admin", " ", false, "Please enter username and password.")]
    public void SignIn_OpensQuickConnectOnlyForTheRightUserAndPassword(string user, string password, bool master, string error)
    {
        var (viewModel, opened) = SignIn(user, password);

        // A successful login opens exactly one quick connect window, and any error opens none.
        Assert.Equal(error == null ? 1 : 0, opened);
        Assert.Equal(error != null, viewModel.HasError);
        if (error != null)
            Assert.Equal(error, viewModel.ErrorDetails);
        Assert.False(viewModel.IsLoading);
        if (error == null)
        {
            // Asks the service directly for the master flag; admin with master@123 is the only row
            // expected to set it.
            Assert.True(Credentials.ValidatePassword(user, password, out _, out var isMasterLogin));
            Assert.Equal(master, isMasterLogin);
        }
    }

    /// <summary>
    /// users.xml keeps salted hashes, not the passwords encrypted with the shipped key; a file an
    /// earlier version wrote that way is stored again hashed and still signs in.
    /// </summary>
    [Fact]
    public void UsersFile_HoldsNoPasswordTheShippedKeyDecrypts_AndAnEncryptedFileStillSignsIn()
    {
        var path = Path.Combine(FileSystem.AppDataDirectory, "Pdb", "users.xml");
        _ = Credentials;
        var saved = File.ReadAllText(path);
        string[] encrypted = [CredentialService.Encrypt("admin@123"), CredentialService.Encrypt("master@123")];
        try
        {
            foreach (var text in encrypted)
                Assert.DoesNotContain(text, saved);

            // Overwrites users.xml with a record whose passwords are in encrypted form.
            // Constructing a new CredentialService right afterwards is expected to rewrite the
            // file so that neither encrypted text remains.
            XmlHelper.SaveToFile(path, new User { Username = "admin", Password = encrypted[0], MasterPassword = encrypted[1] });
            var service = new CredentialService();
            foreach (var text in encrypted)
                Assert.DoesNotContain(text, File.ReadAllText(path));
            Assert.Equal(1, SignIn("admin", "admin@123").Opened);
            // The new service instance still recognises the master password from the rewritten
            // file and flags the login as a master login.
            Assert.True(service.ValidatePassword("admin", "master@123", out _, out var isMasterLogin) && isMasterLogin);
        }
        finally
        {
            // Puts back the file's earlier text so later tests see the original credentials.
            File.WriteAllText(path, saved);
        }
    }

    [Fact]
    public void ChangePassword_FromDeviceHome_WrongOldChangesNothing_RightOldSwitchesThePassword()
    {
        var home = DeviceListTests.OpenDeviceHome();
        var screen = AppFixture.Screen;
        screen.Tap("Change Password");
        AppFixture.WaitForLine("[OldPasswordEntry]");
        // The password screen opens as its own window, taken here as the last one in the list,
        // separate from Device Home.
        var passwordWindow = AppFixture.OnUi(() => MauiApp.Current.Windows.Last());
        Assert.NotSame(home, passwordWindow);
        try
        {
            screen.Type("NewPasswordEntry", "new@456");
            // The wrong old password must show the error and leave the stored password unchanged,
            // which the admin@123 sign-in below confirms.
            screen.Type("OldPasswordEntry", "wrong");
            AppFixture.WaitForLine("Old password is incorrect.");
            Assert.Equal(1, SignIn("admin", "admin@123").Opened);

            screen.Type("OldPasswordEntry", "admin@123");
            AppFixture.WaitForLine("** Success **");
            Assert.Contains("Password updated successfully.", screen.Render());
            // On success the password window closes itself before the OK dialog is dismissed.
            Assert.DoesNotContain(passwordWindow, AppFixture.OnUi(() => MauiApp.Current.Windows.ToList()));
            screen.Tap("OK");

            Assert.Equal(1, SignIn("admin", "new@456").Opened);
            Assert.Equal("Incorrect username or password.", SignIn("admin", "admin@123").ViewModel.ErrorDetails);
        }
        finally
        {
            // Reverts through the shared service, passing new@456 as the old password; without
            // this, later tests would find new@456 stored.
            Credentials.UpdatePassword("new@456", "admin@123", out _);
        }
    }
}
