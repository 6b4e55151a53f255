namespace EN13757SnifferWindows.Models;

/// <summary>
/// Message format of an MQTT source; the names are the values stored in the registry.
/// </summary>
public enum MessageParser
{
    None,
    Lansen,
    Lobaro,
    WebTech
}
