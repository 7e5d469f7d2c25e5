/*
 * Runs a live scan view. A Start press sends a scan command over MainWindow's shared serial port,
 * reads back the data file name, clears the four plots and hands reading to a worker task. A Stop
 * press sends an interrupt byte and clears the flag that the worker loop polls. The worker parses
 * each space-separated data row and adds points: on-minus-off counts go to the spectrum and
 * reference plots by wavelength, and gain and saturation go to the sample plots by running row
 * count. The worker and UI handlers share the plots' point lists, guarded by each model's
 * SyncRoot, and the plot settings the checkboxes save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using OxyPlot.Series;
using HyperBb;

namespace HyberBb
{
	/// <summary>
	/// Interaction logic for DataView.xaml
	/// </summary>
	public partial class DataView : UserControl
	{
		/// <summary>
		/// Plot models for the net PMT spectrum (up to three series), the reference spectrum, and
		/// per-row PMT gain and percent saturation; the worker appends to and trims their point
		/// lists while UI handlers clear them.
		/// </summary>
		LinePlot rawBBSpecLP;
		LinePlot referenceLP;
		LinePlot pmtGainLP;
		LinePlot depthLP;

		/// <summary>
		/// Raised by Start and cleared by Stop on the UI thread, and polled once per row by the
		/// worker, so a Stop takes effect only after the worker's pending ReadLine returns or times
		/// out.
		/// </summary>
		Boolean CurrentlyPlottingData = false;

		/// <summary>
		/// One parsed data row; the worker reuses a single instance and overwrites it for every
		/// row, so it holds only the latest values.
		/// </summary>
		public class RawDataRecordType
		{
			public double scanNumber;
			public double sampleNumber;
			public string date;
			public string time;
			public double stepperPosition;
			public double wavelength;
			public double ledPower;
			public double pmtGain;
			public double pmtRawOn;
			public double pmtRawOnSTD;
			public double refOn;
			public double refOnSTD;
			public double pmtRawOff;
			public double pmtRawOffSTD;
			public double refOff;
			public double refOffSTD;
			public double pmtLowOn;
			public double pmtLowOnSTD;
			public double pmtHighOn;
			public double pmtHighOnSTD;
			public double pmtLowOff;
			public double pmtLowOffSTD;
			public double pmtHighOff;
			public double pmtHighOffSTD;
			public double ledTemperature;
			public double waterTemperature;
			public double depth;
			public double percentSaturation;
		}

		/// <summary>
		/// Number of whole scans the plots keep, taken from the combo box; the worker reads it at
		/// each row and each scan boundary.
		/// </summary>
		int NumberOfScansToPlot = 1;

		public DataView()
		{
			InitializeComponent();

			// Offer scan counts 1 to 10; selecting index 0 sets the default of one scan.
			List<int> numScans = new List<int>();
			for(int i = 1; i <= 10; i++)
			{
				numScans.Add(i);
			}
			NumberOfScanComboBox.ItemsSource = numScans;
			NumberOfScanComboBox.SelectedIndex = 0;

			// Series indexes 0, 1 and 2 receive high gain, low gain and raw net counts from the
			// worker, in that order.
			this.rawBBSpecLP = new LinePlot("PMT Net Counts", "Wavelength (nm)", "High Gain", "Low Gain", "Raw", false);
			this.rawBBSpecLP.SetStyle(0, MarkerType.Cross, OxyColors.Red);
			this.rawBBSpecLP.SetStyle(1, MarkerType.Cross, OxyColors.Green);
			this.rawBBSpecLP.SetStyle(2, MarkerType.Cross, OxyColors.Blue);
			// Axis 0 is the counts axis that the min/max text boxes adjust; axis 1 is wavelength,
			// fixed here to 400 through 700 nm.
			this.rawBBSpecLP.Axes[0].AbsoluteMinimum = double.NaN;
			this.rawBBSpecLP.Axes[1].Minimum = 400;
			this.rawBBSpecLP.Axes[1].Maximum = 700;
			this.RawBBSpectrumPlot.Model = this.rawBBSpecLP;

			this.referenceLP = new LinePlot("Ref. Counts", "Wavelength (nm)", "", false);
			this.referenceLP.SetStyle(0, MarkerType.Cross, OxyColors.Green);
			this.referenceLP.Axes[0].AbsoluteMinimum = double.NaN;
			this.referenceLP.Axes[1].Minimum = 400;
			this.referenceLP.Axes[1].Maximum = 700;
			this.ReferencePlot.Model = this.referenceLP;

			this.pmtGainLP = new LinePlot("PMT Gain", "Sample Number", "", false);
			this.pmtGainLP.SetStyle(0, MarkerType.Cross, OxyColors.Green);
			this.pmtGainLP.Axes[0].AbsoluteMinimum = double.NaN;
			this.PMTGainPlot.Model = this.pmtGainLP;

			// This model plots the percentSaturation field against row count, not the depth field.
			this.depthLP = new LinePlot("Percent Saturation", "Sample Number", "", false);
			this.depthLP.SetStyle(0, MarkerType.Cross, OxyColors.Green);
			this.depthLP.Axes[0].AbsoluteMinimum = double.NaN;
			this.DepthPlot.Model = this.depthLP;

			// Restore each channel's checkbox from saved settings and title its series only when
			// enabled; the worker also reads these settings on every row to decide which series
			// get points.
			this.plotHighGainCheckbox.IsChecked = Properties.Settings.Default.PlotHighGain;
			if (Properties.Settings.Default.PlotHighGain == false)
			{
				this.rawBBSpecLP.lineSeries1.Title = null;
			}
			else
			{
				this.rawBBSpecLP.lineSeries1.Title = "High Gain";
			}

			this.plotLowGainCheckbox.IsChecked = Properties.Settings.Default.PlotLowGain;
			if (Properties.Settings.Default.PlotLowGain == false)
			{
				this.rawBBSpecLP.lineSeries2.Title = null;
			}
			else
			{
				this.rawBBSpecLP.lineSeries2.Title = "Low Gain";
			}

			this.plotRawCheckbox.IsChecked = Properties.Settings.Default.PlotRaw;
			if (Properties.Settings.Default.PlotRaw == false)
			{
				this.rawBBSpecLP.lineSeries3.Title = null;
			}
			else
			{
				this.rawBBSpecLP.lineSeries3.Title = "Raw";
			}

		}

		/// <summary>
		/// The button caption alone decides which branch runs. The worker's fault continuation
		/// calls this with null arguments to force the Stop branch.
		/// </summary>
		private void StartStopButton_Click(object sender, RoutedEventArgs e)
		{
			MainWindow mw = (MainWindow)Window.GetWindow(this);
			
			if (StartStopButton.Content.Equals("Start Scanning"))
			{

				StartStopButton.Content = "STOP";

				// Other tabs are disabled while scanning and re-enabled by each path back to idle:
				// the catch below, the Stop branch, and the fault continuation through Stop.
				mw.OffloadTab.IsEnabled = false;
				mw.TerminalTab.IsEnabled = false;
				mw.CalibrationTab.IsEnabled = false;
				mw.SettingsTab.IsEnabled = false;

				//Run Code to start data collection and plotting
				try
				{
					// Stale bytes are dropped so the lines read after the command are the
					// instrument's reply. After the 500 ms pause the first reply line is skipped,
					// and the second must hold a colon with the file name after it.
					MainWindow.port.DiscardInBuffer();
					MainWindow.port.Write("scan\r");
					System.Threading.Thread.Sleep(500);
					MainWindow.port.ReadLine();
					// A reply without a colon makes fname[1] throw, which the catch below reports
					// as no connection, the same as a port error or read timeout.
					string temp = MainWindow.port.ReadLine();
					string[] fname = temp.Split(':');
					this.filenameLabel.Text = "Data Saved to File: " + fname[1];
					// Old points are cleared before the worker starts so the new run draws on
					// empty plots.
					this.rawBBSpecLP.clearPlot();
					this.referenceLP.clearPlot();
					this.pmtGainLP.clearPlot();
					this.depthLP.clearPlot();
					// Parsing runs on a worker task so the blocking serial reads do not stall the
					// UI thread. The flag is raised here, before the worker starts, so a Stop
					// pressed while it reads the preamble is not undone by it. A worker that
					// throws while still scanning, such as on a read timeout or a short row,
					// returns the UI to idle as Stop does.
					CurrentlyPlottingData = true;
					Task.Factory.StartNew(ParseHBBSerialData).ContinueWith(t => Dispatcher.Invoke(() =>
					{
						if (CurrentlyPlottingData)
							StartStopButton_Click(null, null);
					}), TaskContinuationOptions.OnlyOnFaulted);
				}
				catch
				{
					// Any failure in the start sequence returns the UI to idle here; the flag is
					// raised only after the reads succeed, so a failed reply leaves it false.
					System.Windows.MessageBox.Show("The instrument is not connected.", "No Connection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					StartStopButton.Content = "Start Scanning";
					mw.OffloadTab.IsEnabled = true;
					mw.TerminalTab.IsEnabled = true;
					mw.CalibrationTab.IsEnabled = true;
					mw.SettingsTab.IsEnabled = true;
				}

			}
			else
			{
				//need to stop data plotting
				CurrentlyPlottingData = false;

				try
				{

					// The 0x03 byte is written twice, 200 ms apart. Write errors are ignored so
					// the UI still returns to idle when the port is closed or gone.
					byte[] data = new byte[] { 0x03 };
					MainWindow.port.Write(data, 0, 1);
					System.Threading.Thread.Sleep(200);
					MainWindow.port.Write(data, 0, 1);

				}
				catch
				{

				}

				// Restoring the caption makes the next press take the Start branch.
				StartStopButton.Content = "Start Scanning";

				mw.OffloadTab.IsEnabled = true;
				mw.TerminalTab.IsEnabled = true;
				mw.CalibrationTab.IsEnabled = true;
				mw.SettingsTab.IsEnabled = true;

			}



		}



		/// <summary>
		/// Runs on the worker task until the flag drops. An exception escaping it, such as a read
		/// timeout or a row with fewer than 29 fields, faults the task and triggers the Stop
		/// continuation from the Start handler.
		/// </summary>
		private void ParseHBBSerialData()
		{
			// A read blocked longer than 10 s throws and ends the worker.
			MainWindow.port.ReadTimeout = 10000;
			string line;
			string[] splitline;
			double tmp;
			RawDataRecordType newRecord;
			// k counts data rows from 1 across all scans and is the x value of the gain and
			// saturation plots.
			int k = 1;

			// Starting at 1 keeps a first row numbered 1 from counting as a drop; spacesPerScan
			// stays 0 until the first boundary, which holds off trimming of the sample plots.
			double lastSampleNumber = 1;
			double spacesPerScan = 0;
			Boolean endOfScan = false;

			// Six preamble lines and then the column header line are read and discarded before the
			// data rows.
			for (int i = 0; i < 6; i++)
			{
				MainWindow.port.ReadLine();
			}

			//list headers
			line = MainWindow.port.ReadLine();
			newRecord = new RawDataRecordType();

			// The flag is checked only between rows, after each line is handled.
			while (CurrentlyPlottingData)
			{

				line = MainWindow.port.ReadLine();


				// Blank lines are skipped without advancing k or the sample tracking.
				if (!String.IsNullOrEmpty(line))
				{
					// Fields split on runs of spaces; index 28 is read, so a row needs at least 29
					// fields or the indexing throws and faults the task.
					splitline = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

					// Numbers parse with the invariant culture, so the decimal point is a dot
					// whatever the system locale; a field that fails to parse becomes 0.0 instead
					// of throwing.
					newRecord.scanNumber = double.TryParse(splitline[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.sampleNumber = double.TryParse(splitline[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.date = splitline[2];
					newRecord.time = splitline[3];
					newRecord.stepperPosition = double.TryParse(splitline[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.wavelength = double.TryParse(splitline[5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.ledPower = double.TryParse(splitline[6], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtGain = double.TryParse(splitline[7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					// Field 8 is not read; raw on-counts start at index 9.
					newRecord.pmtRawOn = double.TryParse(splitline[9], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtRawOnSTD = double.TryParse(splitline[10], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.refOn = double.TryParse(splitline[11], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.refOnSTD = double.TryParse(splitline[12], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtRawOff = double.TryParse(splitline[13], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtRawOffSTD = double.TryParse(splitline[14], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.refOff = double.TryParse(splitline[15], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.refOffSTD = double.TryParse(splitline[16], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtLowOn = double.TryParse(splitline[17], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtLowOnSTD = double.TryParse(splitline[18], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtHighOn = double.TryParse(splitline[19], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtHighOnSTD = double.TryParse(splitline[20], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtLowOff = double.TryParse(splitline[21], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtLowOffSTD = double.TryParse(splitline[22], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtHighOff = double.TryParse(splitline[23], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.pmtHighOffSTD = double.TryParse(splitline[24], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.ledTemperature = double.TryParse(splitline[25], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.waterTemperature = double.TryParse(splitline[26], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.depth = double.TryParse(splitline[27], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;
					newRecord.percentSaturation = double.TryParse(splitline[28], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tmp) ? tmp : 0.0;

					// A scan boundary is a sample number lower than the previous one. Example:
					// rows 1 to 50, then 1, give 1 - 50 < 0, so spacesPerScan becomes 50, the last
					// sample number of the finished scan, taken as points per scan.
					if( (newRecord.sampleNumber - lastSampleNumber) < 0 )
					{
						spacesPerScan = lastSampleNumber;
						endOfScan = true;
					}
					
					lastSampleNumber = newRecord.sampleNumber;

					if(endOfScan)
					{
						// At a scan boundary, each spectrum series is trimmed to (N-1) scans
						// before the new scan's first point is added, so N scans are visible once
						// it completes. For example, N=3 with 50 points per scan keeps 100 points.
						// An unchecked channel is not trimmed, and its loop ends at once. Points
						// are removed under the model's SyncRoot, as the UI thread clears them.
						lock (this.rawBBSpecLP.SyncRoot)
						{
							while (Properties.Settings.Default.PlotHighGain && this.rawBBSpecLP.data1.Count > ((NumberOfScansToPlot - 1) * spacesPerScan))
							{
								try { this.rawBBSpecLP.data1.RemoveAt(0); }
								catch { }
							}
							while (Properties.Settings.Default.PlotLowGain && this.rawBBSpecLP.data2.Count > ((NumberOfScansToPlot - 1) * spacesPerScan))
							{
								try { this.rawBBSpecLP.data2.RemoveAt(0); }
								catch { }
							}
							while (Properties.Settings.Default.PlotRaw && this.rawBBSpecLP.data3.Count > ((NumberOfScansToPlot - 1) * spacesPerScan))
							{
								try { this.rawBBSpecLP.data3.RemoveAt(0); }
								catch { }
							}
						}
						// The reference series is trimmed the same way with no checkbox test,
						// since it gets a point on every row.
						lock (this.referenceLP.SyncRoot)
						{
							while (this.referenceLP.data1.Count > ((NumberOfScansToPlot - 1) * spacesPerScan))
							{
								this.referenceLP.data1.RemoveAt(0);
							}
						}
						endOfScan = false;
					}

					// Gain and saturation are trimmed on every row to N full scans, oldest first;
					// for example, N=2 with 50 points per scan keeps at most 100 before the new
					// point. Both are locked in this order and lose a point together, since each
					// row adds one to each.
					lock (this.pmtGainLP.SyncRoot)
					lock (this.depthLP.SyncRoot)
					{
						// Before the first boundary spacesPerScan is 0 and the test fails, so
						// these two plots grow without limit through the first scan.
						while ((spacesPerScan != 0) && (this.pmtGainLP.data1.Count > NumberOfScansToPlot*spacesPerScan))
						{
							try
							{
								this.pmtGainLP.data1.RemoveAt(0);
								this.depthLP.data1.RemoveAt(0);
							}
							catch { }
						}
					}

					// Each enabled channel plots on-counts minus off-counts at the row's
					// wavelength; a channel checked or unchecked mid-scan changes from the next
					// row on.
					if (Properties.Settings.Default.PlotHighGain)
					{
						this.rawBBSpecLP.AddDataPoint(0, newRecord.wavelength, (newRecord.pmtHighOn - newRecord.pmtHighOff));
					}
					if (Properties.Settings.Default.PlotLowGain)
					{
						this.rawBBSpecLP.AddDataPoint(1, newRecord.wavelength, (newRecord.pmtLowOn - newRecord.pmtLowOff));
					}
					if (Properties.Settings.Default.PlotRaw)
					{
						this.rawBBSpecLP.AddDataPoint(2, newRecord.wavelength, (newRecord.pmtRawOn - newRecord.pmtRawOff));
					}
					this.referenceLP.AddDataPoint(0, newRecord.wavelength, (newRecord.refOn - newRecord.refOff));
					// Gain and saturation use the running row count k as x rather than sample
					// number, so successive scans run on to the right instead of overlapping.
					this.pmtGainLP.AddDataPoint(0, k, newRecord.pmtGain);
					this.depthLP.AddDataPoint(0, k, newRecord.percentSaturation);

					k += 1;
				}
			}

		}

		/// <summary>
		/// Collapsing and expanding move the plot tools grid between rows 3 and 2 of its parent
		/// grid.
		/// </summary>
		private void PlotToolsExpander_Collapsed(object sender, RoutedEventArgs e)
		{
			this.PlotToolsGrid.SetValue(Grid.RowProperty, 3);
		}

		private void PlotToolsExpander_Expanded(object sender, RoutedEventArgs e)
		{
			this.PlotToolsGrid.SetValue(Grid.RowProperty, 2);
		}

		/// <summary>
		/// Items are 1 to 10 in order, so index + 1 equals the chosen count; the worker uses the
		/// new value from its next row.
		/// </summary>
		private void NumberOfScanComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.NumberOfScansToPlot = NumberOfScanComboBox.SelectedIndex + 1;
		}

		/// <summary>
		/// Clearing works while scanning too; the worker keeps adding to the emptied plots.
		/// </summary>
		private void ClearPlotButton_Click(object sender, RoutedEventArgs e)
		{
			this.rawBBSpecLP.clearPlot();
			this.referenceLP.clearPlot();
			this.pmtGainLP.clearPlot();
			this.depthLP.clearPlot();
		}

		/// <summary>
		/// Each box sets one limit of axis 0, the counts axis, on its plot; every caller passes a
		/// minimum range of 1 and an automatic default minimum.
		/// </summary>
		private void BBCountsMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.RawBBSpectrumPlot, 0, this.BBCountsMin.Text, false, 1, double.NaN);
		}

		private void BBCountsMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.RawBBSpectrumPlot, 0, this.BBCountsMax.Text, true, 1, double.NaN);
		}

		private void RefCountsMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.ReferencePlot, 0, this.RefCountsMin.Text, false, 1, double.NaN);
		}

		private void RefCountsMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.ReferencePlot, 0, this.RefCountsMax.Text, true, 1, double.NaN);
		}

		private void PMTGainMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.PMTGainPlot, 0, this.PMTGainMin.Text, false, 1, double.NaN);
		}

		private void PMTGainMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.PMTGainPlot, 0, this.PMTGainMax.Text, true, 1, double.NaN);
		}

		private void DepthMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.DepthPlot, 0, this.DepthMin.Text, false, 1, double.NaN);
		}

		private void DepthMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(this.DepthPlot, 0, this.DepthMax.Text, true, 1, double.NaN);
		}

		/// <summary>
		/// Applies a typed axis limit or, when the text does not parse as a number (an empty box,
		/// for instance), returns that limit to automatic.
		/// </summary>
		private void ChangeAxisScale(OxyPlot.Wpf.PlotView pView, int axisNum, string txt, bool Max, double minRange, double defaultMinimum = double.NaN)
		{
			double tmp;
			// Parsing here uses the current culture, unlike the invariant parsing of data rows.
			if (Double.TryParse(txt, out tmp))
			{
				if(Max)
				{
					pView.Model.Axes[axisNum].Maximum = tmp;
					
				}
				else
				{
					pView.Model.Axes[axisNum].Minimum = tmp;
				}
				// MinimumRange and AbsoluteMinimum are cleared so neither constrains the typed
				// limit.
				pView.Model.Axes[axisNum].MinimumRange = 0;
				pView.Model.Axes[axisNum].AbsoluteMinimum = double.NaN;
			}
			else
			{
				// An unparsed maximum reverts to automatic. An unparsed minimum reverts to
				// defaultMinimum and sets AbsoluteMinimum to 0, keeping the axis from going below
				// zero counts. Both restore minRange.
				if (Max)
				{
					pView.Model.Axes[axisNum].MinimumRange = minRange;
					pView.Model.Axes[axisNum].Maximum = double.NaN;				
				}
				else
				{
					pView.Model.Axes[axisNum].MinimumRange = minRange;
					pView.Model.Axes[axisNum].Minimum = defaultMinimum;
					pView.Model.Axes[axisNum].AbsoluteMinimum = 0;
				}
			}
			// Passing true refreshes the data as well as redrawing, so the new limits apply at
			// once.
			pView.InvalidatePlot(true);
		}

		/// <summary>
		/// The setting is saved at once; the worker adds points to this series from its next row,
		/// without restoring earlier points.
		/// </summary>
		private void plotHighGainCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotHighGain = true;
			Properties.Settings.Default.Save();
			this.rawBBSpecLP.lineSeries1.Title = "High Gain";
		}

		private void plotHighGainCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotHighGain = false;
			Properties.Settings.Default.Save();
			// The series is emptied under SyncRoot because the worker may be trimming or adding to
			// the same list, and its title is dropped.
			lock (this.rawBBSpecLP.SyncRoot)
			{
				this.rawBBSpecLP.data1.Clear();
			}
			this.rawBBSpecLP.lineSeries1.Title = null;
		}

		private void plotLowGainCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotLowGain = true;
			Properties.Settings.Default.Save();
			this.rawBBSpecLP.lineSeries2.Title = "Low Gain";
		}

		private void plotLowGainCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotLowGain = false;
			Properties.Settings.Default.Save();
			lock (this.rawBBSpecLP.SyncRoot)
			{
				this.rawBBSpecLP.data2.Clear();
			}
			this.rawBBSpecLP.lineSeries2.Title = null;
		}

		private void plotRawCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotRaw = true;
			Properties.Settings.Default.Save();
			this.rawBBSpecLP.lineSeries3.Title = "Raw";

		}

		private void plotRawCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotRaw = false;
			Properties.Settings.Default.Save();
			lock (this.rawBBSpecLP.SyncRoot)
			{
				this.rawBBSpecLP.data3.Clear();
			}
			this.rawBBSpecLP.lineSeries3.Title = null;
		}
	}
}
