using System.Diagnostics;
using DalneVel.Library.Service.Device;

namespace DalneVel.Tests.Support;

/// <summary>
/// Runs the relay stand-in (stubs/relay) behind socat on a pty of its own for a test, or a silent pty
/// where nothing answers. Path is what the test hands to the code as the chosen port.
/// </summary>
public sealed class Relay : IDisposable
{
    static readonly string Root = FindRoot();
    readonly Process _socat;

    public string Path { get; }

    Relay(string tty, Process socat)
    {
        Path = tty;
        _socat = socat;
    }

    /// <summary>Starts the relay (built with the solution) behind socat, with the given relay options.</summary>
    public static Relay Start(params string[] options)
    {
        var relay = System.IO.Path.Combine(Root, "stubs/relay/bin/Debug/net10.0/Relay.dll");
        return Socat($"EXEC:\"dotnet {relay} {string.Join(' ', options)}\"");
    }

    /// <summary>A pty with nobody on the far end: every request times out.</summary>
    public static Relay Silent() => Socat("PTY,raw,echo=0");

    static Relay Socat(string farEnd)
    {
        var tty = System.IO.Path.Combine(Directory.CreateTempSubdirectory("dalnevel-relay-").FullName, "tty");
        var info = new ProcessStartInfo("socat") { RedirectStandardError = true };
        info.ArgumentList.Add($"PTY,link={tty},raw,echo=0");
        info.ArgumentList.Add(farEnd);
        var socat = Process.Start(info);
        socat.ErrorDataReceived += (_, _) => { };
        socat.BeginErrorReadLine();
        for (int i = 0; i < 100 && !File.Exists(tty); i++)
            Thread.Sleep(50);
        Thread.Sleep(300);
        return new Relay(tty, socat);
    }

    /// <summary>Reads one holding register (function 0x03) from the relay.</summary>
    public int Read(int address)
    {
        using var modbus = new ModbusSerialService(Path);
        modbus.Open();
        var reply = modbus.SendCommandWithRetries([0x64, 0x03, (byte)(address >> 8), (byte)address, 0, 1]);
        return (reply[3] << 8) | reply[4];
    }

    /// <summary>Writes one register (function 0x06) on the relay.</summary>
    public void Write(int address, int value)
    {
        using var modbus = new ModbusSerialService(Path);
        modbus.Open();
        modbus.SendCommandWithRetries([0x64, 0x06, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value], 8);
    }

    /// <summary>Stops the relay; the pty goes with it, as when the cable is pulled.</summary>
    public void Dispose()
    {
        _socat.Kill(entireProcessTree: true);
        _socat.WaitForExit();
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(dir, "DalneVel.sln")))
            dir = System.IO.Path.GetDirectoryName(dir);
        return dir;
    }
}
