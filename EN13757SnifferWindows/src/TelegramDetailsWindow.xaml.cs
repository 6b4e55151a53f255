/*
 * Shows one received telegram in detail: its parsed fields, its raw bytes as hex, an optional
 * per-subpacket plot of frequency offset, SNR and RSSI, and, for MeterBus frames, XML and JSON
 * reports plus license-gated Markdown and validation-test tabs. The constructor fills everything
 * that depends only on the frame. The report tabs are filled later in OnSourceInitialized, where
 * generation errors are written into the XML and JSON boxes instead of being thrown.
 */
using System.Windows;
using DataConverters;
using EN13757SnifferWindows.Models;
using EN13757SnifferWindows.Services;
using LogicNP.CryptoLicensing;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace EN13757SnifferWindows;

/// <summary>
/// Interaction logic for TelegramDetailsWindow.xaml
/// </summary>
public partial class TelegramDetailsWindow : Window
{
    internal DataFrame Frame { get; }

    private readonly CryptoLicense _license;

    internal TelegramDetailsWindow(DataFrame dfe, CryptoLicense license)
    {
        Frame = dfe;
        InitializeComponent();

        _license = license;

        // WPF bindings format numbers and dates with the element's Language, which defaults to
        // en-US. Setting it to the current culture's tag makes bound values in this window use the
        // user's regional format.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(
            System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);

        // Null when the frame was not parsed, which leaves the grid empty.
        FieldsGrid.ItemsSource = Frame.Frame?.Fields;
        HexData.Text = Base.Encode16(Frame.GetRawFrame(), true);
        // The plot is built only when the telegram carries subpacket data; otherwise SubpackPlot
        // gets no model.
        if (Frame.Subpackets is { } sp)
        {
            var plotModel = new PlotModel();

            // The three value axes are stacked on one plot: RSSI in the bottom 40%, frequency
            // offset in the 40–60% band and SNR in the top 40%. Each series picks its band through
            // YAxisKey.
            plotModel.Axes.Add(new LinearAxis
            {
                Title = "Hz",
                Key = "frq",
                StartPosition = 0.4,
                EndPosition = 0.6
            });
            plotModel.Axes.Add(new LinearAxis
            {
                Title = "dB",
                Key = "snr",
                Position = AxisPosition.Right,
                StartPosition = 0.6,
                EndPosition = 1.0,
                Minimum = -5,
                Maximum = 40
            });
            plotModel.Axes.Add(new LinearAxis
            {
                Title = "dBm",
                Key = "rssi",
                Position = AxisPosition.Right,
                StartPosition = 0,
                EndPosition = 0.4,
                Minimum = -140,
                Maximum = 0
            });
            plotModel.Axes.Add(new LinearAxis
            {
                Title = "Subpacket",
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            });

            LineSeries frqSeries = new() { Title = "Frequency offset", YAxisKey = "frq" };
            LineSeries snrSeries = new() { Title = "SNR", YAxisKey = "snr" };
            LineSeries rssiSeries = new() { Title = "RSSI", YAxisKey = "rssi" };

            // Uses the shortest of the three lists so every index in the loop is valid for all of
            // them; e.g. 5 offsets, 4 SNRs and 6 RSSIs draw 4 subpackets.
            int count = new[] { sp.FrequencyOffsets.Count, sp.SNRs.Count, sp.RSSIs.Count }.Min();
            float value;

            for (int i = 0; i < count; i++)
            {
                value = sp.FrequencyOffsets[i];
                // Each frequency offset is drawn as a flat segment from i+0.2 to i+0.8. The NaN
                // point before it breaks the line, so segments of neighbouring subpackets are not
                // joined by slopes.
                frqSeries.Points.Add(new DataPoint(double.NaN, double.NaN));
                frqSeries.Points.Add(new DataPoint(i + 0.2f, value));
                frqSeries.Points.Add(new DataPoint(i + 0.8f, value));

                value = sp.SNRs[i];
                // SNR and RSSI get one point per subpacket at its centre, i+0.5, joined into
                // continuous lines.
                snrSeries.Points.Add(new DataPoint(i + 0.5, value));
                value = sp.RSSIs[i];
                rssiSeries.Points.Add(new DataPoint(i + 0.5, value));
            }
            // Adds a closing break after the last frequency segment as well.
            frqSeries.Points.Add(new DataPoint(double.NaN, double.NaN));

            // Ensure SNR drawn under RSSI and FO.
            plotModel.Series.Add(snrSeries);
            if (Frame.EqSNR is { } eqSnr)
            {
                // The equivalent SNR is drawn as a horizontal reference across the whole x range,
                // 0 to count, on the SNR axis.
                var eqSnrSeries = new LineSeries { Title = "eqSNR", YAxisKey = "snr" };
                eqSnrSeries.Points.Add(new DataPoint(0, eqSnr));
                eqSnrSeries.Points.Add(new DataPoint(count, eqSnr));

                plotModel.Series.Add(eqSnrSeries);
            }
            plotModel.Series.Add(frqSeries);
            plotModel.Series.Add(rssiSeries);

            Legend legend1 = new()
            {
                LegendOrientation = LegendOrientation.Horizontal,
                LegendPlacement = LegendPlacement.Outside,
                LegendPosition = LegendPosition.BottomLeft
            };
            plotModel.Legends.Add(legend1);

            SubpackPlot.Model = plotModel;
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Reports exist only for MeterBus frames; other frame types leave the XML and JSON boxes
        // untouched.
        if (Frame.Frame is MeterBus.Frame mbf)
        {
            try
            {
                var builder = ReportBuilderFactory.ReportBuilderFor(Frame);
                XmlTextBox.Text = builder.Xml;
                JsonTextBox.Text = builder.Json;

                // The Markdown report and the validation test are filled only when the
                // ValidationTest license feature is present. Their tabs are made visible only
                // here, so without the feature they keep the visibility set elsewhere.
                if (_license.IsFeaturePresent(LicenseFeatures.ValidationTest, addToConfig: false))
                {
                    MarkdownTextBox.Text = builder.MarkdownReport;
                    MarkdownTab.Visibility = Visibility.Visible;
                    ValidationTestTextBox.Text = MeterBus.TestBuilder.BuildValidationTest(mbf, Frame.RawFormat, Frame.GetRawFrame(), Frame.Timestamp);
                    ValidationTestTab.Visibility = Visibility.Visible;
                }
            }
            catch (Exception err)
            {
                // Any failure in report building lands here, including one in the licensed part.
                // The error text replaces both boxes, and a tab that was already made visible
                // stays visible.
                XmlTextBox.Text = "Error generating xml: " + err.Message;
                JsonTextBox.Text = "Error generating json: " + err.Message;
            }
        }
    }
}
