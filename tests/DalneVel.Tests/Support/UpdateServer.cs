using System.Diagnostics;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Configuration;

namespace DalneVel.Tests.Support;

/// <summary>
/// For the update tests: a public container of the test's own on the Blob storage stand-in
/// (stubs/azurite, started with its start script when 127.0.0.1:10000 is closed and stopped again
/// afterwards), holding the given blobs, and the configuration that points UpdateService at it.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    readonly bool _started;
    readonly BlobContainerClient _container;

    public UpdateServer(params string[] blobNames)
    {
        if (!IsOpen())
        {
            Script("--no-seed");
            _started = true;
        }
        _container = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient("update-test-" + Guid.NewGuid().ToString("N"));
        _container.Create(PublicAccessType.BlobContainer);
        foreach (var name in blobNames)
            _container.UploadBlob(name, BinaryData.FromString("<" + name + "/>"));
        Configuration = Config(_container.Uri.ToString());
    }

    public IConfiguration Configuration { get; }

    public static IConfiguration Config(string sasUrl) =>
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["AzureStorage:SasUrl"] = sasUrl }).Build();

    static bool IsOpen()
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", 10000);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    static void Script(string argument)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "DalneVel.sln")))
            dir = dir.Parent;
        var script = Path.Combine(dir.FullName, "stubs", "azurite", "start.sh");
        using var process = Process.Start("bash", $"-c \"bash '{script}' {argument} >/dev/null 2>&1\"");
        process.WaitForExit();
    }

    public void Dispose()
    {
        _container.DeleteIfExists();
        if (_started)
            Script("--stop");
    }
}
