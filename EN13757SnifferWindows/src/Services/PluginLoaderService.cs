namespace EN13757SnifferWindows.Services;

/// <summary>
/// Payload plugin loading, registered under licence features 3 and 4. It has no members yet.
/// </summary>
internal sealed class PluginLoaderService
{
}
