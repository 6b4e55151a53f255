using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MeterBus.Fields;

/// <summary>
/// A handler for manufacturer specific data blocks; returning false lets the default decoder handle
/// the block.
/// </summary>
internal interface IManufacturerHandlerBase
{
    /// <summary>
    /// Parse manufacturer specific 0x0F and 0x1F blocks into a standardized list of VIBHubs
    /// </summary>
    /// <param name="frame"></param>
    /// <param name="data"></param>
    /// <returns>
    /// true if the block was handled,
    /// false if the block should be handled with the default data field decoder.
    /// </returns>
    bool HandleMDHData(Frame frame, ReadOnlySpan<byte> data);

    /// <summary>
    /// Which manufacturers should use this handler instead of the default data block decoder
    /// </summary>
    /// <returns></returns>
    IEnumerable<string> ManufacturersToHandle();
}
