/*
 * A line series supplies points for an x range, a stroke color and a stroke width.
 */
using System.Collections.Generic;
using System.Drawing;

namespace HivePlots
{
    public interface IPlotLinearSeries
    {
        IList<PlotPoint> GetPoints(float xMin, float xMax);

        Color Color { get; }
        float Width { get; }
    }
}
