/*
 * Exports captured frames as semicolon-separated CSV readings, loads a meter list from CSV, and
 * opens a window listing the stored keys. Both file commands share the Meters collection: loading
 * a meter list marks its meters as Required, and export then keeps only frames from those meters.
 * Export filters the frames, expands each frame into measurement telegrams, sorts them and writes
 * them in grouped or raw layout. Loading merges rows into Meters by manufacturer and serial. CSV
 * and file errors are reported in message boxes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BasicAnalytics;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using EN13757SnifferWindows.Models;
using Microsoft.Win32;

namespace EN13757SnifferWindows {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    partial class MainWindow : Window, INotifyPropertyChanged {

        /// <summary>
        /// The command parameter selects the export layout and must be "grouped" or "raw".
        /// </summary>
        void ExportReadings_Executed(object sender, ExecutedRoutedEventArgs e) {
            // Evaluation licenses stop here, before any dialog opens.
            if (_license.IsEvaluationLicense()) {
                MessageBox.Show("You can only save data with a valid license");
                return;
            }

            // Any other parameter, including null, throws here outside the try block, so the
            // exception reaches the caller rather than a message box.
            string title = (e.Parameter as string) switch {
                "grouped" => "Save basic readings file",
                "raw"     => "Save complete readings file",
                _         => throw new NotImplementedException("Readings export type"),
            };

            var dialog = new Microsoft.Win32.SaveFileDialog {
                    Filter = "Semicolon separated CSV |*.csv",
                    Title = title,
            };

            if (dialog.ShowDialog() == true) {
                try {
                    // If you have marked meters as required only use those in output
                    var requiredMeters = Meters.Where(m => m.Required);

                    IEnumerable<DataFrame> filteredframes;
                    // If no meter is marked Required, every captured frame is exported; otherwise
                    // only frames whose Meter matches a required meter are kept, so frames with no
                    // meter drop out.
                    if (requiredMeters.Any()) {
                        filteredframes = Frames.Join(requiredMeters, df => df.Meter, m => m, (df, m) => df);
                    } else {
                        filteredframes = Frames;
                    }

                    // Send original MOM frames to parser
                    var sep = ';';
                    // The query is lazy, so extraction and sorting run only when one of the write
                    // branches below enumerates it. The sort key is the first two semicolon fields
                    // of each data string: "A;B;C" sorts as "A;B". Ties are then ordered by
                    // Created.
                    var telegramsToWrite = filteredframes.SelectMany(frm => MeasurementsExtractor.ExtractMeasurements(
                        frm.Frame,
                        frm.Timestamp,
                        0,
                        frm.Meter?.Notes ?? "",
                        frm.RSSI,
                        (e.Parameter as string) switch {
                            "grouped" => MoMResultType.Grouped,
                            "raw"     => MoMResultType.Raw,
                            _         => throw new NotImplementedException("Readings export type"),
                        }
                    )).Select(fot => new MoMTelegramToWrite(fot, (e.Parameter as string) switch {
                            "grouped" => MoMResultType.Grouped,
                            "raw"     => MoMResultType.Raw,
                            _         => throw new NotImplementedException("Readings export type"),
                        })).OrderBy(m => String.Join(sep, m.Datastring.Split(sep).Take(2))).ThenBy(m => m.Created);

                    // Grouped readings
                    if ((e.Parameter as string) == "grouped") {
                        // Each distinct Header becomes one block: the header line once, then that
                        // group's data lines. Groups appear in the order their headers first occur
                        // in the sorted sequence.
                        var groups = telegramsToWrite.GroupBy(m => m.Header);
                        using (var writer = new StreamWriter(dialog.FileName)) {
                            foreach (var group in groups) {
                                writer.WriteLine(group.Key);
                                // Repeated telegrams within a header block are written once, as
                                // judged by DataEqualityComparer.
                                foreach (var telegram in group.Distinct(new DataEqualityComparer())) {
                                    writer.WriteLine(telegram.Datastring);
                                }
                            }
                        }
                    }

                    // Everything
                    if ((string)e.Parameter == "raw") {
                        // The raw layout writes a header line before every data line and removes
                        // no duplicates.
                        using (var writer = new StreamWriter(dialog.FileName)) {
                            foreach (var telegram in telegramsToWrite) {
                                writer.WriteLine(telegram.Header);
                                writer.WriteLine(telegram.Datastring);
                            }
                        }
                    }
                } catch (Exception ex) {
                    // Errors from extraction or writing are reported here and do not propagate.
                    MessageBox.Show(ex.Message, "Error exporting data", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        void OnShowKeysClicked(object sender,  RoutedEventArgs e) {
            // Each click opens a separate non-modal window on the same keystore.
            var window = new KeyListWindow(_keystore);
            window.Show();
        }


        void OnLoadMeterList(object sender, RoutedEventArgs e) {
            // This only warns; the four-meter limit itself is enforced inside the loop below.
            if (_license.IsEvaluationLicense()) {
                MessageBox.Show("You can only load 4 meters with the evaluation version", "Notice");
            }
            var dialog = new OpenFileDialog {
                Filter = "CSV meters file (*.csv)|*.csv"
            };
            if (dialog.ShowDialog() == true) {
                try {
                    using (var reader = new StreamReader(dialog.FileName)) {
                        var config = new CsvConfiguration(CultureInfo.InvariantCulture) {
                            Delimiter = ";",
                            PrepareHeaderForMatch = args => args.Header.ToUpperInvariant(),
                        };
                        using (var csv = new CsvReader(reader, config)) {
                            // Records are read one at a time as the loop runs. A bad row therefore
                            // stops the load partway, and meters merged from earlier rows stay in
                            // Meters.
                            var records = csv.GetRecords<Meter>();
                            csv.Context.RegisterClassMap<MeterMap>();
                            foreach (var meter in records) {
                                // if trial version is a MAX of 4 meters
                                if (_license.IsEvaluationLicense() && Meters.Count >= 4) {
                                    break;
                                }
                                // Manufacturer is upper-cased before the lookup so that its
                                // comparison ignores case. Serial must match exactly.
                                meter.Manufacturer = meter.Manufacturer.ToUpperInvariant();
                                // Find already loaded meter
                                Meter? existing = Meters.FirstOrDefault(
                                    m => m.Manufacturer == meter.Manufacturer && m.Serial == meter.Serial);
                                // In both branches the meter ends up Required, so it is included
                                // in filtered exports. Notes on an existing meter are overwritten,
                                // so when a file repeats a meter, the notes from its last row win.
                                if (existing == null) {
                                    // Add new meter to the list if not already there
                                    meter.Required = true;
                                    Meters.Add(meter);
                                } else {
                                    // Add notes to existing meter
                                    existing.Required = true;
                                    existing.Notes = meter.Notes;
                                }
                            }
                        }
                    }
                } catch (TypeConverterException ex) {
                    int row = ex.Context.Parser.Row;
                    // The member name stands in for the column title; "?" is used when no member
                    // is mapped.
                    string header = ex.MemberMapData.Member?.Name ?? "?";
                    string text = ex.Text;
                    
                    MessageBox.Show($"Invalid value for {header} on line {row}: {text}", 
                            "Error loading meters file",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                } catch (CsvHelper.FieldValidationException ex) {
                    int row = ex.Context.Parser.Row;
                    // The column title is looked up using the reader's current field index.
                    string header = ex.Context.Reader.HeaderRecord[ex.Context.Reader.CurrentIndex];
                    string text = ex.Field;

                    MessageBox.Show($"Invalid value for {header} on line {row}: {text}", 
                            "Error loading meters file",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                } catch (HeaderValidationException ex) {
                    // Show what we found
                    string header_found = String.Join("\n\t", ex.Context.Reader.HeaderRecord!);
                    // Show what was required
                    string required_headers = String.Join(", ", ex.InvalidHeaders.Select(h => h.Names[0]));
                    // Lists the first accepted name of each missing header, followed by every
                    // header found, one per tab-indented line.
                    MessageBox.Show($"Missing required headers: [{required_headers}]\nFound headers: [\n\t{header_found}\n]", 
                            "Error loading meters file",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                } catch (Exception ex) when (ex is IOException or CsvHelperException) {
                    // A file locked by another program, or a row the parser cannot read
                    MessageBox.Show(ex.Message, "Error loading meters file", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Reached after a successful load or after one of the handled file and CSV errors.
                // Other exceptions propagate and skip it.
                MetersTab.IsSelected = true;
            }
        }
    }
}
