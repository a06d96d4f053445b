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
        private const int HashIterations = 100_000;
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
                    Password = HashPassword(fixedPassword),
                    MasterPassword = HashPassword(masterPassword)
                };
                XmlHelper.SaveToFile(filePath, user);
            }
            else
            {
                // A file written by an earlier version holds the passwords encrypted with the
                // shipped key; they are stored again as salted hashes.
                var user = XmlHelper.LoadFromFile<User>(filePath);
                if (!IsHashed(user.Password) || !IsHashed(user.MasterPassword))
                {
                    user.Password = IsHashed(user.Password) ? user.Password : HashPassword(Decrypt(user.Password));
                    user.MasterPassword = IsHashed(user.MasterPassword) ? user.MasterPassword : HashPassword(Decrypt(user.MasterPassword));
                    XmlHelper.SaveToFile(filePath, user);
                }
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
            if (username == fixedUsername && VerifyPassword(password, user.MasterPassword))
            {
                isMasterLogin = true;
                return true;
            }

            if (username != fixedUsername || !VerifyPassword(password, user.Password))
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
            bool isUpdated = false;

            if (VerifyPassword(oldPassword, user.Password))
            {
                user.Password = HashPassword(newPassword);
                isUpdated = true;
            }

            if (VerifyPassword(oldPassword, user.MasterPassword))
            {
                user.MasterPassword = HashPassword(newPassword);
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

        /// <summary>
        /// A salted PBKDF2 (SHA-256) hash of the password, stored as "salt:hash" in Base64.
        /// </summary>
        private static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA256, 32);
            return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        }

        private static bool VerifyPassword(string password, string stored)
        {
            var parts = stored.Split(':');
            var salt = Convert.FromBase64String(parts[0]);
            var hash = Convert.FromBase64String(parts[1]);
            return CryptographicOperations.FixedTimeEquals(hash, Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA256, hash.Length));
        }

        // Base64 has no ':', so an encrypted value from an earlier version is told apart.
        private static bool IsHashed(string stored) => stored.Contains(':');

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
