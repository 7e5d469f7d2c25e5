using System.ComponentModel;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using SequoiaComms;

namespace HyberBb
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The instrument's port, shared by every tab. A field, so FileTransfer can pass it by ref.
		/// </summary>
		public static SerialPort port;

		public MainWindow()
		{
			InitializeComponent();
			// The search takes a while, so it runs off the UI thread.
			Task.Factory.StartNew(FindInstrument);
		}

		/// <summary>
		/// Looks for the instrument the way the Offload tab does, starting from the last port it
		/// answered on (the user's port when auto-search is off).
		/// </summary>
		private void FindInstrument()
		{
			string lastCom = Properties.Settings.Default.AutoSearch ? Properties.Settings.Default.LastCom : Properties.Settings.Default.UserSetCom;
			if (SQComms.SearchForInstrument(ref port, new int[] { 9600 }, ref lastCom, Properties.Settings.Default.AutoSearch, new string[] { "Hyper-bb:>" }, new string[] { "zzz", "Instrument is not in External Interface Mode" }))
			{
				Properties.Settings.Default.LastCom = lastCom;
				Properties.Settings.Default.Save();
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			CalibrationControl.OnWindowClosing();
		}
	}
}
