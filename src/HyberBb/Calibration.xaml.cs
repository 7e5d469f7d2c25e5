using System;
using System.Linq;
using System.ComponentModel;
using System.Timers;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using HyperBb;
namespace HyberBb
{
	public partial class Calibration : System.Windows.Controls.UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(info));
		}

		/// <summary>
		/// Each setter saves the value to user settings at once, so a bound text box writes
		/// settings on every valid edit.
		/// </summary>
		public int StartDistance
		{
			get { return _startDistance; }
			set
			{
				_startDistance = value;
				NotifyPropertyChanged("StartDistance");
				Properties.Settings.Default.StartDistance = _startDistance;
				Properties.Settings.Default.Save();
			}
		}

		public int EndDistance
		{
			get { return _endDistance; }
			set
			{
				_endDistance = value;
				NotifyPropertyChanged("EndDistance");
				Properties.Settings.Default.EndDistance = _endDistance;
				Properties.Settings.Default.Save();
			}
		}

		public int StepSize
		{
			get { return _stepSize; }
			set
			{
				_stepSize = value;
				NotifyPropertyChanged("StepSize");
				Properties.Settings.Default.StepSize = _stepSize;
				Properties.Settings.Default.Save();
			}
		}

		public int MaxSignalDistance
		{
			get { return _maxSignalDistance; }
			set
			{
				_maxSignalDistance = value;
				NotifyPropertyChanged("MaxSignalDistance");
				Properties.Settings.Default.MaxSignalDistance = _maxSignalDistance;
				Properties.Settings.Default.Save();
			}
		}

		public String CalibrationGain
		{
			get { return _calibrationGain; }
			set
			{
				_calibrationGain = value;
				NotifyPropertyChanged("CalibrationGain");
				Properties.Settings.Default.CalibrationGain = _calibrationGain;
				Properties.Settings.Default.Save();
			}
		}

		public int PMTCalDistance
		{
			get { return _pmtCalDistance; }
			set
			{
				_pmtCalDistance = value;
				NotifyPropertyChanged("PMTCalDistance");
				Properties.Settings.Default.PMTCalDistance = _pmtCalDistance;
				Properties.Settings.Default.Save();
			}
		}

		public int PMTGainStart
		{
			get { return _pmtGainStart; }
			set
			{
				_pmtGainStart = value;
				NotifyPropertyChanged("PMTGainStart");
				Properties.Settings.Default.PMTGainStart = _pmtGainStart;
				Properties.Settings.Default.Save();
			}
		}

		public int PMTGainStep
		{
			get { return _pmtGainStep; }
			set
			{
				_pmtGainStep = value;
				NotifyPropertyChanged("PMTGainStep");
				Properties.Settings.Default.PMTGainStep = _pmtGainStep;
				Properties.Settings.Default.Save();
			}
		}

		public int PMTGainEnd
		{
			get { return _pmtGainEnd; }
			set
			{
				_pmtGainEnd = value;
				NotifyPropertyChanged("PMTGainEnd");
				Properties.Settings.Default.PMTGainEnd = _pmtGainEnd;
				Properties.Settings.Default.Save();
			}
		}

		private int NumberOfScansToPlot = 1;
		/// <summary>
		/// Counts at or above this are treated as saturated throughout.
		/// </summary>
		private int saturationLevel = 3900;

		private int _startDistance = Properties.Settings.Default.StartDistance;
		private int _endDistance = Properties.Settings.Default.EndDistance;
		private int _stepSize = Properties.Settings.Default.StepSize;
		private int _maxSignalDistance = Properties.Settings.Default.MaxSignalDistance;
		private String _calibrationGain = Properties.Settings.Default.CalibrationGain;
		private int _pmtCalDistance = Properties.Settings.Default.PMTCalDistance;

		private int _pmtGainStart = Properties.Settings.Default.PMTGainStart;
		private int _pmtGainStep = Properties.Settings.Default.PMTGainStep;
		private int _pmtGainEnd = Properties.Settings.Default.PMTGainEnd;

		private SerialPort CalTankPort;
		private bool CalTankConnected = false;
		private bool Calibrating = false;

		private LinePlot rawBBSpecLP;
		private LinePlot referenceLP;
		private LinePlot gainRatioLP;
		private LinePlot depthLP;
		private OxyPlot.PlotModel PMTCal;
		/// <summary>
		/// Largest sample number + 1 seen in the current run; PlotDataRecord uses it as the number
		/// of points in one scan.
		/// </summary>
		private int numWavelengths;
		private String PMTCalFilename;
		private String PlaqueCalFilename;
		public Calibration()
		{
			InitializeComponent();
			this.DataContext = this;

			var numberOfScans = new System.Collections.Generic.List<int>();
			for (int i = 1; i <= 10; ++i)
			{
				numberOfScans.Add(i);
			}
			NumberOfScanComboBox.ItemsSource = numberOfScans;
			NumberOfScanComboBox.SelectedIndex = 0;

			rawBBSpecLP = new LinePlot("PMT Net Counts", "Wavelength (nm)", "High Gain", "Low Gain", "Raw", false);
			rawBBSpecLP.SetStyle(0, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Red);
			rawBBSpecLP.SetStyle(1, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Green);
			rawBBSpecLP.SetStyle(2, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Blue);
			rawBBSpecLP.Axes[0].AbsoluteMinimum = double.NaN;
			rawBBSpecLP.Axes[1].Minimum = 400;
			rawBBSpecLP.Axes[1].Maximum = 700;
			RawBBSpectrumPlot.Model = rawBBSpecLP;

			referenceLP = new LinePlot("Ref. Counts", "Wavelength (nm)", "", false);
			referenceLP.SetStyle(0, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Green);
			referenceLP.Axes[0].AbsoluteMinimum = double.NaN;
			referenceLP.Axes[1].Minimum = 400;
			referenceLP.Axes[1].Maximum = 700;
			ReferencePlot.Model = referenceLP;

			gainRatioLP = new LinePlot("Gain Ratio", "Wavelength (nm)", "High/Low", "Low/Raw", "", false);
			gainRatioLP.SetStyle(0, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Green);
			gainRatioLP.SetStyle(1, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Red);
			gainRatioLP.Axes[1].Minimum = 400;
			gainRatioLP.Axes[1].Maximum = 700;
			GainRatioPlot.Model = gainRatioLP;

			depthLP = new LinePlot("Net Signal (Low Gain)", "Plaque Distance (mm)", "", false);
			depthLP.SetStyle(0, OxyPlot.MarkerType.Circle, OxyPlot.OxyColors.Green);
			depthLP.Axes[0].AbsoluteMinimum = double.NaN;
			DepthPlot.Model = depthLP;

			PMTCal = new OxyPlot.PlotModel();
			PMTCal.Axes.Add(new OxyPlot.Axes.LogarithmicAxis()
			{
				Title = "Net Signal at 470nm",
				Position = OxyPlot.Axes.AxisPosition.Left,
				FontSize = 16
			});
			PMTCal.Axes.Add(new OxyPlot.Axes.LinearAxis()
			{
				Title = "PMT Gain",
				Position = OxyPlot.Axes.AxisPosition.Bottom,
				FontSize = 16
			});
			PMTCal.Series.Add(new OxyPlot.Series.ScatterSeries()
			{
				MarkerType = OxyPlot.MarkerType.Circle,
				MarkerStroke = OxyPlot.OxyColors.Blue,
				MarkerSize = 3
			});
			PMTCalPlot.Model = PMTCal;

			plotHighGainCheckbox.IsChecked = Properties.Settings.Default.PlotHighGain;
			if (Properties.Settings.Default.PlotHighGain) { rawBBSpecLP.lineSeries1.Title = "High Gain"; }
			else { rawBBSpecLP.lineSeries1.Title = null; }
			plotLowGainCheckbox.IsChecked = Properties.Settings.Default.PlotLowGain;
			if (Properties.Settings.Default.PlotLowGain) { rawBBSpecLP.lineSeries2.Title = "Low Gain"; }
			else { rawBBSpecLP.lineSeries2.Title = null; }
			plotRawCheckbox.IsChecked = Properties.Settings.Default.PlotRaw;
			if (Properties.Settings.Default.PlotRaw) { rawBBSpecLP.lineSeries3.Title = "Raw"; }
			else { rawBBSpecLP.lineSeries3.Title = null; }
		}

		#region Startup (Connect to Cal Tank)
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			//There does not seem to be a more reliable method, despite the fact that closing is also happening on Window
			if (this.IsVisible == true)
			{
				//Gotta start this async because it takes a while to search and bricks the app.
				System.Threading.Tasks.Task.Factory.StartNew(SearchForCalibrationTank);
			}
			else
			{
				// CalTankPort is null until a search has run; the empty catch covers that and
				// ports already closed.
				try
				{
					CalTankPort.Close();
				}
				catch { }
			}
		}

		public void OnWindowClosing()
		{
			if(Calibrating)
            {
				try
				{
					MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //^C to end command
					System.Threading.Thread.Sleep(200);
					MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //Make sure to actually end out of the scan (hopefully only Harmless ...)
				}
				catch { }
			}
			try
			{
				CalTankPort.Close();
			}
			catch { }
		}

		private void SearchForCalibrationTank()
		{
			this.Dispatcher.Invoke(() => {
				StartStopButton.IsEnabled = false;
				RetryConnectionButton.IsEnabled = false;
				CalTankConnectedLabel.Content = "Searching For Cal Tank...";
				CalTankConnectedLabel.Foreground = System.Windows.Media.Brushes.Blue;
			});
			// Closes any earlier port before the search, so Retry does not leave the old handle
			// open.
			if (CalTankPort != null)
			{
				CalTankPort.Close();
				CalTankPort.Dispose();
			}

			//Search for instrument
			int[] baudRateOptions = { 9600 };
			string LastCom = "";
			// Tries only 9600 baud and accepts the port whose reply has the tank prompt.
			if (SequoiaComms.SQComms.SearchForInstrument(ref CalTankPort, baudRateOptions, ref LastCom, true, new string[] { "Hyper-bb-Tank:>" }, new string[] { " " }))
			{
				this.Dispatcher.Invoke(() => {
					StartStopButton.IsEnabled = true;
					CalTankConnectedLabel.Content = "Cal Tank Connected on " + LastCom;
					CalTankConnectedLabel.Foreground = System.Windows.Media.Brushes.Green;
					RetryConnectionButton.IsEnabled = true;
				});
				// Set after the UI update; StartStopButton does not read this flag.
				CalTankConnected = true;
			}
			//If not, throw up a warning and enable the re-try button.
			else
			{
				this.Dispatcher.Invoke(() => {
					CalTankConnectedLabel.Content = "Calibration Tank Not Connected";
					CalTankConnectedLabel.Foreground = System.Windows.Media.Brushes.Red;
					RetryConnectionButton.IsEnabled = true;
				});
				CalTankConnected = false;
			}
		}
		#endregion
		#region Plot Settings
		private void PlotToolsExpander_Collapsed(object sender, RoutedEventArgs e)
		{
			PlotToolsGrid.SetValue(Grid.RowProperty, 3);
		}

		private void PlotToolsExpander_Expanded(object sender, RoutedEventArgs e)
		{
			PlotToolsGrid.SetValue(Grid.RowProperty, 2);
		}

		private void NumberOfScanComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Index 0 maps to 1 scan, since the list holds 1 to 10.
			NumberOfScansToPlot = NumberOfScanComboBox.SelectedIndex + 1;
		}

		private void ClearPlotButton_Click(object sender, RoutedEventArgs e)
		{
			rawBBSpecLP.clearPlot();
			referenceLP.clearPlot();
		}

		private void BBCountsMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(RawBBSpectrumPlot, 0, BBCountsMin.Text, false, 1, double.NaN);
		}

		private void BBCountsMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(RawBBSpectrumPlot, 0, BBCountsMax.Text, true, 1);
		}

		private void RefCountsMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(ReferencePlot, 0, RefCountsMin.Text, false, 1, double.NaN);
		}

		private void RefCountsMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(ReferencePlot, 0, RefCountsMax.Text, true, 1);
		}

		private void PMTGainMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(GainRatioPlot, 0, PMTGainMin.Text, false, 1, double.NaN);
		}

		private void PMTGainMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(GainRatioPlot, 0, PMTGainMax.Text, true, 1);
		}

		private void DepthMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(DepthPlot, 0, DepthMin.Text, false, 1, double.NaN);
		}

		private void DepthMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(DepthPlot, 0, DepthMax.Text, true, 1);
		}

		private void PMTCalMin_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(PMTCalPlot, 0, PMTCalMin.Text, false, 1, double.NaN);
		}

		private void PMTCalMax_TextChanged(object sender, TextChangedEventArgs e)
		{
			ChangeAxisScale(PMTCalPlot, 0, PMTCalMax.Text, true, 1);
		}

		/// <summary>
		/// A parsed value sets the bound and clears range limits. An empty or bad value returns to
		/// autoscale with a minimum range of minRange, and the lower bound is clamped at 0 so the
		/// axis cannot autoscale to 0..0.
		/// </summary>
		private void ChangeAxisScale(OxyPlot.Wpf.PlotView pView, int axisNum, String txt, bool Max, double minRange, double defaultMinimum = double.NaN)
		{
			var success = double.TryParse(txt, out var value);

			if (success)
			{
				if (Max)
				{
					pView.Model.Axes[axisNum].Maximum = value;
				}
				else
				{
					pView.Model.Axes[axisNum].Minimum = value;
				}

				pView.Model.Axes[axisNum].MinimumRange = 0;
				pView.Model.Axes[axisNum].AbsoluteMinimum = double.NaN;
			}
			//Keep plot from autoscaling 0 to 0
			else
			{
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
			pView.InvalidatePlot(true);
		}

		private void plotHighGainCheckbox_Checked(object sender, RoutedEventArgs e)
        {
			Properties.Settings.Default.PlotHighGain = true;
			Properties.Settings.Default.Save();
			rawBBSpecLP.lineSeries1.Title = "High Gain";
		}

		private void plotHighGainCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotHighGain = false;
			Properties.Settings.Default.Save();
			lock (rawBBSpecLP.SyncRoot)
			{
				rawBBSpecLP.data1.Clear();
			}
			rawBBSpecLP.lineSeries1.Title = null;
		}

		private void plotLowGainCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotLowGain = true;
			Properties.Settings.Default.Save();
			rawBBSpecLP.lineSeries2.Title = "Low Gain";
		}

		private void plotLowGainCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotLowGain = false;
			Properties.Settings.Default.Save();
			lock (rawBBSpecLP.SyncRoot)
			{
				rawBBSpecLP.data2.Clear();
			}
			rawBBSpecLP.lineSeries2.Title = null;
		}

		private void plotRawCheckbox_Checked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotRaw = true;
			Properties.Settings.Default.Save();
			rawBBSpecLP.lineSeries3.Title = "Raw";
		}

		private void plotRawCheckbox_Unchecked(object sender, RoutedEventArgs e)
		{
			Properties.Settings.Default.PlotRaw = false;
			Properties.Settings.Default.Save();
			lock (rawBBSpecLP.SyncRoot)
			{
				rawBBSpecLP.data3.Clear();
			}
			rawBBSpecLP.lineSeries3.Title = null;
		}
		#endregion
		#region Calibration
		private void RetryConnectionButton_Click(object sender, RoutedEventArgs e)
		{
			//Gotta start this async because it takes a while to search and bricks the app.
			System.Threading.Tasks.Task.Factory.StartNew(SearchForCalibrationTank);
		}

		private void StartStopButton_Click(object sender, RoutedEventArgs e)
		{
			if(Calibrating)
            {
				// Clearing the flag lets the worker loops exit at their next check; EndCalibration
				// on the worker thread then resets the buttons.
				Calibrating = false;
				StartStopButton.Content = "Stopping...";
				StartStopButton.IsEnabled = false;
				RetryConnectionButton.IsEnabled = true;
				try
                {
					MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //^C to end command
					System.Threading.Thread.Sleep(200);
					MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //Make sure to actually end out of the scan (hopefully only Harmless ...)
				}
				catch { }
			}
			else
            {
				// Needs 0 <= start <= end <= 4000.
				if (PMTGainStart > PMTGainEnd || PMTGainStart < 0 || PMTGainEnd < 0 || PMTGainEnd > 4000)
				{
					System.Windows.MessageBox.Show("PMT starting gain must not be larger than the ending gain. PMT gain values must be between 0 and 4000 counts.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				if (PMTGainStep <= 0)
				{
					System.Windows.MessageBox.Show("PMT gain step size must be larger than zero.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				if (PMTCalDistance < 1)
				{
					System.Windows.MessageBox.Show("PMT cal. distance be larger than or equal to 1mm.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				// Needs 1 <= start <= end and end above 1.
				if (StartDistance > EndDistance || StartDistance < 1 || EndDistance <= 1)
				{
					System.Windows.MessageBox.Show("Starting distance must not be larger than the ending distance. Starting distance must be larger than or equal to 1mm", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				if (StepSize <= 0)
				{
					System.Windows.MessageBox.Show("Step Size must be larger than zero.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				if (MaxSignalDistance < 1)
				{
					System.Windows.MessageBox.Show("Max Signal Distance be larger than or equal to 1mm.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
				// A non-numeric gain is accepted here and means the gain will be searched for; a
				// numeric one must be from 1 to 3999.
				if (Int32.TryParse(CalibrationGain, out int tempValue))
				{
					if (tempValue <= 0 || tempValue >= 4000)
					{
						System.Windows.MessageBox.Show("Gain must be between 0 and 4000.", "Input Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
						return;
					}
				}
				CalSettingsGrid.IsEnabled = false;
				StartStopButton.Content = "Stop Calibration";
				RetryConnectionButton.IsEnabled = false;
				//Disable the other tabs so weird things cannot happen. Should not be an issue normally. Might be an issue if someone doesn't unload the file, ...
				MainWindow mw = (MainWindow)Window.GetWindow(this);
				mw.CollectDataTab.IsEnabled = false;
				mw.TerminalTab.IsEnabled = false;
				mw.SettingsTab.IsEnabled = false;
				mw.OffloadTab.IsEnabled = false;
				System.Threading.Tasks.Task.Factory.StartNew(RunCalibration);
			}
		}

		/// <summary>
		/// This method also does the PMT Gain Calibration. This Calibration determines the optimal gain to use for the data collection and
		/// plots the net signal vs the PMT gain.
		/// </summary>
		private void RunPMTCal()
		{
			PMTGainScan(PMTCalDistance, true, false);
		}


		/// <summary>
		/// This method is where the actual calibration happens. Actual methods for doing the calibration on the instrument might be cleaner than this.
		/// </summary>
		private void RunCalibration()
		{
			//Begin by clearing the plots.
			rawBBSpecLP.clearPlot();
			referenceLP.clearPlot();
			gainRatioLP.clearPlot();
			depthLP.clearPlot();
			((OxyPlot.Series.ScatterSeries)PMTCal.Series[0]).Points.Clear();
			PMTCal.InvalidatePlot(true);

			Calibrating = true;
			PMTCalFilename = "";
			PlaqueCalFilename = "";

			//Disable auto gain.
			MainWindow.port.Write("autogain 0\r");

			RunPMTCal();   //Show the PMT calibration first and do the actual PMT calibration at the same time

			//In case the calibration stops in the middle of the PMT calibration or there are no data records, just die here.
			if(!Calibrating)
            {
				EndCalibration();
				return;
            }
			//If a value has already been determined, skip the PMT gain scan. (Still run it above to plot up it to ensure things are functioning.)
			//Else, run PMT gain calibration anyways to determine what it should be at max signal distance.
			int gain;
			// A numeric CalibrationGain skips the search sweep; blank or non-numeric text makes
			// the gain be found at MaxSignalDistance.
			bool success = Int32.TryParse(CalibrationGain, out gain);
			if (success)
			{
				this.Dispatcher.Invoke(() =>
				{
					CurrentPMTGainLabel.Content = "Current PMT Gain: " + CalibrationGain;
				});
			}
			else
			{
				gain = PMTGainScan(MaxSignalDistance, false, true);
			}


			if (!Calibrating) //Just in case we bail during the scan
			{
				EndCalibration();
				return;
			}

			//Set the instrument PMT gain to the PMT gain workes best for the cal. tank.
			SetPMTGain(gain);
			this.Dispatcher.Invoke(() =>
			{
				CurrentPMTGainLabel.Content = "Current PMT Gain: " + gain.ToString();
			});

			System.Threading.Thread.Sleep(1000);


			MainWindow.port.DiscardInBuffer();
			MainWindow.port.Write("Cal\r");
			System.Threading.Thread.Sleep(500);
			// Discards the echo line; the plaque calibration file name is after ':' on the next
			// line.
			MainWindow.port.ReadLine();// This reads the newline/carriage return control codes. 
			string[] calFilenameArray = MainWindow.port.ReadLine().Split(':');
			PlaqueCalFilename = calFilenameArray[1];
			

			//Implements a while loop for the distances desired.
			int dist = StartDistance;
			int scanCount = 1;
			numWavelengths = 0;
			// Distances run StartDistance up to EndDistance inclusive in StepSize steps, for
			// example 10, 20 and 30 for start 10, end 30 and step 10.
			while (dist <= EndDistance && Calibrating)
			{
				MovePlaque(dist);
				// The distance is sent to the instrument once the plaque has arrived so the record
				// is tagged with it.
				MainWindow.port.Write(dist.ToString() + "\r");
				System.Threading.Thread.Sleep(500);
				// Clears instrument output from before the move so the first data line found
				// belongs to this distance.
				MainWindow.port.DiscardInBuffer();
				System.Collections.Generic.List<DataView.RawDataRecordType> lastRecord = new System.Collections.Generic.List<DataView.RawDataRecordType>();
				int idx = 0;
				string tempString = GetNextSerialDataString(true);
				while (tempString != null)
				{
					lastRecord.Add(ParseHBBSerialData(tempString));
					numWavelengths = Math.Max(numWavelengths, (Int32)(lastRecord[idx].sampleNumber + 1));
					PlotDataRecord(lastRecord[idx]);
					tempString = GetNextSerialDataString(false);
					idx++;
				}
				AddSeriesNaN();

				//Determine what wavelength we should use to do the depth vs signal calibration.
				//Subject to change (but as of this writing, probably 550nm - look at open ocean reference value from Hydrolight)
				//To do this, take all the wavelengths, subtract 550nm, take the absolute value so we don't care if it is above or below,
				//Order by increasing (with the smallest value being at the top), take the index, and return the first value (or -1 if list is empty...)
				int plotIndex = lastRecord.Select((d, i) => new { wl = d.wavelength, Index = i })
											.OrderBy(x => Math.Abs(x.wl - 550))
											.Select(x => x.Index)
											.DefaultIfEmpty(-1)
											.First();

				if(plotIndex < 0)   //If there is no data, abort the calibration and still close out the cal tank connection...
                {
					break;
                }

				//Place the data point in the correct plot.
				depthLP.AddDataPoint(0, dist, lastRecord[plotIndex].pmtLowOn - lastRecord[plotIndex].pmtLowOff);
				depthLP.lineSeries1.Title = lastRecord[plotIndex].wavelength.ToString() + " nm"; //Add the wavelength to the title.
				CheckGainRatio(lastRecord);

				dist = dist + StepSize;
				scanCount = scanCount + 1;
			}

			EndCalibration();
		}

		/// <summary>
		/// Runs on both normal finish and abort: stops any running scan, turns auto gain back on,
		/// shows the file names, then unlocks the UI on the dispatcher.
		/// </summary>
		private void EndCalibration()
		{
			try
			{
				MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //^C to end command
				System.Threading.Thread.Sleep(200);
				MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //Make sure to actually end out of the scan (hopefully only Harmless ...)
			}
			catch { }

			//Reenable autogain
			MainWindow.port.Write("autogain 1\r");
			//Display the files created
			if (Calibrating)// Finished naturally instead of being aborted
			{
				System.Windows.MessageBox.Show("PMT Gain Calibration File: " + PMTCalFilename + "\nPlaque Calibration File:      " + PlaqueCalFilename, "Calibration Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
			}
			else
			{
				System.Windows.MessageBox.Show("PMT Gain Calibration File: " + PMTCalFilename + "\nPlaque Calibration File:      " + PlaqueCalFilename, "Calibration Incomplete!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
			}
			// This flag decides which message box was shown, so it is cleared only after the
			// message.
			Calibrating = false;
			//Reset UI status indicators and enable other tabs....
			this.Dispatcher.Invoke(() =>
			{
				CalSettingsGrid.IsEnabled = true;
				StartStopButton.Content = "Start Calibration";
				StartStopButton.IsEnabled = true;
				MainWindow mw = (MainWindow)Window.GetWindow(this);
				mw.CollectDataTab.IsEnabled = true;
				mw.TerminalTab.IsEnabled = true;
				mw.SettingsTab.IsEnabled = true;
				mw.OffloadTab.IsEnabled = true;
			});
		}

		private void CheckGainRatio(System.Collections.Generic.List<DataView.RawDataRecordType> records)
		{
			var boxcarHighOn = new System.Collections.Generic.List<double>();
			var boxcarLowOn = new System.Collections.Generic.List<double>();
			var boxcarRawOn = new System.Collections.Generic.List<double>();
			var netHigh = new System.Collections.Generic.List<double>();
			var netLow = new System.Collections.Generic.List<double>();
			var netRaw = new System.Collections.Generic.List<double>();
			var wavelengths = new System.Collections.Generic.List<double>();

			foreach (var record in records)
			{
				boxcarHighOn.Add(record.pmtHighOn);
				boxcarLowOn.Add(record.pmtLowOn);
				boxcarRawOn.Add(record.pmtRawOn);
				netHigh.Add(record.pmtHighOn - record.pmtHighOff);
				netLow.Add(record.pmtLowOn - record.pmtLowOff);
				netRaw.Add(record.pmtRawOn - record.pmtRawOff);
				wavelengths.Add(record.wavelength);
			}

			// Max and Average throw on an empty list; the caller reaches this only after a
			// non-empty record list has given an index.
			var maxHighOn = boxcarHighOn.Max();
			var meanHighOn = netHigh.Average();
			// The high/low ratio is plotted only when neither channel's on count reaches
			// saturationLevel and both mean net signals are above 50.
			if (maxHighOn < saturationLevel && meanHighOn > 50 && boxcarLowOn.Max() < saturationLevel && netLow.Average() > 50)  //Enough signal and not washing out the high or low gain.
			{
				//Get the ratio for every wavelength
				for (int i = 0; i < boxcarHighOn.Count; ++i)
				{
					// A zero low-gain net signal plots as 0 instead of dividing by zero.
					double value = (netLow[i] == 0) ? 0 : netHigh[i] / netLow[i];
					gainRatioLP.AddDataPoint(0, wavelengths[i], value);
				}
				gainRatioLP.AddDataPoint(0, double.NaN, double.NaN);
			}

			var maxLowOn = boxcarLowOn.Max();
			var meanLowOn = netLow.Average();
			if (maxLowOn < saturationLevel && meanLowOn > 50 && boxcarRawOn.Max() < saturationLevel && netRaw.Average() > 50)
			{//Enough signal and not washing out the low gain or the raw.
				for (int i = 0; i < boxcarHighOn.Count; ++i)
				{
					// A zero raw net signal plots as 0 instead of dividing by zero.
					double value = (netRaw[i] == 0) ? 0 : netLow[i] / netRaw[i];
					gainRatioLP.AddDataPoint(1, wavelengths[i], value);
				}
				gainRatioLP.AddDataPoint(1, double.NaN, double.NaN);
			}
		}

		/// <summary>
		/// If deleteFile = true, it has no use for the returned value. When plotCal = true, it has no use for note-saving (because we want to keep the log of the best gain)
		/// WARNING: Ugly method...
		/// </summary>
		/// <param name="distance_mm"></param>
		/// <param name="PlotCal"></param>
		/// <param name="deleteFile"></param>
		/// <returns></returns>
		private int PMTGainScan(int distance_mm, bool PlotCal, bool deleteFile)
		{
			//Move the Plaque to the requested distance
			MovePlaque(distance_mm);
			//Store the wavelength range settings
			int defaultNmStart, defaultNmEnd, defaultNmStep;

			// The wavelength window is saved here and restored after the sweep; GetParameter
			// returns 0 for an unreadable reply, which would then be written back as 0.
			defaultNmStart = GetParameter("nmstart");
			System.Threading.Thread.Sleep(500);

			defaultNmEnd = GetParameter("nmend");
			System.Threading.Thread.Sleep(500);

			defaultNmStep = GetParameter("nmstep");

			//Do a scan W/O sending lots of data over the cable (only need a few wavelengths, but they need to capture peaks well as we don't look at them)
			MainWindow.port.Write("nmstart 450\r");
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write("nmend 650\r");
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write("nmstep 20\r");
			System.Threading.Thread.Sleep(1000);
			MainWindow.port.DiscardInBuffer();

			var gainscanCmd = "gainscan " + PMTGainStart.ToString() + " " + PMTGainEnd.ToString() + " " + PMTGainStep.ToString() + "\r";
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write(gainscanCmd);

            System.Threading.Thread.Sleep(500);
            MainWindow.port.ReadLine(); //This reads the carriage return/new line control codes. But in the interest of speed, again, not storing them.
			// The second reply line is split on ':' and field 1 is the file name; a reply without
			// ':' throws IndexOutOfRangeException.
			String FilenameTemp = MainWindow.port.ReadLine().Split(':')[1];
			MainWindow.port.DiscardInBuffer();
			
			int maxGain = 0; //Max gain that functions without maxing out the instrument
			int scanCount = 0;

			numWavelengths = 0;
			while (Calibrating)//do this until the user aborts or we have filled this plot (Modified to ensure we get data)
			{
				//Pull the data for one scan
				System.Collections.Generic.List<DataView.RawDataRecordType> lastRecord = new System.Collections.Generic.List<DataView.RawDataRecordType>();
				int idx = 0;
				string tempString = GetNextSerialDataString(true);
				while (tempString != null)
                {
					lastRecord.Add(ParseHBBSerialData(tempString));
					numWavelengths = Math.Max(numWavelengths, (Int32)(lastRecord[idx].sampleNumber + 1));
					PlotDataRecord(lastRecord[idx]);
					tempString = GetNextSerialDataString(false);
					this.Dispatcher.Invoke(() =>
					{
						CurrentPMTGainLabel.Content = "Current PMT Gain: " + lastRecord[idx].pmtGain.ToString();
					});
					++idx;
				}
				AddSeriesNaN();
				if (PlotCal)
				{
					PMTCalFilename = FilenameTemp;

					//Determine what wavelength we should use to do the depth vs signal calibration.
					//Subject to change (but as of this writing, 470nm - since that's what the other CDOM calibration tank uses.)
					//To do this, take all the wavelengths, subtract 470nm, take the absolute value so we don't care if it is above or below,
					//Order by increasing (with the smallest value being at the top), take the index, and return the first value (or -1 if list is empty...)
					int plotIndex = lastRecord.Select((d,i) => new { wl = d.wavelength, Index = i })
														.OrderBy(x => Math.Abs(x.wl - 470))
														.Select(x => x.Index)
														.DefaultIfEmpty(-1)
														.First();

					//Bail out if the raw gain is too high.
					if(plotIndex < 0 || lastRecord[plotIndex].pmtRawOn > saturationLevel)
                    {
						try
						{
							MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //^C to end command
							System.Threading.Thread.Sleep(200);
							MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //Make sure to actually end out of the scan (hopefully only Harmless ...)
							System.Threading.Thread.Sleep(10000); //Give it a bit to cool off...
						}
						catch { }
						break;
					}

					double signal = lastRecord[plotIndex].pmtRawOn - lastRecord[plotIndex].pmtRawOff;
					// Only points with positive net signal go on the log axis, since a log axis
					// cannot show zero or negative values.
					if (signal > 1 && lastRecord[plotIndex].pmtRawOn < saturationLevel) //Ensure we're seeing a good signal...
					{
						((OxyPlot.Series.ScatterSeries)PMTCal.Series[0]).Points.Add(new OxyPlot.Series.ScatterPoint(lastRecord[plotIndex].pmtGain, signal)); //Plot it on the scatter.
						PMTCal.InvalidatePlot(true);
					}
				}

				System.Collections.Generic.List<double> pmtLowOns = new System.Collections.Generic.List<double>();

				foreach (var record in lastRecord)
				{
					pmtLowOns.Add(record.pmtLowOn);
				}


				// An empty scan counts as over the limit, and if PlotCal is false it ends the
				// sweep.
				if (pmtLowOns.Count > 0 && pmtLowOns.Max() < saturationLevel)  //Only want to keep changing if we have not yet maxed out the signal.
				{
					// idx-1 is the last record of this scan; the gain only ever rises, so one
					// noisy low scan cannot pull the chosen gain down.
					maxGain = (int)Math.Max(maxGain, lastRecord[idx-1].pmtGain); //We don't want our gain to decrease in case of noise (most likely to pop at the low end if it happens - also, noise is still doesn't max out)
				}
				else//we've gone too high -- disable the device and get out...(acquisition should happen in the background from the instrument so shutting this down hopefully doesn't leave the instrument in a bad state)
				{
					// While plotting, the sweep goes on past saturation so the whole gain curve is
					// drawn; only the search for a working gain stops early.
					if(!PlotCal)//It is not the final gain, all we care about... So bail out. Otherwise, we need the final plot...
                    {
						try
						{
							MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //^C to end command
							System.Threading.Thread.Sleep(200);
							MainWindow.port.Write(new byte[] { 0x03 }, 0, 1);  //Make sure to actually end out of the scan (hopefully only Harmless ...)
							System.Threading.Thread.Sleep(10000); //Give it a bit to cool off...
						}
						catch { }
						break;
                    }
				}

				//To keep the device from wasting time once it maxes out
				//If the last scan reached the ending PMT gain, break. This is the best we can possibly do, and we don't want to keep changing the gain and settling...
				if(lastRecord[idx-1].pmtGain == PMTGainEnd)
                {
					break;
                }
			}
			//return the nm start/end/step to what they originally were...
			MainWindow.port.Write("nmstart " + defaultNmStart.ToString()  + "\r");
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write("nmend " + defaultNmEnd.ToString() + "\r");
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write("nmstep " + defaultNmStep.ToString() + "\r");
			System.Threading.Thread.Sleep(500);

			//If we don't care about the note entry (like for the PMT gain scan that we actually need to know the gain it failed at - otherwise we
			// have no use for the data), delete the file here) No need to contribute to the SD card being full any longer than it has to be...
			if (deleteFile)
            {
				SequoiaComms.SQComms.deleteFiles(MainWindow.port, new string[] { FilenameTemp });
				System.Threading.Thread.Sleep(1000);
			}

			return maxGain;
		}

		private void SetPMTGain(int gain)
		{
			var gainCmd = "pmt " + gain.ToString() + "\r";
			System.Threading.Thread.Sleep(500);
			MainWindow.port.Write(gainCmd);
			// Waits 4 s after setting the gain, before any data is taken.
			System.Threading.Thread.Sleep(4000);
		}

		private int GetParameter(string command)
		{
			MainWindow.port.DiscardInBuffer();
			MainWindow.port.Write(command + "\r");
			// The first line is the echo; the value is the text after ':' in the second line, and
			// 0 is returned when it is missing or not an integer.
			MainWindow.port.ReadLine(); //This reads the carriage return/new line control codes. But in the interest of speed, again, not storing them.
			int value;
			string[] receivedData = MainWindow.port.ReadLine().Split(':');
			if (receivedData.Length < 2 || !Int32.TryParse(receivedData[1], out value))
				return 0;
			else
				return value;
		}
		#region Cal Tank Communications
		private int MovePlaque(int distance_mm)
        {
			CalTankPort.DiscardInBuffer();
			Write2CalTank("mm " + distance_mm.ToString() + "\r");
			string retVal = "";
			// Waits until the tank prints "Current Distance". Read timeouts and a closed port are
			// swallowed, so a tank that stops answering keeps this waiting until Stop clears
			// Calibrating.
			while(!retVal.Contains("Current Distance") && Calibrating)  //I think this is what constitutes done.
			{
				System.Threading.Thread.Sleep(500);
				try
				{
					retVal = CalTankPort.ReadLine();
				}
				catch
				{ }
			}

			// The reply is expected as text followed by '=' and the distance; an unparsable reply
			// returns 0 without retrying the move.
			string[] splitComms = retVal.Split('=');
			if(splitComms.Length < 2 || !Double.TryParse(splitComms[1], out double distanceActual))
            {
				//We didn't properly get a response from the tank.
				return 0;
            }
			else
            {
				// On a mismatch it moves again by recursion, but the value returned is still the
				// first distance reached, not the retried one.
				if(distanceActual != distance_mm)
                {
					//The wrong distance was reached, so move again.
					MovePlaque(distance_mm);
				}
				return (int)distanceActual;
            }
        }

		/// <summary>
		/// Sends one character every 10 ms, so a command like "mm 120\r" takes about 70 ms.
		/// </summary>
		private void Write2CalTank(string cmd)
		{
			//Send this one character at a time because the cal tank takes commands a character at a time...
			foreach (var c in cmd)
			{
				CalTankPort.Write(c.ToString());
				System.Threading.Thread.Sleep(10);
			}
		}
		#endregion
		#region Serial Data
		/// <summary>
		/// This will search for the given string until we have a sync value (or in the case of a bad measurement, read until we find some valid data
		/// </summary>
		/// <returns></returns>
		private string GetNextSerialDataString(bool skipHeaderLines)
		{
			string line = "";
			//Ignore any terminal output from previous lines.
			if (skipHeaderLines) //We need to bias our string location here to start at the end of a data line, but only on the first scan...
			{
				// The 5 second timeout applies only while hunting for the first data line, and the
				// old timeout is put back on every exit path.
				var oldTimeout = MainWindow.port.ReadTimeout;
				MainWindow.port.ReadTimeout = 5000;
				var headerCounter = 0;
				// Reads at most about 13 lines looking for one that starts with '1'; any non-data
				// output beyond that returns null so a silent or chatty instrument cannot hang the
				// first read of a scan.
				while (string.IsNullOrEmpty(line) || line[0] != '1')
				{
					try
					{
						line = MainWindow.port.ReadLine();
					}
					catch (TimeoutException)
					{
						//Couldn't find the device or it just isn't giving any :\
						MainWindow.port.ReadTimeout = oldTimeout;
						return null;
					}
					if (headerCounter > 12) //12 Wavelengths max
					{
						//Didn't find the sync word "1" ... Abort out...
						MainWindow.port.ReadTimeout = oldTimeout;
						return null;
					}
					++headerCounter;
				}
				MainWindow.port.ReadTimeout = oldTimeout;
				return line;
			}
			else
			{
				try
				{
					line = MainWindow.port.ReadLine();
					// Any line not starting with '1' ends the scan, so one malformed line mid-scan
					// cuts the record list short rather than being skipped.
					if (string.IsNullOrEmpty(line) || line[0] != '1') //Not a data line - this scan is finished.
					{
						return null;
					}
				}
				catch(TimeoutException)
				{
					return null;
				}
				return line;
			}
		}

		/// <summary>
		/// Turn the string of data from the serial port into a RawDataRecordType, parsing each space-separated field directly.
		/// Fields that cannot be parsed default to 0.
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		private DataView.RawDataRecordType ParseHBBSerialData(string line)
		{
			//Initial data parsing
			DataView.RawDataRecordType data = new DataView.RawDataRecordType();

			// Fields are indexed by fixed position, so a line with fewer than 29 space-separated
			// fields throws IndexOutOfRangeException; only unparsable numbers fall back to 0.
			var splitLine = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

			data.scanNumber = Double.TryParse(splitLine[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var scanNum) ? scanNum : 0;
			data.sampleNumber = Double.TryParse(splitLine[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var sampleNum) ? sampleNum : 0;
			data.date = splitLine[2];
			data.time = splitLine[3];
			data.stepperPosition = Double.TryParse(splitLine[4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var stepPosition) ? stepPosition : 0;
			data.wavelength = Double.TryParse(splitLine[5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var wavelength) ? wavelength : 0;
			data.ledPower = Double.TryParse(splitLine[6], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var ledPower) ? ledPower : 0;
			data.pmtGain = Double.TryParse(splitLine[7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtGain) ? pmtGain : 0;
			//Skip the meta-data field here
			var offset = 8;
			data.pmtRawOn = Double.TryParse(splitLine[offset + 1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtRawOn) ? pmtRawOn : 0;
			data.pmtRawOnSTD = Double.TryParse(splitLine[offset + 2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtRawOnSTD) ? pmtRawOnSTD : 0;
			data.refOn = Double.TryParse(splitLine[offset + 3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var refOn) ? refOn : 0;
			data.refOnSTD = Double.TryParse(splitLine[offset + 4], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var refOnSTD) ? refOnSTD : 0;
			data.pmtRawOff = Double.TryParse(splitLine[offset + 5], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtRawOff) ? pmtRawOff : 0;
			data.pmtRawOffSTD = Double.TryParse(splitLine[offset + 6], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtRawOffSTD) ? pmtRawOffSTD : 0;
			data.refOff = Double.TryParse(splitLine[offset + 7], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var refOff) ? refOff : 0;
			data.refOffSTD = Double.TryParse(splitLine[offset + 8], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var refOffSTD) ? refOffSTD : 0;
			data.pmtLowOn = Double.TryParse(splitLine[offset + 9], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtLowOn) ? pmtLowOn : 0;
			data.pmtLowOnSTD = Double.TryParse(splitLine[offset + 10], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtLowOnSTD) ? pmtLowOnSTD : 0;
			data.pmtHighOn = Double.TryParse(splitLine[offset + 11], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtHighOn) ? pmtHighOn : 0;
			data.pmtHighOnSTD = Double.TryParse(splitLine[offset + 12], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtHighOnSTD) ? pmtHighOnSTD : 0;
			data.pmtLowOff = Double.TryParse(splitLine[offset + 13], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtLowOff) ? pmtLowOff : 0;
			data.pmtLowOffSTD = Double.TryParse(splitLine[offset + 14], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtLowOffSTD) ? pmtLowOffSTD : 0;
			data.pmtHighOff = Double.TryParse(splitLine[offset + 15], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtHighOff) ? pmtHighOff : 0;
			data.pmtHighOffSTD = Double.TryParse(splitLine[offset + 16], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pmtHighOffSTD) ? pmtHighOffSTD : 0;
			data.ledTemperature = Double.TryParse(splitLine[offset + 17], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var ledTemp) ? ledTemp : 0;
			data.waterTemperature = Double.TryParse(splitLine[offset + 18], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var waterTemp) ? waterTemp : 0;
			data.depth = Double.TryParse(splitLine[offset + 19], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var depth) ? depth : 0;
			data.percentSaturation = Double.TryParse(splitLine[offset + 20], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var percentSaturation) ? percentSaturation : 0;

			return data;
		}

		private void PlotDataRecord(DataView.RawDataRecordType dataRecord)
		{
			if (dataRecord != null)
			{
				//Remove the end of a past scan.
				if (numWavelengths > 0)
				{
					// Trims the oldest points so each series holds under NumberOfScansToPlot scans
					// once the new point is added; for example 3 scans of 12 wavelengths keeps at
					// most 35 before adding. An unchecked channel is not trimmed, and its loop ends
					// at once. Points are removed under the model's SyncRoot, as the UI thread
					// clears them.
					lock (rawBBSpecLP.SyncRoot)
					{
						while (Properties.Settings.Default.PlotHighGain && rawBBSpecLP.data1.Count >= (NumberOfScansToPlot * numWavelengths))
						{
							try
							{
								rawBBSpecLP.data1.RemoveAt(0);
							}
							catch { }
						}
						while (Properties.Settings.Default.PlotLowGain && rawBBSpecLP.data2.Count >= (NumberOfScansToPlot * numWavelengths))
						{
							try
							{
								rawBBSpecLP.data2.RemoveAt(0);
							}
							catch { }
						}
						while (Properties.Settings.Default.PlotRaw && rawBBSpecLP.data3.Count >= (NumberOfScansToPlot * numWavelengths))
						{
							try
							{
								rawBBSpecLP.data3.RemoveAt(0);
							}
							catch { }
						}
					}
					lock (referenceLP.SyncRoot)
					{
						while (referenceLP.data1.Count >= (NumberOfScansToPlot * numWavelengths))
						{
							referenceLP.data1.RemoveAt(0);
						}
					}
				}


				//Add the new point to the end.
				if (Properties.Settings.Default.PlotHighGain) { rawBBSpecLP.AddDataPoint(0, dataRecord.wavelength, dataRecord.pmtHighOn - dataRecord.pmtHighOff); }
				if (Properties.Settings.Default.PlotLowGain) { rawBBSpecLP.AddDataPoint(1, dataRecord.wavelength, dataRecord.pmtLowOn - dataRecord.pmtLowOff); }
				if (Properties.Settings.Default.PlotRaw) { rawBBSpecLP.AddDataPoint(2, dataRecord.wavelength, dataRecord.pmtRawOn - dataRecord.pmtRawOff); }
				referenceLP.AddDataPoint(0, dataRecord.wavelength, dataRecord.refOn - dataRecord.refOff);
			}
		}

		/// <summary>
		/// A NaN point breaks the line between scans so one scan is not drawn joined to the next.
		/// </summary>
		private void AddSeriesNaN()
		{
			if (Properties.Settings.Default.PlotHighGain) { rawBBSpecLP.AddDataPoint(0, double.NaN, double.NaN); }
			if (Properties.Settings.Default.PlotLowGain) { rawBBSpecLP.AddDataPoint(1, double.NaN, double.NaN); }
			if (Properties.Settings.Default.PlotRaw) { rawBBSpecLP.AddDataPoint(2, double.NaN, double.NaN); }
			referenceLP.AddDataPoint(0, double.NaN, double.NaN);
		}
		#endregion
		#endregion
	}
}
