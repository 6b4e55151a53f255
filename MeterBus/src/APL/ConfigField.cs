namespace MeterBus.APL;

/// <summary>
/// EN 13757-3 section 7
/// Content of message
/// </summary>
public enum ContentOfMessage
{
    MeterStandardData = 0,
    MeterStaticMessage = 2,
    PartnerStandardCommandMessage = 4
}

/// <summary>
/// EN 13757-3 section 7
/// Key drivation algorithm
/// </summary>
public enum KeyDerivation
{
    PersistentKey = 0,
    FunctionA = 1
}
