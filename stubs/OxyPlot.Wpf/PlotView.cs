// Stand-in for OxyPlot.Wpf: the plot control that the views name. It holds the model and draws
// nothing; the real package is a renderer and is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }

        /// <summary>
        /// Nothing is drawn, so there is nothing to redraw.
        /// </summary>
        public void InvalidatePlot(bool updateData)
        {
        }
    }
}
