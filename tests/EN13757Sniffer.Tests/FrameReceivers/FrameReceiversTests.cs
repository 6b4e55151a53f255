using System.Collections.Concurrent;
using DataConverters;
using FrameReceivers;
using MilaTix.PayloadPluginBase.DataTypes;
using SerialDongle;

namespace EN13757Sniffer.Tests;

/// <summary>
/// Runs only on Linux, where the dongle stand-in's pseudo-terminal exists.
/// </summary>
public sealed class LinuxFactAttribute : FactAttribute
{
    public LinuxFactAttribute()
    {
        // Sets Skip so that xunit reports the test as skipped instead of running it.
        if (!OperatingSystem.IsLinux())
            Skip = "needs a Linux pseudo-terminal";
    }
}

public class FrameReceiversTests
{
    private static readonly byte[] Frame1 = Base.Decode16("0C 44 2D2C 78563412 01 07 7A 01 00");
    /// <summary>
    /// Frame2 holds 0x7E, so the Lansen HDLC output has to stuff it as 7D 5E.
    /// </summary>
    private static readonly byte[] Frame2 = Base.Decode16("0B 44 9315 78563412 02 07 7E 20");

    /// <summary>
    /// Waits up to 5 s for the next event. On timeout the failure message shows the Run task's
    /// exception, if it has one.
    /// </summary>
    private static T Next<T>(BlockingCollection<T> events, Task run)
    {
        Assert.True(events.TryTake(out var e, 5000), run.Exception?.ToString() ?? "nothing received");
        return e!;
    }

    /// <summary>
    /// Starts the sniffer on the dongle, which sends Frame1 (RSSI -60, mode T) and Frame2 (-75, C).
    /// The lead bytes before Frame1 are the tail of a frame sent before the port opened.
    /// </summary>
    private static async Task<DataFrameEventArgs[]> ReceiveTwoFrames(Dongle dongle, ISnifferDevice sniffer, byte[]? lead = null)
    {
        var frames = new BlockingCollection<DataFrameEventArgs>();
        // Subscribes before Run starts so that no frame can be missed.
        sniffer.NewFrame += (_, e) => frames.Add(e);
        var run = sniffer.Run();
        // The lead bytes make the sniffer resynchronise before it finds Frame1.
        dongle.SendFrame([.. lead ?? [], .. Frame1], -60, 'T');
        dongle.SendFrame(Frame2, -75, 'C');
        var received = new[] { Next(frames, run), Next(frames, run) };
        await sniffer.StopDevice();
        return received;
    }

    [LinuxFact]
    public async Task RawSnifferPassesFramesOn()
    {
        using var dongle = new Dongle(DongleKind.Raw);
        using var sniffer = new RawSniffer(dongle.PortName, 115200);

        // The single 0x44 lead byte must be dropped, and Frame1 must be found after it.
        var f = await ReceiveTwoFrames(dongle, sniffer, [0x44]);

        Assert.Equal(Frame1, f[0].FrameBytes.ToArray());
        Assert.Equal(Frame2, f[1].FrameBytes.ToArray());
        // The raw dongle sends bare frames, so no RSSI, frame format or mode can be known.
        Assert.Null(f[1].Rssi);
        Assert.Equal(FrameFormat.Unknown, f[1].FrameFormat);
        Assert.Equal(MbusMode.Unknown, f[1].MbusMode);
    }

    [LinuxFact]
    public async Task LansenSnifferReceivesDongleFormat()
    {
        using var dongle = new Dongle(DongleKind.Lansen);
        using var sniffer = new LansenSniffer(dongle.PortName);

        var f = await ReceiveTwoFrames(dongle, sniffer);

        Assert.Equal(Frame1, f[0].FrameBytes.ToArray());
        Assert.Equal(-60, f[0].Rssi);
        Assert.Equal(Frame2, f[1].FrameBytes.ToArray());
        Assert.Equal(-75, f[1].Rssi);
        Assert.Equal(FrameFormat.Unknown, f[1].FrameFormat);
        Assert.Equal(MbusMode.Unknown, f[1].MbusMode);
    }

