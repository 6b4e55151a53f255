namespace EN13757SnifferWindows;

/// <summary>
/// Feature numbers of the licence issuer's table.
/// </summary>
public static class LicenseFeatures
{
    public const int MiotySupport = 6;
    public const int ValidationTest = 7;
}
