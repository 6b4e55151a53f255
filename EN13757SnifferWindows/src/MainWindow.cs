/*
 * Takes a frame typed in by hand and passes it to AddFrame. NewButton_Click shows
 * ManualFrameEntry, decodes the text as hex or Base64, and treats guessed-format input that starts
 * with MIOTYP01 as mioty PLMLI. PLMLI data is parsed and its payload, signal values and format are
 * forwarded; other data is forwarded raw, tagged with the chosen format. Any exception from
 * decoding or parsing is reported in a message box.
 */
using DataConverters;
using MilaTix.Mioty;
using MilaTix.PayloadPluginBase.DataTypes;
using System;
using System.ComponentModel;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal partial class MainWindow : Window, INotifyPropertyChanged
    {
        private async void NewButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManualFrameEntry();
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog does
            // nothing.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    byte[] data;
                    if (dialog.IsHex)
                        data = Base.Decode16(dialog.FrameData);
                    else
                        data = Convert.FromBase64String(dialog.FrameData);

                    var dataType = dialog.DataType;
                    // Only guess mode checks for the marker. Data shorter than eight bytes makes
                    // the slice throw, which the catch reports.
                    if (dataType == FrameDataType.WirelessGuessFormat
                        && System.Text.Encoding.ASCII.GetString(data[..8]) == "MIOTYP01")
                        dataType = FrameDataType.MiotyPLMLI;

                    switch (dataType)
                    {
                        case FrameDataType.MiotyPLMLI:
                            var frame = PLMLIHandling.Parse(data);
                            // A null parse result adds nothing and shows no error.
                            if (frame != null)
                            {
                                var frameData = frame.Payload;
                                var fFormat = frame.FrameFormat;
                                // The frame's own reception time is used before the dialog
                                // timestamp. RSSI is rounded with Math.Round's default to-even
                                // rule, so -86.5 becomes -86 and -87.5 becomes -88.
                                await AddFrame(frame.ReceptionTime ?? dialog.TimeStamp,
                                    frameData,
                                    frame.RSSI is null ? null : (int)Math.Round((double)frame.RSSI),
                                    frame.SNR, 
                                    null, 
                                    null, 
                                    fFormat, 
                                    frame.MbusMode, 
                                    fFormat);
                            }

                            break;
                        case FrameDataType.WirelessGuessFormat:
                            // No format or mode is passed here, unlike the fixed-format cases
                            // below, which pair their format with MbusMode.Unknown.
                            await AddFrame(dialog.TimeStamp, data, null, null);
                            break;
                        case FrameDataType.WirelessNoCrc:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.NoCRC, MbusMode.Unknown, FrameFormat.NoCRC);
                            break;
                        case FrameDataType.WirelessFormatA:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.FormatA, MbusMode.Unknown, FrameFormat.FormatA);
                            break;
                        case FrameDataType.WirelessFormatB:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.FormatB, MbusMode.Unknown, FrameFormat.FormatB);
                            break;
                        case FrameDataType.WirelessFormatC:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.FormatC, MbusMode.Unknown, FrameFormat.FormatC);
                            break;
                        case FrameDataType.Wired:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.Wired, MbusMode.Unknown, FrameFormat.Wired);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error parsing data");
                }
            }
        }
    }
}
