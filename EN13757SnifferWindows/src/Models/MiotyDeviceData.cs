using System.ComponentModel;

namespace EN13757SnifferWindows.Models;

/// <summary>
/// A mioty device of the key store with its keys in plain text. Missing keys are empty.
/// </summary>
public class MiotyDeviceData : INotifyPropertyChanged
{
    private bool _decoded;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Null for a device that is not stored yet.
    /// </summary>
    public int? Id { get; set; }
    public string ShortAddress { get; set; } = "";
    /// <summary>
    /// The EUI, 16 hex digits.
    /// </summary>
    public string LongAddress { get; set; } = "";
    public string? TypeEUI { get; set; }
    public ReadOnlyMemory<byte> NetworkKey { get; set; }
    public ReadOnlyMemory<byte> ApplicationKey { get; set; }

    /// <summary>
    /// True once a frame of this device was decrypted.
    /// </summary>
    public bool Decoded
    {
        get => _decoded;
        set
        {
            _decoded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Decoded)));
        }
    }
}
