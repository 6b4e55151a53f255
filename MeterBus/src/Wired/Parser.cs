using System;
using MeterBus.Exceptions;
using MilaTix.PayloadPluginBase.DataTypes;

namespace MeterBus.Wired;

/// <summary>
/// EN 13757-2 wired M-Bus frames: long frames go on to the application layer parser, short
/// frames and the single character acknowledge carry only a C-field.
/// </summary>
public static class Parser
{
    public static Frame Parse(ReadOnlySpan<byte> data, DateTime timestamp)
    {
        if (data.Length == 0)
            throw new UnfinishedFrameException("Not enough data for wired frame");
        var frame = new Frame { Timestamp = timestamp };
        switch (data[0])
        {
            case 0xE5:
                frame.Control = FrameType.Ack;
                break;
            case 0x10:
                // 10 C A CS 16
                if (data.Length < 5)
                    throw new UnfinishedFrameException("Not enough data for short frame");
                frame.Control = Frame.ToFrameType(data[1]);
                if (data[3] != (byte)(data[1] + data[2]) || data[4] != 0x16)
                    frame.ErrorList.Add(new BadCrcException("Bad checksum or stop byte in short frame"));
                break;
            case 0x68:
                // 68 L L 68 C A CI ... CS 16, L counting C through the last data byte
                if (data.Length < 4 || data.Length < data[1] + 6)
                    throw new UnfinishedFrameException("Not enough data for long frame");
                int length = data[1];
                byte cs = 0;
                foreach (byte b in data.Slice(4, length))
                    cs += b;
                if (data[2] != length || data[3] != 0x68 || data[4 + length] != cs || data[5 + length] != 0x16)
                {
                    frame.ErrorList.Add(new BadCrcException("Bad start, checksum or stop byte in long frame"));
                    break;
                }
                frame.Control = Frame.ToFrameType(data[4]);
                try
                {
                    new APL.Parser(frame).Parse(data.Slice(6, Math.Max(0, length - 2)));
                }
                catch (BaseFatalException e)
                {
                    frame.ErrorList.Add(e);
                }
                break;
            default:
                frame.ErrorList.Add(new BadCrcException("Bad start byte"));
                break;
        }
        return frame;
    }
}
