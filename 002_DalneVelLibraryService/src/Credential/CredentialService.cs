using System.Security.Cryptography;
using System.Text;
using DalneVel.Library.Helper;
using DalneVel.Library.Models.Login;
using DalneVel.Library.Service.Config;
using Serilog;

namespace DalneVel.Library.Service.Credential
{
    public class CredentialService
    {
        private static readonly AppConfig config = ConfigService.GetConfig();
        private static readonly byte[] key = Encoding.UTF8.GetBytes(config.EncryptionKey);
        private static readonly byte[] iv = Encoding.UTF8.GetBytes(config.EncryptionIV);
        private readonly string filePath;
        private readonly string fixedUsername;
        private readonly string fixedPassword;
        private readonly string masterPassword;

        public CredentialService()
        {
            var config = ConfigService.GetConfig();
            fixedUsername = config.Username;
            fixedPassword = ConfigService.ReadStorePassword();
            masterPassword = config.MasterPassword;

            // Define the path for the XML file.
            var userDir = Path.Combine(FileSystem.AppDataDirectory , "Pdb");
            Directory.CreateDirectory(userDir);
            filePath = Path.Combine(userDir, "users.xml");

            // If the file does not exist, create it with fixed values.
            if (!File.Exists(filePath))
            {
                var user = new User
                {
                    Username = fixedUsername,
                    Password = Encrypt(fixedPassword),
                    MasterPassword = Encrypt(masterPassword)
                };
                XmlHelper.SaveToFile(filePath, user);
            }
        }

        /// <summary>
        /// Validates the provided username and password.
        /// Returns true if credentials match the stored values.
        /// </summary>
        public bool ValidatePassword(string username, string password, out string? message, out bool isMasterLogin)
        {
            isMasterLogin = false;
            message = null;
            var user = XmlHelper.LoadFromFile<User>(filePath);
            var existedPassword = Decrypt(user.Password);
            var existedMasterPassword = Decrypt(user.MasterPassword);
            if (username == fixedUsername && password == existedMasterPassword)
            {
                isMasterLogin = true;
                return true;
            }

            if (username != fixedUsername || password != existedPassword)
            {
                message = "Incorrect username or password.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the password for the fixed username if the old password is correct.
        /// </summary>
        /// <param name="oldPassword">The current password.</param>
        /// <param name="newPassword">The new password to set.</param>
        /// <param name="message">Output message describing the result.</param>
        /// <returns>True if the password was updated; otherwise, false.</returns>
        public bool UpdatePassword(string oldPassword, string newPassword, out string? message)
        {
            var user = XmlHelper.LoadFromFile<User>(filePath);
            var existedPassword = Decrypt(user.Password);
            var existedMasterPassword = Decrypt(user.MasterPassword);
            bool isUpdated = false;

            if (existedPassword == oldPassword)
            {
                user.Password = Encrypt(newPassword);
                isUpdated = true;
            }

            if (existedMasterPassword == oldPassword)
            {
                user.MasterPassword = Encrypt(newPassword);
                isUpdated = true;
            }

            if (!isUpdated)
            {
                message = "Old password is incorrect.";
                return false;
            }

            XmlHelper.SaveToFile(filePath, user);
            message = "Password updated successfully.";
            return true;
        }

        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;

            var encryptor = aes.CreateEncryptor();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            return Convert.ToBase64String(encryptedBytes);
        }

        public static string Decrypt(string cipherText)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;

            var decryptor = aes.CreateDecryptor();
            var cipherBytes = Convert.FromBase64String(cipherText);
            var decryptedBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
