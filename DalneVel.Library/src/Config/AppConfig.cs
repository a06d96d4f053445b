namespace DalneVel.Library.Service.Config;

/// <summary>
/// The "AppConfig" section of appsettings.json. EncryptionKey is 16, 24 or 32 UTF-8 bytes (AES),
/// EncryptionIV 16.
/// </summary>
public class AppConfig
{
    public string Username { get; set; }

    public string StorePassword { get; set; }

    public string MasterPassword { get; set; }

    public string EncryptionKey { get; set; }

    public string EncryptionIV { get; set; }
}
