// Replacement for the SequoiaComms library: a window that asks for one line of text.
using System.Windows;
using System.Windows.Controls;

namespace SequoiaComms
{
    public class TextInputDialog : Window
    {
        public Label Question = new Label();
        readonly TextBox answerBox = new TextBox { Margin = new Thickness(5), MinWidth = 250 };

        public TextInputDialog()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            StackPanel panel = new StackPanel { Margin = new Thickness(5) };
            panel.Children.Add(Question);
            panel.Children.Add(answerBox);
            panel.Children.Add(OkCancelButtons(this));
            Content = panel;
            Loaded += (s, e) => answerBox.Focus();
        }

        public string Answer
        {
            get { return answerBox.Text; }
        }

        /// <summary>
        /// OK closes the window with DialogResult true, Cancel with false.
        /// </summary>
        internal static StackPanel OkCancelButtons(Window window)
        {
            Button ok = new Button { Content = "OK", IsDefault = true, Width = 70, Margin = new Thickness(5) };
            ok.Click += (s, e) => window.DialogResult = true;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 70, Margin = new Thickness(5) });
            return buttons;
        }
    }
}
