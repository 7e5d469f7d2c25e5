/*
 * Builds an OxyPlot model for a live line chart with either one or three series, each bound
 * through ItemsSource to its own point collection that callers fill one point at a time. Both
 * constructors first run MakeXYPlot, which adds the Y axis, then the X axis, then the first
 * series. The three-series constructor then adds two more series. AddDataPoint and clearPlot
 * change the collections under SyncRoot and then have the plot re-read them, while SetStyle and
 * SetMinimumRange tune series and axes after construction.
 */
using System;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.ObjectModel;

namespace HyperBb
{
    class LinePlot : PlotModel
    {
        /// <summary>
        /// Only the three-series constructor assigns lineSeries2 and lineSeries3, so with the
        /// single-series constructor they stay null.
        /// </summary>
        public LineSeries lineSeries1;
        public LineSeries lineSeries2;
        public LineSeries lineSeries3;
        // Many LineSeries(DataPoints) will cause Memory Leak when plotting in real time
        // Fix at maximum of 50000 DataPoints per series
        public int maxNumDataPoint = 50000;

        /// <summary>
        /// All three collections always exist, even when only data1 is bound to a series.
        /// </summary>
        public ObservableCollection<DataPoint> data1 = new ObservableCollection<DataPoint>();
        public ObservableCollection<DataPoint> data2 = new ObservableCollection<DataPoint>();
        public ObservableCollection<DataPoint> data3 = new ObservableCollection<DataPoint>();

        public LinePlot(string yLabel, string xLabel, string seriesName, bool invertedY)
        {
            MakeXYPlot(yLabel, xLabel, seriesName, invertedY);
        }

        /// <summary>
        /// Series two and three get no XAxisKey, so OxyPlot places them on its default axes rather
        /// than by key.
        /// </summary>
        public LinePlot(string yLabel, string xLabel1, string series1Name,
            string series2Name, string series3Name, bool inverted)
        {
            MakeXYPlot(yLabel, xLabel1, series1Name, inverted);

            lineSeries2 = new LineSeries() { Title = series2Name, MarkerSize = 3, StrokeThickness = 1, ItemsSource = data2 };
            lineSeries3 = new LineSeries() { Title = series3Name, MarkerSize = 3, StrokeThickness = 1, ItemsSource = data3 };

            Series.Add(lineSeries2);
            Series.Add(lineSeries3);
            LegendPadding = 0;

        }

        private void MakeXYPlot(string yLabel, string xLabel, string seriesName, bool invertedY)
        {
            // Swapping to 1 and 0 flips the left axis so that larger Y values are drawn lower
            // down.
            int yStartPos = 0, yEndPos = 1;
            if (invertedY)
            {
                yStartPos = 1;
                yEndPos = 0;
            }
            LinearAxis axY1 = new LinearAxis
            {
                Position = AxisPosition.Left,
                StartPosition = yStartPos,
                EndPosition = yEndPos,
                Title = yLabel,
                FontSize = 16,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                AbsoluteMinimum = 0
            };

            LinearAxis axX = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = xLabel,
                Key = xLabel,
                FontSize = 16,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                AbsoluteMinimum = 0
            };

            lineSeries1 = new LineSeries() { Title = seriesName, MarkerSize = 3, StrokeThickness = 1, ItemsSource = data1 };
            // The key matches the X axis Key set above, which binds this series to that axis by
            // name.
            lineSeries1.XAxisKey = xLabel;
            // OxyPlot fills {1} with the X axis title, {2} with the X value, {3} with the Y axis
            // title and {4} with the Y value.
            lineSeries1.TrackerFormatString = "{1}: {2:0.##}\n{3}: {4:0.##}";

            Axes.Add(axY1);
            Axes.Add(axX);
            Series.Add(lineSeries1);
            LegendFontSize = 16;
        }

        public void SetStyle(int seriesNum, MarkerType MarkerShape, OxyColor Color)
        {
            switch (seriesNum)
            {
                case 0:
                    lineSeries1.MarkerType = MarkerShape;
                    lineSeries1.MarkerStroke = Color;
                    lineSeries1.MarkerFill = Color;
                    lineSeries1.Color = Color;
                    break;
                case 1:
                    lineSeries2.MarkerType = MarkerShape;
                    lineSeries2.MarkerStroke = Color;
                    lineSeries2.MarkerFill = Color;
                    lineSeries2.Color = Color;
                    break;
                case 2:
                    lineSeries3.MarkerType = MarkerShape;
                    lineSeries3.MarkerStroke = Color;
                    lineSeries3.MarkerFill = Color;
                    lineSeries3.Color = Color;
                    break;
                default:
                    break;
            }
        }

        public void SetMinimumRange(double MinRangeBottom, double MinRangeLeft, double MinRangeTopOrRight = 0)
        {
            // This relies on the order MakeXYPlot adds axes: index 0 is the left Y axis and index
            // 1 is the bottom X axis.
            Axes[0].MinimumRange = MinRangeLeft;
            Axes[1].MinimumRange = MinRangeBottom;
            // MakeXYPlot adds only two axes, so the third value is used only if another axis has
            // been added to the model.
            if (Axes.Count > 2)
            {
                Axes[2].MinimumRange = MinRangeTopOrRight;
            }
        }

        public void AddDataPoint(int seriesNum, double x, double y)
        {
            // Worker threads add points while the UI thread clears and draws them, so the points
            // change only under the model's SyncRoot, which OxyPlot also holds to read them.
            lock (SyncRoot)
            {
                // Any seriesNum other than 0 or 1, negatives included, falls through to data3.
                if (seriesNum == 0)
                {
                    // Once a series holds maxNumDataPoint points, each add drops the oldest first.
                    if (data1.Count >= maxNumDataPoint)
                    {
                        // Only one point is dropped per add, so lowering maxNumDataPoint does not
                        // shrink a full series. With 50000 points and a new limit of 100, each add
                        // removes one point and adds one, leaving 50000.
                        data1.RemoveAt(0);
                    }
                    data1.Add(new DataPoint(x, y));
                }
                else if (seriesNum == 1)
                {
                    if (data2.Count >= maxNumDataPoint)
                    {
                        data2.RemoveAt(0);
                    }
                    data2.Add(new DataPoint(x, y));
                }
                else
                {
                    if (data3.Count >= maxNumDataPoint)
                    {
                        data3.RemoveAt(0);
                    }
                    data3.Add(new DataPoint(x, y));
                }
            }

            // Passing true makes OxyPlot re-read the ItemsSource collections. This runs after the
            // lock is released so the redraw does not hold SyncRoot.
            InvalidatePlot(true);
        }

        public void clearPlot()
        {
            lock (SyncRoot)
            {
                // All three collections are cleared whichever constructor built the plot.
                data1.Clear();
                data2.Clear();
                data3.Clear();
            }
            InvalidatePlot(true);
        }
    }
}
