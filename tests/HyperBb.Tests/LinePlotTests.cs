/*
 * Tests for LinePlot, the OxyPlot chart wrapper, covering how its public members behave from the
 * outside. AddDataPoint routes each point by series number into data1, data2 or data3 and drops
 * the oldest point once maxNumDataPoint is reached, while clearPlot empties all three. Both
 * methods wait for the lock on SyncRoot. Axes[0] is the left (Y) axis and Axes[1] the bottom (X)
 * axis, as the axis tests assert. Every test builds a fresh plot, so no state carries from one
 * test to the next.
 */
using System.Globalization;
using System.Threading.Tasks;
using OxyPlot;
using OxyPlot.Axes;
using Xunit;

namespace HyperBb.Tests
{
    public class LinePlotTests
    {
        /// <summary>
        /// The last constructor argument is the inverted flag, as InvertedPlot_SwapsTheYAxisEnds
        /// shows, so this plot has three series and a normal Y axis.
        /// </summary>
        static LinePlot ThreeSeries()
        {
            return new LinePlot("PMT Net Counts", "Wavelength (nm)", "High Gain", "Low Gain", "Raw", false);
        }

        [Fact]
        public void AddDataPoint_SendsEachSeriesNumberToItsCollection()
        {
            LinePlot plot = ThreeSeries();

            plot.AddDataPoint(0, 450, 1);
            plot.AddDataPoint(1, 460, 2);
            plot.AddDataPoint(2, 470, 3);
            // Series number 7 has no collection of its own, yet the expected result puts it in
            // data3 alongside 2.
            plot.AddDataPoint(7, 480, 4);

            Assert.Equal(new[] { new DataPoint(450, 1) }, plot.data1);
            Assert.Equal(new[] { new DataPoint(460, 2) }, plot.data2);
            Assert.Equal(new[] { new DataPoint(470, 3), new DataPoint(480, 4) }, plot.data3);
        }

        [Fact]
        public void AddDataPointAndClearPlot_WaitWhileAnotherThreadHoldsTheModel()
        {
            LinePlot plot = ThreeSeries();
            Task add, clear;

            // While the test holds SyncRoot, AddDataPoint must block. The 200 ms wait only shows
            // the call had not finished by then, and the 5000 ms wait after the lock is released
            // gives it time to complete.
            lock (plot.SyncRoot)
            {
                add = Task.Run(() => plot.AddDataPoint(0, 450, 1));
                Assert.False(add.Wait(200));
            }
            Assert.True(add.Wait(5000));
            Assert.Single(plot.data1);

            lock (plot.SyncRoot)
            {
                clear = Task.Run(() => plot.clearPlot());
                Assert.False(clear.Wait(200));
                // data1 still holds its point while clearPlot waits, which shows that clearPlot
                // takes the lock before it touches the data.
                Assert.Single(plot.data1);
            }
            Assert.True(clear.Wait(5000));
            Assert.Empty(plot.data1);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void AddDataPoint_AtTheCapDropsTheOldestPoint(int seriesNum)
        {
            LinePlot plot = ThreeSeries();
            // With the cap at 3, adding the points 1 to 5 leaves 3, 4, 5. Each add beyond the cap
            // removes the first point, so the remaining points stay in oldest-first order.
            plot.maxNumDataPoint = 3;

            for (int x = 1; x <= 5; x++)
            {
                plot.AddDataPoint(seriesNum, x, x);
            }

            // The array index matches the series number, so this picks the collection that
            // seriesNum should have filled.
            var data = new[] { plot.data1, plot.data2, plot.data3 }[seriesNum];
            Assert.Equal(new[] { new DataPoint(3, 3), new DataPoint(4, 4), new DataPoint(5, 5) }, data);
        }

        [Fact]
        public void ClearPlot_EmptiesAllThreeSeries()
        {
            LinePlot plot = ThreeSeries();
            plot.AddDataPoint(0, 1, 1);
            plot.AddDataPoint(1, 1, 1);
            plot.AddDataPoint(2, 1, 1);

            plot.clearPlot();

            Assert.Empty(plot.data1);
            Assert.Empty(plot.data2);
            Assert.Empty(plot.data3);
        }

        [Fact]
        public void SetMinimumRange_SetsLeftAndBottomAxesAndIgnoresAThirdValueOnTwoAxes()
        {
            LinePlot plot = new LinePlot("PMT Gain", "Sample Number", "", false);

            // Of the arguments (5, 7, 9), 5 goes to the bottom axis and 7 to the left axis. This
            // plot has only two axes, so 9 is ignored without an error.
            plot.SetMinimumRange(5, 7, 9);

            Assert.Equal(AxisPosition.Left, plot.Axes[0].Position);
            Assert.Equal(7, plot.Axes[0].MinimumRange);
            Assert.Equal(AxisPosition.Bottom, plot.Axes[1].Position);
            Assert.Equal(5, plot.Axes[1].MinimumRange);
            Assert.Equal(2, plot.Axes.Count);
        }

        [Fact]
        public void SetStyle_OnOneSeriesStylesSeriesZeroAndIgnoresUnknownNumbers()
        {
            LinePlot plot = new LinePlot("Ref. Counts", "Wavelength (nm)", "", false);

            plot.SetStyle(0, MarkerType.Cross, OxyColors.Green);
            // Series number 3 does not exist, and the call must neither throw nor change
            // lineSeries1. A null lineSeries2 shows that a one-series plot creates only
            // lineSeries1.
            plot.SetStyle(3, MarkerType.Circle, OxyColors.Red);

            Assert.Equal(MarkerType.Cross, plot.lineSeries1.MarkerType);
            Assert.Equal(OxyColors.Green, plot.lineSeries1.Color);
            Assert.Null(plot.lineSeries2);
        }

        [Theory]
        [InlineData(false, 0, 1)]
        [InlineData(true, 1, 0)]
        public void InvertedPlot_SwapsTheYAxisEnds(bool inverted, double start, double end)
        {
            // Setting inverted swaps the 0 and 1 StartPosition and EndPosition of the Y axis,
            // which flips the direction in which values run.
            LinePlot plot = new LinePlot("Depth", "Sample Number", "", inverted);

            Assert.Equal(start, plot.Axes[0].StartPosition);
            Assert.Equal(end, plot.Axes[0].EndPosition);
        }

        [Fact]
        public void Tracker_LabelsTheXValueWithTheXAxisTitle()
        {
            LinePlot plot = new LinePlot("Net Signal (Low Gain)", "Plaque Distance (mm)", "", false);

            // OxyPlot passes the series title, X axis title, X value, Y axis title and Y value.
            string text = string.Format(CultureInfo.InvariantCulture, plot.lineSeries1.TrackerFormatString, "", plot.Axes[1].Title, 120.0, plot.Axes[0].Title, 35.5);

            // The series title passed as the first argument does not appear in the text. Invariant
            // culture writes 35.5 with a dot and 120.0 as 120, and the X line comes before the Y
            // line.
            Assert.Equal("Plaque Distance (mm): 120\nNet Signal (Low Gain): 35.5", text);
        }
    }
}
