using Microsoft.Extensions.Configuration;

namespace DalneVel.Library.Service.Config;

/// <summary>
/// Reads the settings that ship beside the program (appsettings.json in AppContext.BaseDirectory).
/// </summary>
public static class ConfigService
{
    public static AppConfig GetConfig()
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        var section = configuration.GetSection("AppConfig");
        return new AppConfig
        {
            Username = section["Username"],
            StorePassword = section["StorePassword"],
            MasterPassword = section["MasterPassword"],
            EncryptionKey = section["EncryptionKey"],
            EncryptionIV = section["EncryptionIV"]
        };
    }

    /// <summary>
    /// The initial password of the fixed user, stored in the shipped settings.
    /// </summary>
    public static string ReadStorePassword() => GetConfig().StorePassword;
}
