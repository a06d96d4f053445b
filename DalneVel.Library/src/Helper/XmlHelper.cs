using System.Xml.Serialization;
using Serilog;

namespace DalneVel.Library.Helper;

public static class XmlHelper
{
    /// <summary>
    /// Reads an XML file into T; null when the file is missing or invalid.
    /// </summary>
    public static T? DeserializeXmlFile<T>(this string filePath) where T : class
    {
        return DeserializeXmlFile<T>(filePath, out _);
    }

    /// <summary>
    /// Reads an XML file into T; null with the reason in error when the file is missing or invalid.
    /// </summary>
    public static T? DeserializeXmlFile<T>(this string filePath, out string? error) where T : class
    {
        error = null;
        if (!File.Exists(filePath))
        {
            error = $"File not found: {filePath}";
            Log.Error(error);
            return null;
        }

        try
        {
            using var stream = File.OpenRead(filePath);
            return (T?)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
        catch (Exception ex)
        {
            error = $"Invalid XML file '{Path.GetFileName(filePath)}': {ex.InnerException?.Message ?? ex.Message}";
            Log.Error(ex, error);
            return null;
        }
    }

    public static T LoadFromFile<T>(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return (T)new XmlSerializer(typeof(T)).Deserialize(stream)!;
    }

    public static void SaveToFile<T>(string filePath, T data)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using var stream = File.Create(filePath);
        new XmlSerializer(typeof(T)).Serialize(stream, data);
    }
}
