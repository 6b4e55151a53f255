/*
 * Hand-entry dialog bound to itself: a timestamp edited as separate date and time fields, plus
 * frame text and its data type. The button sets DialogResult true before the caller reads these.
 */
using System;
using System.Linq;
using System.Windows;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for ManualFrameEntry.xaml
    /// </summary>
    public partial class ManualFrameEntry : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public DateTime TimeStamp { get; set; }

        public DateTime TSDate
        {
            get => TimeStamp.Date;
            // Keeps the time of day: with 10:30 stored, choosing another date gives that date at
            // 10:30.
            set => TimeStamp = value.Add(TimeStamp.TimeOfDay);
        }
        public string TSTime
        {
            get => TimeStamp.TimeOfDay.ToString();
            set
            {
                // A bare time like 14:05 keeps the date; a full date-time replaces both, so the
                // date field is refreshed. Unparseable text changes nothing.
                if (TimeSpan.TryParse(value, out TimeSpan timeOfDay))
                    TimeStamp = TimeStamp.Date.Add(timeOfDay);
                else if (DateTime.TryParse(value, out DateTime newTimeStamp))
                {
                    TimeStamp = newTimeStamp;
                    OnPropertyChanged(nameof(TSDate)); // Notify UI of change
                }
            }
        }
        public bool IsHex { get; set; } = true;
        public bool IsBase64 { get; set; }
        public string FrameData { get; set; }
        public FrameDataType DataType { get; set; }
        public ManualFrameEntry()
        {
            InitializeComponent();
            EntryType.ItemsSource = Enum.GetValues(typeof(FrameDataType)).Cast<FrameDataType>();
            // TimeStamp begins at midnight, so this gives today at 00:00.
            TSDate = DateTime.Today;
            DataContext = this;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
