using System;
using DataConverters;
using MeterBus.Exceptions;

namespace MeterBus.Wireless;

/// <summary>
/// EN 13757-4 link layer: removes the frame format's CRCs, reads the link header and hands the
/// rest, from the CI on, to the application layer parser.
/// </summary>
public static class Parser
{
    /// <summary>
    /// L C M(2) ID(4) V T CI ..., without CRCs.
    /// </summary>
    public static Frame ParseNoCRC(ReadOnlySpan<byte> data, DateTime timestamp)
    {
        return ParseLinkLayer(data.ToArray(), timestamp, true);
    }

    /// <summary>
    /// Format A: a 10 byte first block, then blocks of 16 data bytes, each followed by its CRC;
    /// L counts the data bytes only.
    /// </summary>
    public static Frame ParseFrameA(ReadOnlySpan<byte> data, DateTime timestamp)
    {
        if (data.Length == 0)
            throw new UnfinishedFrameException("Not enough data for link layer");
        var telegram = new byte[data[0] + 1];
        bool crcOk = true;
        int src = 0;
        for (int dst = 0, block = 10; dst < telegram.Length; block = 16)
        {
            int n = Math.Min(block, telegram.Length - dst);
            crcOk &= CheckBlock(data, src, n);
            data.Slice(src, n).CopyTo(telegram.AsSpan(dst));
            src += n + 2;
            dst += n;
        }
        return ParseLinkLayer(telegram, timestamp, crcOk);
    }

    /// <summary>
    /// Format B: L counts the CRCs; one CRC ends the first 128 bytes, a third block has its own.
    /// </summary>
    public static Frame ParseFrameB(ReadOnlySpan<byte> data, DateTime timestamp)
    {
        // The link header and one CRC need L = 11 at least.
        if (data.Length == 0 || data[0] < 11)
            throw new UnfinishedFrameException("Not enough data for link layer");
        int length = data[0] + 1;
        int first = Math.Min(length, 128) - 2;
        bool crcOk = CheckBlock(data, 0, first);
        byte[] telegram = data.Slice(0, first).ToArray();
        if (length > 128)
        {
            crcOk &= CheckBlock(data, 128, length - 130);
            telegram = [.. telegram, .. data.Slice(128, length - 130)];
        }
        telegram[0] = (byte)(telegram.Length - 1);
        return ParseLinkLayer(telegram, timestamp, crcOk);
    }

    /// <summary>
    /// Format C: a CRC Mode C over the whole telegram in the last four bytes (big endian).
    /// </summary>
    public static Frame ParseFrameC(ReadOnlySpan<byte> data, DateTime timestamp)
    {
        if (data.Length < 4)
            throw new UnfinishedFrameException("Not enough data for link layer");
        var body = data.Slice(0, data.Length - 4);
        bool crcOk = CRCModeC.Calculate(body) == System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(data.Length - 4));
        return ParseLinkLayer(body.ToArray(), timestamp, crcOk);
    }

    private static bool CheckBlock(ReadOnlySpan<byte> data, int start, int length)
    {
        if (data.Length < start + length + 2)
            throw new UnfinishedFrameException("Not enough data for link layer block");
        return CRC13757.Calculate(data.Slice(start, length)) == ((data[start + length] << 8) | data[start + length + 1]);
    }

    private static Frame ParseLinkLayer(byte[] telegram, DateTime timestamp, bool crcOk)
    {
        if (telegram.Length < 10)
            throw new UnfinishedFrameException("Not enough data for link layer");
        var frame = new Frame { Timestamp = timestamp, Control = Frame.ToFrameType(telegram[1]) };
        frame.ManufacturerCode = telegram[2] | (telegram[3] << 8);
        frame.Manufacturer = DataDecoders.DecodeManufacturer(frame.ManufacturerCode);
        try
        {
            frame.SetSerialFromBytes(telegram.AsSpan(4, 6));
        }
        catch (BcdDecodeException)
        {
            frame.SetSerialFromBytes(telegram.AsSpan(4, 4));
        }
        frame.Version = telegram[8];
        frame.Device = telegram[9];
        frame.LinkTelegram = telegram;
        if (!crcOk)
        {
            frame.ErrorList.Add(new BadCrcException("Failed CRC check for link layer"));
            return frame;
        }
        // The header stays readable when the application layer is rejected.
        try
        {
            new APL.Parser(frame).Parse(telegram.AsSpan(10));
        }
        catch (BaseFatalException e)
        {
            frame.ErrorList.Add(e);
        }
        return frame;
    }
}
