// Plain stand-in for a protection relay (the device DalneVel talks to over a serial port).
// It answers Modbus RTU as unit 100 on standard input/output; start.sh joins those to a socat
// pseudo-terminal. Its state is one table of 16-bit registers read from a register file.
//
// Options: [--registers <file>] [--company XXX] [--model <15 chars>] [--hardware NN] [--firmware NN]
// (the identity options override the identity lines of the register file).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace Relay;

public static class Program
{
    const byte UnitId = 0x64;

    public static int Main(string[] args)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "registers.txt");
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--registers") file = args[i + 1];
            else options[args[i].TrimStart('-')] = args[i + 1];
        }

        var table = RegisterFile.Load(file, out var identity);
        foreach (var (key, value) in options) identity[key] = value;
        var device = new Device(table,
            Fit(identity.GetValueOrDefault("company", "GAL"), 3) +
            Fit(identity.GetValueOrDefault("model", "DVR-9000-SAMPLE"), 15) +
            Fit(identity.GetValueOrDefault("hardware", "12"), 2) +
            Fit(identity.GetValueOrDefault("firmware", "10"), 2));
        Log($"relay: {table.Count} registers from {file}; identity \"{device.Identity}\"");

        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();

        // Bytes arrive in chunks; a reader thread hands them over so that a silence gap can end a frame.
        var chunks = new BlockingCollection<byte[]>();
        new Thread(() =>
        {
            var buffer = new byte[256];
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0) chunks.Add(buffer[..n]);
            chunks.CompleteAdding();
        }) { IsBackground = true }.Start();

        var frame = new List<byte>();
        while (!chunks.IsCompleted)
        {
            bool gap = !chunks.TryTake(out var chunk, frame.Count == 0 ? Timeout.Infinite : 20);
            if (!gap) frame.AddRange(chunk);
            if (frame.Count == 0) continue;
            int length = FrameLength(frame);
            if (frame.Count < length && !gap) continue;

            var request = frame.Take(Math.Min(length, frame.Count)).ToArray();
            frame.RemoveRange(0, request.Length);
            var reply = device.Handle(request);
            Log($"relay: <- {Hex(request)}  -> {(reply == null ? "(no reply)" : Hex(reply))}");
            if (reply != null)
            {
                output.Write(reply);
                output.Flush();
            }
        }
        return 0;
    }

    // Length of a whole request frame by its function code; an unknown code waits for the gap.
    static int FrameLength(List<byte> frame)
    {
        if (frame.Count < 2) return int.MaxValue;
        switch (frame[1])
        {
            case 0x03: case 0x04: case 0x06: case 0x2B: return 8;
            case 0x10: return frame.Count < 7 ? int.MaxValue : 9 + frame[6];
            default: return int.MaxValue;
        }
    }

    static string Fit(string text, int length) => text.Length > length ? text[..length] : text.PadRight(length);

    static string Hex(byte[] bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    static void Log(string line) => Console.Error.WriteLine(line);
}

/// <summary>The relay's Modbus side: unit 100, functions 0x2B, 0x03, 0x04, 0x06 and 0x10 over one table.</summary>
public class Device
{
    readonly Dictionary<ushort, ushort> _registers;
    public string Identity { get; }

    public Device(Dictionary<ushort, ushort> registers, string identity)
    {
        _registers = registers;
        Identity = identity;
    }

    /// <summary>The reply to one request frame (CRC included), or null when none is due.</summary>
    public byte[] Handle(byte[] request)
    {
        if (request.Length < 4 || !Crc.Check(request) || request[0] != 0x64) return null;
        byte function = request[1];
        ushort address = request.Length >= 6 ? (ushort)(request[2] << 8 | request[3]) : (ushort)0;
        ushort word = request.Length >= 6 ? (ushort)(request[4] << 8 | request[5]) : (ushort)0;

        switch (function)
        {
            case 0x2B:
                return Crc.Append(new byte[] { 0x64, 0x2B }.Concat(Encoding.ASCII.GetBytes(Identity)).ToArray());

            case 0x03:
            case 0x04:
                if (request.Length != 8 || word == 0 || word > 125) return Exception(function, 0x03);
                var data = new List<byte> { 0x64, function, (byte)(word * 2) };
                for (int i = 0; i < word; i++)
                {
                    if (!_registers.TryGetValue((ushort)(address + i), out var value)) return Exception(function, 0x02);
                    data.Add((byte)(value >> 8));
                    data.Add((byte)value);
                }
                return Crc.Append(data.ToArray());

            case 0x06:
                if (request.Length != 8) return Exception(function, 0x03);
                if (!_registers.ContainsKey(address)) return Exception(function, 0x02);
                _registers[address] = word;
                return request.ToArray();

            case 0x10:
                // word is the register count; request[6] the byte count of the values that follow.
                if (word == 0 || word > 123 || request[6] != word * 2 || request.Length != 9 + request[6]) return Exception(function, 0x03);
                for (int i = 0; i < word; i++)
                    if (!_registers.ContainsKey((ushort)(address + i))) return Exception(function, 0x02);
                for (int i = 0; i < word; i++)
                    _registers[(ushort)(address + i)] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                return Crc.Append(request[..6]);

            default:
                return Exception(function, 0x01);
        }
    }

    static byte[] Exception(byte function, byte code) => Crc.Append(new byte[] { 0x64, (byte)(function | 0x80), code });
}

/// <summary>CRC-16 (Modbus): polynomial 0xA001, start 0xFFFF, sent low byte first.</summary>
public static class Crc
{
    public static ushort Compute(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public static bool Check(byte[] frame)
    {
        var crc = Compute(frame, frame.Length - 2);
        return frame[^2] == (byte)crc && frame[^1] == (byte)(crc >> 8);
    }

    public static byte[] Append(byte[] data)
    {
        var crc = Compute(data, data.Length);
        return data.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
    }
}

/// <summary>
/// Reads the register file: one entry a line, '#' starts a comment. Numbers are decimal or 0x-hex.
///   address value            one register
///   address value value ...  consecutive registers from address
///   first-last value         every register of the range set to value
///   company|model|hardware|firmware text   the identity the relay reports to function 0x2B
/// </summary>
public static class RegisterFile
{
    static readonly string[] IdentityKeys = { "company", "model", "hardware", "firmware" };

    public static Dictionary<ushort, ushort> Load(string path, out Dictionary<string, string> identity)
    {
        var table = new Dictionary<ushort, ushort>();
        identity = new Dictionary<string, string>();
        int lineNumber = 0;
        foreach (var raw in File.ReadLines(path))
        {
            lineNumber++;
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (IdentityKeys.Contains(parts[0].ToLowerInvariant()))
            {
                identity[parts[0].ToLowerInvariant()] = line[parts[0].Length..].Trim().Trim('"');
                continue;
            }
            if (parts.Length < 2) throw new FormatException($"{path}:{lineNumber}: expected 'address value'");

            var range = parts[0].Split('-');
            int first = Number(range[0], path, lineNumber);
            int last = range.Length > 1 ? Number(range[1], path, lineNumber) : first;
            if (range.Length > 1)
                for (int a = first; a <= last; a++) table[(ushort)a] = (ushort)Number(parts[1], path, lineNumber);
            else
                for (int i = 1; i < parts.Length; i++) table[(ushort)(first + i - 1)] = (ushort)Number(parts[i], path, lineNumber);
        }
        return table;
    }

    static int Number(string text, string path, int line)
    {
        bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        if (!ok || value < -32768 || value > 0xFFFF) throw new FormatException($"{path}:{line}: bad number '{text}'");
        return value;
    }
}
