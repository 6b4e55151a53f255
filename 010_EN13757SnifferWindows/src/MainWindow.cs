using com.milesight.fm.parser;
using DataConverters;
using MilaTix.DefaultPlugins.Payload;
using MilaTix.Mioty;
using MilaTix.Mioty.Exceptions;
using MilaTix.PayloadPluginBase;
using MilaTix.PayloadPluginBase.DataTypes;
using DlmsNetwork;
using EN13757GUI;
using EN13757GUI.Models;
using KeyFiles.Interactive.Abstraction;
using KeyFiles.Types;
using KeyFiles.Types.Keys;
using MeterBus.Exporters;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Formatter;
using Newtonsoft.Json;
using PayloadCollector.Apps;
using PayloadCollector.Exporters;
using PayloadCollector.Models.Plugins;
using PayloadCollector.Models.Settings;
using PayloadCollector.Support;
using PayloadCollector.Support.Exceptions;
using PayloadCollector.Windows;
using PayloadCollectorQt.Controls;
using PayloadCollectorQt.Dialogs;
using PayloadCollectorQt.IR;
using PayloadCollectorQt.Models;
using PayloadCollectorQt.Models.IR;
using PayloadCollectorQt.Models.Licensing;
using PayloadCollectorQt.Models.SigfoxCloud;
using PayloadCollectorQt.Models.ThingPark;
using PayloadCollectorQt.Mvvm;
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using FrameAnalysing = MilaTix.PayloadPluginBase.DataTypes.FrameAnalysing;
using LTOHSSVK = PayloadCollectorQt.Models.LTOHSSVK;
using LTOHSSK = PayloadCollectorQt.Models.LTOHSSK;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataGrid = System.Windows.Controls.DataGrid;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;
using MilaTix.Unb;
using Microsoft.Win32;
using ModemParameterType = MilaTix.Unb.ModemParameterType;
using System.Windows.Controls;

namespace EN13757SnifferWindows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Handles a frame typed in by hand: decodes the text, picks the frame format and hands the
        /// bytes to AddFrame.
        /// </summary>
        private async void NewButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ManualFrameEntry();
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    byte[] data;
                    // The dialog's IsHex flag decides the decoder. Malformed hex or Base64 throws,
                    // and the catch below reports it.
                    if (dialog.IsHex)
                        data = Base.Decode16(dialog.FrameData);
                    else
                        data = Convert.FromBase64String(dialog.FrameData);

                    var dataType = dialog.DataType;
                    // Guess mode checks for the "MIOTYP01" tag in the first eight bytes and, if
                    // found, treats the input as a mioty frame. The range data[..8] throws when
                    // fewer than eight bytes were entered, and that error also ends in the message
                    // box.
                    if (dataType == FrameDataType.WirelessGuessFormat
                        && System.Text.Encoding.ASCII.GetString(data[..8]) == "MIOTYP01")
                        dataType = FrameDataType.MiotyPLMLI;

                    switch (dataType)
                    {
                        case FrameDataType.MiotyPLMLI:
                            // A null result adds nothing and shows no message, so an unparsable
                            // mioty frame is silently dropped.
                            var frame = PLMLIHandling.Parse(data);
                            if (frame != null)
                            {
                                var frameData = frame.Payload;
                                var fFormat = frame.FrameFormat;
                                // The receiver's timestamp takes precedence, and the dialog time
                                // is used only when the frame has none. RSSI is rounded to the
                                // nearest int, so -87.6 becomes -88.
                                await AddFrame(frame.ReceptionTime ?? dialog.TimeStamp,
                                    frameData,
                                    frame.RSSI is null ? null : (int)Math.Round((double)frame.RSSI),
                                    null, 
                                    null, 
                                    null, 
                                    fFormat, 
                                    MbusMode.Unknown, 
                                    fFormat);
                            }

                            break;
                        case FrameDataType.WirelessGuessFormat:
                            // No format is passed here, so AddFrame must work out the framing
                            // itself.
                            await AddFrame(dialog.TimeStamp, data, null, null);
                            break;
                        case FrameDataType.WirelessNoCrc:
                            // For an explicitly chosen format, the same FrameFormat is passed in
                            // both format slots, and the M-Bus mode stays Unknown.
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.WirelessNoCrc, MbusMode.Unknown, FrameFormat.WirelessNoCrc);
                            break;
                        case FrameDataType.WirelessFormatA:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.WirelessFormatA, MbusMode.Unknown, FrameFormat.WirelessFormatA);
                            break;
                        case FrameDataType.WirelessFormatB:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.WirelessFormatB, MbusMode.Unknown, FrameFormat.WirelessFormatB);
                            break;
                        case FrameDataType.WirelessFormatC:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.WirelessFormatC, MbusMode.Unknown, FrameFormat.WirelessFormatC);
                            break;
                        case FrameDataType.Wired:
                            await AddFrame(dialog.TimeStamp, data, null, null, null, null, FrameFormat.Wired, MbusMode.Unknown, FrameFormat.Wired);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Catches decode, range and parse failures alike and shows only the message,
                    // so the user can correct the input and try again.
                    MessageBox.Show(ex.Message, "Error parsing data");
                }
            }
        }
    }
}
