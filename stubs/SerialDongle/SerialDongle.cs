// Stand-in for a serial wM-Bus receiver (raw receiver, Lansen dongle or Weptech Vireo), which no
// package serves. It is a Linux pseudo-terminal: a sniffer opens PortName (the slave) as its serial
// port, and the dongle answers the sniffer's commands and sends frames as the device does. The
// Vireo's DTR/RTS need ptylines.c preloaded, since a pseudo-terminal has no modem lines.
using System.Runtime.InteropServices;
using System.Text;
using MeterBus;
using Microsoft.Win32.SafeHandles;

namespace SerialDongle;

public enum DongleKind { Raw, Lansen, Vireo }

public sealed class Dongle : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, ICANON = 2;

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);

    private readonly DongleKind _kind;
    private readonly bool _unknownCommand;
    private readonly int _master;
    private readonly FileStream _stream;
    private readonly ManualResetEventSlim _listening = new();

    public string PortName { get; }

    /// <summary>
    /// unknownCommand: the Vireo answers every command with its "Unknown command" error.
    /// </summary>
    public Dongle(DongleKind kind, bool unknownCommand = false)
    {
        _kind = kind;
        _unknownCommand = unknownCommand;
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        grantpt(_master);
        unlockpt(_master);
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        _stream = new FileStream(new SafeFileHandle(_master, true), FileAccess.ReadWrite, 1);
        Task.Run(Answer);
    }

    /// <summary>
    /// Sends a received wM-Bus frame (L 0x44 …) in the device's output once the host listens:
    /// raw as is, Lansen in its default (dongle) output format, Vireo followed by RSSI, mode and 'O'.
    /// </summary>
    public void SendFrame(byte[] frame, sbyte rssi, char mode)
    {
        if (!_listening.Wait(5000))
            throw new TimeoutException("The host did not open the port");
        switch (_kind)
        {
            case DongleKind.Raw:
                _stream.Write(frame);
                break;
            case DongleKind.Lansen:
                SendLansen([0x06, (byte)(frame[0] + 2), .. frame[1..], (byte)rssi]);
                break;
            case DongleKind.Vireo:
                _stream.Write([.. frame, (byte)rssi, (byte)mode, (byte)'O']);
                break;
        }
    }

    private void Answer()
    {
        // The host has opened the port once it has put the terminal into raw mode (c_lflag at 12).
        var termios = new byte[60];
        while (tcgetattr(_master, termios) == 0 && (BitConverter.ToUInt32(termios, 12) & ICANON) != 0)
            Thread.Sleep(10);
        Thread.Sleep(100);
        if (_kind == DongleKind.Vireo)
            Write("Weptech Vireo stand-in\r\n" + new string('-', 110) + "\r\n");
        else
            _listening.Set();

        // Commands end at a flag (Lansen, HDLC) or a newline (Vireo); the host's commands never
        // hold bytes that need unstuffing.
        var end = _kind == DongleKind.Lansen ? 0x7E : '\n';
        var command = new List<byte>();
        var buffer = new byte[256];
        try
        {
            int n;
            while ((n = _stream.Read(buffer)) > 0)
                foreach (var b in buffer.AsSpan(0, n))
                {
                    if (b != end)
                        command.Add(b);
                    else if (command.Count > 0)
                    {
                        Reply(command.ToArray());
                        command.Clear();
                    }
                }
        }
        catch (IOException)
        {
            // the host has closed the port
        }
    }

    private void Reply(byte[] command)
    {
        if (_kind == DongleKind.Lansen && command[0] == 0x15)
            SendLansen(0x14, 0x05, command[2], command[3]); // radio mode: operational settings
        else if (_kind == DongleKind.Lansen && command[0] == 0x38)
            SendLansen(0x39, 0x03, command[2]); // serial output format
        else if (_kind == DongleKind.Vireo && _unknownCommand)
            Write(" Error: Unknown command! -> H for Help\r\n");
        else if (_kind == DongleKind.Vireo && Encoding.ASCII.GetString(command).Trim() == "O4")
            Write("Telegram output mode:\r\n");
        else if (_kind == DongleKind.Vireo && Encoding.ASCII.GetString(command).Trim() == "SE")
        {
            Write("Sniff mode:\r\n Enable\r\n");
            // the host reads these lines through a read-ahead StreamReader before its binary reads
            Thread.Sleep(200);
            _listening.Set();
        }
    }

    /// <summary>
    /// HDLC packet: CRC (EN 13757) big-endian after the data, 0x7D/0x7E stuffed, 0x7E flags.
    /// </summary>
    private void SendLansen(params byte[] packet)
    {
        var crc = CRC13757.Calculate(packet);
        var data = new List<byte> { 0x7E };
        foreach (var b in (byte[])[.. packet, (byte)(crc >> 8), (byte)crc])
        {
            if (b is 0x7D or 0x7E)
                data.AddRange([0x7D, (byte)(b ^ 0x20)]);
            else
                data.Add(b);
        }
        data.Add(0x7E);
        _stream.Write(data.ToArray());
    }

    private void Write(string text) => _stream.Write(Encoding.ASCII.GetBytes(text));

    public void Dispose()
    {
        _stream.Dispose();
        _listening.Dispose();
    }
}
