/*
 * Turns the manufacturer code, device type and version of a received frame, and for some makers
 * its control information or radio field, into a readable description stored on the frame.
 * DetectDevice switches on the manufacturer code. Some branches write a full model string. Others
 * build "model - type" by pairing a model name with the generic type name from
 * StandardDescriptions. That helper maps device type numbers 0 to 255 to generic names and returns
 * "Unknown" for null or any other value. A last step fills in the generic name only when the
 * description is still null.
 */
using MeterBus;

namespace BasicAnalytics;

/// <summary>
/// Rule-based device description resolver for incoming wM-Bus frames.
///
/// Usage — call once per received frame, after Frame is populated:
///
///     DeviceDescriptionAnalyzer.DetectDevice(frame);
/// </summary>
public static class DeviceDescriptionAnalyzer
{
    // ── Public entry point ────────────────────────────────────────────────────

    /// <summary>
    /// Inspects the frame’s manufacturer, device type and version fields and
    /// writes a human-readable description into <see cref="Frame.DeviceDescription"/>.
    /// </summary>
    public static void DetectDevice(Frame frame)
    {
        // Rejects a null frame with ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(frame);

        // Holds a model name for the branches that prefix it to the generic type name; it stays
        // null when the version has no entry, and then only the generic name is written.
        string? specific = null;

        switch (frame.Manufacturer)
        {
            // GAV names only device type 2 with versions 0 to 2; any other GAV frame is left for
            // the fallback at the end of the method.
            case "GAV":
                if (frame.Device == 2)
                {
                    switch (frame.Version)
                    {
                        case 0: frame.DeviceDescription = "EM24DINAV23 - 3 phases direct"; break;
                        case 1: frame.DeviceDescription = "EM24DINAV53 - 3 phases CT"; break;
                        case 2: frame.DeviceDescription = "EM24DINAV21 - Singlephase"; break;
                    }
                }
                break;

            // Case labels are tried in order, so this guarded KAM case must stay above the plain
            // KAM label. A KAM frame with device 2 never reaches the MultiCal table below. For
            // example, device 2 with version 13 matches none of these versions, so the fallback
            // writes "Electricity meter", not "MultiCal 402".
            case "KAM" when frame.Device == 2:
                switch (frame.Version)
                {
                    case 0x30: frame.DeviceDescription = "OmniPower electricity meter"; break;
                    case 0x31: frame.DeviceDescription = "EM24 - AV2 1X W1 I Direct singlephase internal antenna"; break;
                    case 0x32: frame.DeviceDescription = "EM24 - AV2 1X W1 E Direct singlephase external antenna"; break;
                    case 0x33: frame.DeviceDescription = "EM24 - AV2 3X W1 I Direct 3 phases internal antenna"; break;
                    case 0x34: frame.DeviceDescription = "EM24 - AV2 3X W1 E Direct 3 phases external antenna"; break;
                    case 0x35: frame.DeviceDescription = "EM24 - AV5 3X W1 I CT meter 3 phases internal antenna"; break;
                    case 0x36: frame.DeviceDescription = "EM24 - AV5 3X W1 E CT meter 3 phases external antenna"; break;
                }
                break;

            case "KAM":
            case "KAW":
                // KAM frames whose device type is not 2 share this version table with KAW. For
                // example, version 48 with device 4 gives "MultiCal 302 - Heat meter, volume at
                // return".
                specific = frame.Version switch
                {
                    13 or 25 => "MultiCal 402",
                    14 or 26 => "MultiCal 601",
                    23 or 27 => "MultiCal 21",
                    48 => "MultiCal 302",
                    28 => "MultiCal 602",
                    29 or 49 => "flowIQ 3100 series",
                    50 => "MultiCal 801",
                    51 => "MultiCal 62",
                    52 => "MultiCal 403",
                    53 => "MultiCal 603",
                    54 => "flowIQ 2200 series",
                    55 => "flowIQ 3200 series",
                    56 => "KWM2200",
                    57 => "MultiCal 803",
                    58 => "KWM2210",
                    59 => "KWM2170",
                    60 => "KWMxxxx series",
                    61 => "MultiCal 603M",
                    62 => "MultiCal 803M",
                    63 => "KWM2220/KWM3220",
                    64 => "MultiCal 303",
                    65 => "MultiCal 603 remote display",
                    66 => "KWM2230/KWM3230",
                    _ => null
                };
                // This branch assigns in every case, even when the version is unknown, so it
                // replaces any description the frame carried before the call.
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            // Versions 99 and 118 both map to the same "Hydrus 2.0" name, while 112 gives plain
            // "Hydrus".
            case "DME":
                specific = frame.Version switch
                {
                    64 => "Sharky 775",
                    65 => "Sharky 774",
                    99 => "Hydrus 2.0",
                    112 => "Hydrus",
                    118 => "Hydrus 2.0",
                    _ => null
                };
                // Like the other combining branches, this uses " - " between the model and the
                // generic type name, and the generic name alone when no model matched.
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            case "REL":
                // Only version 80 has a model name; any other REL version gets the generic type
                // name alone.
                if (frame.Version == 80) specific = "PadPuls M2W";
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            case "SON":
                // Only version 70 is named; SON frames still always get at least the generic type
                // name here.
                if (frame.Version == 70) specific = "Supercal 5";
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            case "IMT":
                // Only version 16 is named; other IMT versions fall back to the generic type name
                // from this branch.
                if (frame.Version == 16) specific = "TOPAS sonic";
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            case "LUG":
                // The four versions are not contiguous; any other LUG version yields just the
                // generic type name.
                specific = frame.Version switch
                {
                    4 => "ULTRAHEAT T550",
                    7 => "ULTRAHEAT T230",
                    10 => "ULTRAHEAT T330",
                    20 => "ULTRAHEAT T450",
                    _ => null
                };
                frame.DeviceDescription = specific is null
                    ? StandardDescriptions(frame.Device)
                    : specific + " - " + StandardDescriptions(frame.Device);
                break;

            // Only version 0 is handled, and it is joined with a single space instead of " - ".
            // For example, device 2 gives "E220 Electricity meter", while other versions reach the
            // final fallback.
            case "LGZ":
                if (frame.Version == 0)
                    frame.DeviceDescription = "E220 " + StandardDescriptions(frame.Device);
                break;

            case "TCH":
                // Applies only when the upper nibble of the control information is 0xA, and then
                // looks up the device field shifted right by four bits. For example, device 0x43
                // gives 4, "Heat meter, volume at return". With any other control information, the
                // fallback uses the unshifted value: 67 falls in the 64 to 254 range, "Reserved".
                if ((frame.ControlInformation & 0xF0) == 0xA0)
                    frame.DeviceDescription = StandardDescriptions(frame.Device >> 4);
                break;

            case "LAS":
                // LAS descriptions are complete model strings with no generic suffix. Only the
                // listed device and version pairs are named; every other pair is left to the
                // fallback.
                switch (frame.Device)
                {
                    case 50:
                        switch (frame.Version)
                        {
                            case 10: frame.DeviceDescription = "LAN-WMBUS version 10 repeater"; break;
                            case 11: frame.DeviceDescription = "LAN-WMBUS version 11 repeater"; break;
                        }
                        break;
                    case 30:
                        switch (frame.Version)
                        {
                            // Versions 7, 8 and 11 share one label, so all three get the same leak
                            // detector name.
                            case 7:
                            case 8:
                            case 11: frame.DeviceDescription = "LAN-WMBUS-G2-LDS Leak detector"; break;
                            case 50: frame.DeviceDescription = "LAN-WMBUS-G2-LDS-24 Leak detector"; break;
                        }
                        break;
                    case 29:
                        if (frame.Version == 7) frame.DeviceDescription = "LAN-WMBUS-M2 Door/Window monitor";
                        break;
                    case 27:
                        // Device 27 has the most version entries; a version not listed leaves the
                        // description untouched, so the fallback gives "Room sensor".
                        switch (frame.Version)
                        {
                            case 4: frame.DeviceDescription = "LAN-WMBUS-G-TH-P "; break;
                            case 7:
                                frame.DeviceDescription = "LAN-WMBUS-G2-TH Temperature/humidity sensor"; break;
                            case 20:
                                frame.DeviceDescription = "LAN-WMBUS-G2-T Temperature sensor"; break;
                            case 30:
                                frame.DeviceDescription = "LAN-WMBUS-G2-EXT Outdoor temperature sensor"; break;
                            case 35:
                                frame.DeviceDescription = "LAN-WMBUS-G2-EXT-24 External probe temperature sensor"; break;
                            case 40:
                                frame.DeviceDescription = "LAN-WMBUS-G2-TH-24 Room sensor"; break;
                            case 60:
                                frame.DeviceDescription = "LAN-WMBUS-O-TH Room sensor"; break;
                            case 65:
                                frame.DeviceDescription = "LAN-WMBUS-O-T Temperature sensor"; break;
                            case 70:
                                frame.DeviceDescription = "LAN-WMBUS-O-T-F Temperature sensor"; break;
                            case 75:
                                frame.DeviceDescription = "LAN-WMBUS-O-EXT Outdoor temperature sensor"; break;
                        }
                        break;
                    case 42:
                        if (frame.Version == 3)
                            frame.DeviceDescription = "LAN-WMBUS-E-CO2 Carbon dioxide sensor";
                        break;
                    case 43:
                        if (frame.Version == 1)
                            frame.DeviceDescription = "LAN-WMBUS-E-VOC Volatile Organic Compounds sensor";
                        break;
                    // Device type 0 is only named for version 20; other versions end up as "Other"
                    // through the fallback.
                    case 0:
                        if (frame.Version == 20)
                            frame.DeviceDescription = "LAN-WMBUS-G2-P Pulse counter";
                        break;
                }
                break;

            case "ELV":
                // The electricity meter name is given only when the frame has no Radio value and
                // the device type is 2.
                if (frame.Device == 2 && frame.Radio is null)
                    switch (frame.Version)
                    {
                        // The relational pattern matches versions 1 through 9; versions 0 and 10
                        // or more are excluded.
                        case > 0 and < 10: frame.DeviceDescription = "E350 Electricity meter with CMi1020"; break;
                    }
                break;

            case "BMT":
                // Both the device type and the version must match exactly; otherwise the fallback
                // gives the generic name, such as "Room sensor" for type 27.
                if (frame.Device == 27 && frame.Version == 16)
                    frame.DeviceDescription = "RFM-AMB Room sensor";
                break;

            case "ZRI":
                // Only version 136 is named; the model is prefixed with " - " like the combining
                // branches above.
                if (frame.Version == 136)
                    frame.DeviceDescription = "Zelsius C5 - " + StandardDescriptions(frame.Device);
                break;
        }
        // Writes the generic type name only when the description is still null, whether because no
        // branch matched or because a branch skipped its version. A description that was already
        // set before the call and was not overwritten by any branch is kept as it is. Since
        // StandardDescriptions never returns null, the description is non-null after this line.
        frame.DeviceDescription ??= StandardDescriptions(frame.Device);
    }
    // ── Private helpers ───────────────────────────────────────────────────────

