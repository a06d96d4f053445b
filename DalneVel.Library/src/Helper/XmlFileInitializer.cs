using Serilog;

namespace DalneVel.Library.Helper;

public static class XmlFileInitializer
{
    /// <summary>
    /// Makes sure the model folder Resources/Pdb exists beside the program and reports when the
    /// model file is not in it.
    /// </summary>
    public static void EnsureXmlFileAvailable(string fileName)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Resources", "Pdb");
        Directory.CreateDirectory(folder);

        if (!File.Exists(Path.Combine(folder, fileName)))
            Log.Warning($"Model file {fileName} is not available in {folder}");
    }
}
