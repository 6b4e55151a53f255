using System.ComponentModel;

namespace EN13757SnifferWindows.Models;

/// <summary>
/// A meter from the loaded meter list or one heard on air. The radio fields give the address of a
/// radio module that sends on behalf of the meter.
/// </summary>
public class Meter : INotifyPropertyChanged
{
    private string _notes = "";
    private bool _required;
    private DataFrame? _latestFrame;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Manufacturer { get; set; } = "";
    public int Serial { get; set; }
    public string? RadioManufacturer { get; set; }
    public int? RadioSerial { get; set; }

    public string Notes
    {
        get => _notes;
        set
        {
            _notes = value;
            OnPropertyChanged(nameof(Notes));
        }
    }

    public bool Required
    {
        get => _required;
        set
        {
            _required = value;
            OnPropertyChanged(nameof(Required));
        }
    }

    public DataFrame? LatestFrame
    {
        get => _latestFrame;
        set
        {
            _latestFrame = value;
            OnPropertyChanged(nameof(LatestFrame));
            OnPropertyChanged(nameof(HasFrames));
            OnPropertyChanged(nameof(Decoded));
        }
    }

    public bool HasFrames => LatestFrame is not null;

    public bool Decoded => LatestFrame?.Frame?.Decoded == true;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
