// Replacement for the SequoiaComms library: the window that wakes a sleeping instrument.
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SequoiaComms
{
    public class WakeFromSleep : Window
    {
        readonly string[] prompt;
        bool cancelled;

        public WakeFromSleep(string[] prompt)
        {
            this.prompt = prompt;
            Title = "Wake Instrument";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(10), Padding = new Thickness(10, 2, 10, 2) };
            cancel.Click += (s, e) => cancelled = true;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Waking the instrument...", Margin = new Thickness(10) });
            panel.Children.Add(cancel);
            Content = panel;
            ContentRendered += (s, e) => Task.Factory.StartNew(Wake);
        }

        public bool getCancelStatus()
        {
            return cancelled;
        }

        /// <summary>
        /// Tries each port for a few seconds: the wake characters go out every half second until
        /// a prompt answers.
        /// </summary>
        void Wake()
        {
            bool awake = false;
            foreach (string name in SerialPort.GetPortNames())
            {
                if (awake || cancelled)
                    break;
                try
                {
                    using (SerialPort port = new SerialPort(name, 9600))
                    {
                        port.Open();
                        for (int i = 0; i < 6 && !awake && !cancelled; i++)
                        {
                            port.Write(SQComms.WakeCommand);
                            awake = prompt.Any(SQComms.ReadUntil(port, prompt, 500).Contains);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // A port that is missing or taken cannot be the one to wake.
                }
            }
            // A window closed meanwhile, by Cancel or its close box, takes no result.
            Dispatcher.Invoke(() =>
            {
                if (IsVisible)
                    DialogResult = awake;
            });
        }
    }
}
