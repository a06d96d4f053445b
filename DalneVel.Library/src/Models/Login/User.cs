/*
 * Sign-in credentials: a user name, a password and a master password.
 */
namespace DalneVel.Library.Models.Login;

public class User
{
    public string Username { get; set; }

    public string Password { get; set; }

    public string MasterPassword { get; set; }
}