    [LinuxFact]
    public async Task LansenSnifferReportsModeAndOutputFormat()
    {
        using var dongle = new Dongle(DongleKind.Lansen);
        using var sniffer = new LansenSniffer(dongle.PortName);
        var states = new BlockingCollection<EventArgs>();
        sniffer.StateChanged += (_, e) => states.Add(e);
        var run = sniffer.Run();

        // The dongle answers each command by echoing the requested settings. The test waits for
        // each StateChanged event before sending the next command.
        sniffer.SetMode(RadioReceiverMode.ModeS);
        Assert.Equal(RadioReceiverMode.ModeS, Assert.IsType<RadioRecieverModeChangeEventArgs>(Next(states, run)).NewMode);
        sniffer.SetMode(RadioReceiverMode.ModeTC);
        Assert.Equal(RadioReceiverMode.ModeTC, Assert.IsType<RadioRecieverModeChangeEventArgs>(Next(states, run)).NewMode);
        sniffer.SetOuputFormat(LansenSerialOutputFormat.WithMbusInfo);
        Assert.Equal(LansenSerialOutputFormat.WithMbusInfo, Assert.IsType<LansenSerialOutputFormatChangeEventArgs>(Next(states, run)).NewFormat);
        Assert.Equal(LansenSerialOutputFormat.WithMbusInfo, sniffer.OutputFormat);
        await sniffer.StopDevice();
    }

    [LinuxFact]
    public async Task VireoReceivesFramesWithRssiAndMode()
    {
        using var dongle = new Dongle(DongleKind.Vireo);
        using var sniffer = new WeptechVireo(dongle.PortName);

        var f = await ReceiveTwoFrames(dongle, sniffer, [0x44, 0x01, 0x44]);

        // The Vireo frame keeps its three trailing bytes. −60 as a byte is 256 − 60 = 0xC4, and
        // the mode letters T and C map to T1 and C1.
        Assert.Equal([.. Frame1, 0xC4, (byte)'T', (byte)'O'], f[0].FrameBytes.ToArray());
        Assert.Equal(-60, f[0].Rssi);
        Assert.Equal(MbusMode.ModeT1, f[0].MbusMode);
        Assert.Equal(-75, f[1].Rssi);
        Assert.Equal(MbusMode.ModeC1, f[1].MbusMode);
        Assert.Equal(FrameFormat.Unknown, f[1].FrameFormat);
    }

    [Fact]
    public void HandlersFindFramesWithALengthOf0x44OrASharedFlag()
    {
        // A length byte of 0x44 = 68 plus 68 following bytes makes a 69-byte frame. This is the
        // same value as the C field, so a handler can mistake one for the other.
        byte[] frame = [0x44, 0x44, .. new byte[67]];
        var raw = new RawFrameHandler();
        raw.AddData([.. frame, .. Frame1]);
        Assert.Equal(frame, raw.GetNextFrame());
        var vireo = new VireoFrameHandler();
        vireo.AddData([.. frame, 0xC4, (byte)'T', (byte)'O']);
        // The Vireo frame carries its RSSI, mode and 'O' bytes as well: 69 + 3.
        Assert.Equal(69 + 3, vireo.GetNextFrame()?.Length);

        var hdlc = new SynchronousHDLCHandler();
        // One 0x7E both closes the first packet and opens the next. 7D 5E unstuffs to 0x5E ^ 0x20
        // = 0x7E.
        hdlc.AddData([0x7E, 1, 2, 0x7E, 3, 0x7D, 0x5E, 0x7E]);
        Assert.Equal([1, 2], hdlc.GetNextFrame());
        Assert.Equal([3, 0x7E], hdlc.GetNextFrame());
    }

    [LinuxFact]
    public async Task VireoUnknownCommandThrows()
    {
        using var dongle = new Dongle(DongleKind.Vireo, unknownCommand: true);
        using var sniffer = new WeptechVireo(dongle.PortName);

        // The error reply to the sniffer's start-up command has to surface as an exception from
        // Run.
        await Assert.ThrowsAsync<SnifferException>(sniffer.Run);
    }
}
