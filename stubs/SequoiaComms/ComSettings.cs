// Replacement for the SequoiaComms library: the window for the COM port and the offload rate.
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace SequoiaComms
{
    public class ComSettings : Window
    {
        readonly CheckBox autoSearchBox = new CheckBox { Content = "Search all ports for the instrument", Margin = new Thickness(5) };
        readonly ComboBox portBox = new ComboBox { Margin = new Thickness(5) };
        readonly ComboBox baudBox = new ComboBox { Margin = new Thickness(5) };

        public ComSettings(bool autoSearch, string userSetCom, int offloadBaudIndex)
        {
            Title = "COM Settings";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            autoSearchBox.IsChecked = autoSearch;
            portBox.ItemsSource = SerialPort.GetPortNames();
            portBox.SelectedItem = userSetCom;
            baudBox.ItemsSource = SQComms.OffloadRates;
            baudBox.SelectedIndex = offloadBaudIndex;

            StackPanel panel = new StackPanel { Margin = new Thickness(5) };
            panel.Children.Add(autoSearchBox);
            panel.Children.Add(new Label { Content = "COM port" });
            panel.Children.Add(portBox);
            panel.Children.Add(new Label { Content = "Offload baud rate" });
            panel.Children.Add(baudBox);
            panel.Children.Add(TextInputDialog.OkCancelButtons(this));
            Content = panel;
        }

        /// <summary>
        /// The port is written back only when one is selected.
        /// </summary>
        public void getComSelection(ref bool autoSearch, ref string port)
        {
            autoSearch = autoSearchBox.IsChecked == true;
            if (portBox.SelectedItem != null)
                port = (string)portBox.SelectedItem;
        }

        public int getBaudSelection()
        {
            return baudBox.SelectedIndex;
        }
    }
}