    private static string StandardDescriptions(int? device) => device switch
    {
        0 => "Other",
        1 => "Oil meter",
        2 => "Electricity meter",
        3 => "Gas meter",
        4 => "Heat meter, volume at return",
        5 => "Steam meter",
        6 => "Warm water meter",
        7 => "Water meter",
        8 => "Heat cost allocator",
        9 => "Compressed air",
        10 => "Cooling meter, volume at return",
        11 => "Cooling meter, volume at flow",
        12 => "Heat meter, volume at flow",
        13 => "Combined heat/cooling",
        14 => "Bus/system component",
        15 => "Unknown device type",
        16 => "Irrigation water meter",
        17 => "Water data logger",
        18 => "Gas data logger",
        19 => "Gas converter",
        20 => "Calorific value",
        21 => "Hot water meter",
        22 => "Cold water meter",
        23 => "Dual register (hot/cold) water meter",
        24 => "Pressure meter",
        25 => "A/D converter",
        26 => "Smoke detector",
        27 => "Room sensor",
        28 => "Gas detector",
        29 => "Reserved for sensors",
        30 => "Reserved for sensors",
        31 => "Reserved for sensors",
        32 => "Breaker (electricity)",
        33 => "Valve (gas or water)",
        34 => "Reserved for switching devices",
        35 => "Reserved for switching devices",
        36 => "Reserved for switching devices",
        37 => "Customer unit (display device)",
        38 => "Reserved for customer units",
        39 => "Reserved for customer units",
        40 => "Waste water meter",
        41 => "Garbage",
        42 => "Reserved for carbon dioxide",
        >= 43 and <= 47 => "Reserved for environmental meter",
        48 => "Service tool",
        49 => "Communication controller (Gateway)",
        50 => "Unidirectional repeater",
        51 => "Bidirectional repeater",
        52 => "Reserved for system devices",
        53 => "Reserved for system devices",
        54 => "Radio converter (system side)",
        55 => "Radio converter (meter side)",
        56 => "Bus converter (meter side)",
        >= 57 and <= 63 => "Reserved for system devices",
        >= 64 and <= 254 => "Reserved",
        255 => "Wildcard",
        _ => "Unknown"
    };
}
