using System;
using System.Collections.Generic;
using System.Drawing;

namespace HivePlots
{
    /// <summary>
    /// Anything a PlotView can draw; Changed asks the view to draw again.
    /// </summary>
    public interface IPlotSource
    {
        event EventHandler Changed;
    }

    /// <summary>
    /// A source whose X range runs from XMin to XMax, drawn as line series over grids.
    /// </summary>
    public interface IPlotLinearSource : IPlotSource
    {
        float XMin { get; }
        float XMax { get; }

        IList<IPlotLinearSeries> Series { get; }
        IList<IPlotGrid> Grids { get; }
    }

    /// <summary>
    /// The Y range a series or source wants shown at least; NaN leaves that end to the data.
    /// </summary>
    public interface IPlotLimitHint
    {
        float YMin { get; }
        float YMax { get; }
    }

    /// <summary>
    /// Grid lines every XPeriod and YPeriod data units; a period of 0 or less draws none.
    /// </summary>
    public interface IPlotGrid
    {
        float XPeriod { get; }
        float YPeriod { get; }
        Color Color { get; }
        float Width { get; }
    }

    /// <summary>
    /// The factors by which PlotView coarsens a grid that would be too dense.
    /// </summary>
    public interface IPlotGridMultiplier
    {
        float XMultiplier { get; }
        float YMultiplier { get; }
    }

    public class PlotGrid : IPlotGrid
    {
        public PlotGrid(float xPeriod, float yPeriod, Color color)
        {
            XPeriod = xPeriod;
            YPeriod = yPeriod;
            Color = color;
        }

        public float XPeriod { get; }
        public float YPeriod { get; }
        public Color Color { get; }
        public float Width { get; set; } = 1f;
    }
}
