/*
 * Listens on a TCP port for a mioty base station and serves one connection after another:
 * ExecuteAsync accepts a client, ServeAsync buffers its bytes and cuts them into PLMLI frames, and
 * HandleAsync replies to each frame and passes uplinks on. The window's status text and every
 * frame handed over go through the WPF dispatcher. Cancelling the host's stopping token ends the
 * accept loop and stops the listener, while any other connection error is logged and the loop
 * waits for the next client.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MilaTix.Mioty;
using MilaTix.Mioty.Structs;

namespace EN13757SnifferWindows.Services;

/// <summary>
/// Receives mioty uplinks from a base station over PLMLI/TCP, one connection at a time, answers
/// connect, ping and uplink, and hands each uplink to the main window. The port is read from the
/// configuration key MiotyPLMIServer:Port.
/// </summary>
internal sealed partial class MiotyPLMIServer : BackgroundService
{
    private const int DefaultPort = 9001;

    private readonly IServiceProvider _services;
    private readonly ILogger<MiotyPLMIServer> _logger;
    private readonly int _port;

    public MiotyPLMIServer(IServiceProvider services, IConfiguration configuration, ILogger<MiotyPLMIServer> logger)
    {
        _services = services;
        _logger = logger;
        // Falls back to DefaultPort when the key is absent.
        _port = configuration.GetValue("MiotyPLMIServer:Port", DefaultPort);
    }

    /// <summary>
    /// Resolved on the dispatcher only: the window is built after this service starts.
    /// </summary>
    private MainWindow Window => _services.GetRequiredService<MainWindow>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Any, _port);
        listener.Start();
        try
        {
            await Application.Current.Dispatcher.InvokeAsync(() => Window.MiotyState = "Listening");
            while (true)
            {
                // The next accept waits until this client is served and disposed, so only one base
                // station is handled at a time.
                using var client = await listener.AcceptTcpClientAsync(stoppingToken);
                await Application.Current.Dispatcher.InvokeAsync(() => Window.MiotyState = "Connected");
                try
                {
                    await ServeAsync(client.GetStream(), stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An error ends only this connection; the status then turns to Disconnected
                    // and the loop accepts again. Cancellation is not caught here and reaches the
                    // outer handler.
                    LogConnectionError(_logger, ex);
                }
                await Application.Current.Dispatcher.InvokeAsync(() => Window.MiotyState = "Disconnected");
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on cancellation and on any other exception, so the port is always released.
            listener.Stop();
        }
    }

    /// <summary>
    /// Cuts the received bytes into PLMLI frames; bytes without a PLMLI header end the connection.
    /// </summary>
    private async Task ServeAsync(NetworkStream stream, CancellationToken token)
    {
        byte[] buffer = [];
        var chunk = new byte[4096];
        int read;
        // A read of zero bytes means the peer closed the stream, and the method returns normally.
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            // Unconsumed bytes are kept across reads, because one frame may span several reads or
            // one read may hold several frames.
            buffer = [.. buffer, .. chunk.AsSpan(0, read)];
            int length;
            // A positive result is the length of a complete frame at the start of the buffer. Any
            // other value leaves the inner loop: zero ends the connection, and any other result
            // keeps the bytes and reads more.
            while ((length = PLMLIHandling.PeekFrameLength(buffer)) > 0)
            {
                var obj = PLMLIHandling.Parse(buffer.AsMemory(0, length));
                // The frame's bytes are dropped even when Parse gave null, so an unparsable frame
                // is skipped instead of being parsed again.
                buffer = buffer[length..];
                if (obj is not null)
                    await HandleAsync(stream, obj, token);
            }
            if (length == 0)
                return;
        }
    }

    private async Task HandleAsync(NetworkStream stream, PLMLIObject obj, CancellationToken token)
    {
        // Commands other than connect, ping and uplink get null here and are neither answered nor
        // passed on.
        byte[]? reply = obj.Command switch
        {
            PLMLICommand.Connect => PLMLIHandling.Encode(new ConnectResponse
            {
                OperationId = obj.OperationId,
                OperationAcknowledge = true,
                ResumeSession = false,
                SessionMACGuid = Guid.NewGuid()
            }),
            PLMLICommand.Ping => PLMLIHandling.Encode(PLMLICommand.PingResponse, obj.OperationId),
            PLMLICommand.Uplink => PLMLIHandling.Encode(PLMLICommand.UplinkResponse, obj.OperationId),
            _ => null
        };
        if (reply is null)
            return;

        // The acknowledgement is sent before the uplink is handed on, so the base station does not
        // wait for parsing.
        await stream.WriteAsync(reply, token);
        // InvokeAsync yields a DispatcherOperation whose result is AddFrame's Task; Task.Unwrap
        // awaits that inner task. An RSSI of -87.6 becomes -88. The frame format serves as both
        // the parse format and the raw format.
        if (obj.CommandData is Uplink ul)
        {
            // RSSI is rounded as for hand-entered frames.
            await Application.Current.Dispatcher.InvokeAsync(() => Window.AddFrame(obj.ReceptionTime!.Value,
                obj.Payload,
                obj.RSSI is null ? null : (int)Math.Round((double)obj.RSSI),
                obj.SNR,
                ul.EquivalentSNR,
                ul.Subpackets,
                obj.FrameFormat,
                obj.MbusMode,
                obj.FrameFormat)).Task.Unwrap();
        }
    }

    /// <summary>
    /// The logging source generator implements this method, and the exception is attached to the
    /// warning.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "mioty base station connection failed")]
    private static partial void LogConnectionError(ILogger logger, Exception exception);
}
