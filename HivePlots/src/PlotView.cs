/*
 * Draws line plots on a SkiaSharp canvas, with a horizontal scroll overlay laid over the same
 * area; the overlay's visible x range decides what is painted. Setting Source moves the Changed
 * subscription to the new source. Each change sets the overlay's virtual x extent to the source's
 * XMin..XMax and requests a repaint. A paint fetches and trims each series' points for the visible
 * range, derives a y range from the paths and any limit hints, and maps data to pixels with one
 * matrix. It then draws grid lines first and series lines over them.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace HivePlots
{
    public class PlotView : Layout<View>
    {
        ScrollOverlayView _scroll;
        SKCanvasView _graph;

        public PlotView()
        {
            Children.Add(_graph = new SKCanvasView());
            Children.Add(_scroll = new ScrollOverlayView
            {
                Orientation = ScrollOrientation.Horizontal
            });

            _scroll.VisibleBoundsChanged += _scroll_VisibleBoundsChanged;

            _graph.PaintSurface += _graph_PaintSurface;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public IPlotSource Source
        {
            get { return (IPlotSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// Assigning a new value runs OnSourceChanged with the old and new values, so subscriptions
        /// follow the bound source.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(
            propertyName: "Source",
            returnType: typeof(IPlotSource),
            declaringType: typeof(PlotView),
            propertyChanged: OnSourceChanged);

        private static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((PlotView)bindable).OnSourceChanged(oldValue as IPlotSource, newValue as IPlotSource);
        }

        /// <summary>
        /// Unsubscribing the old source stops a replaced source from still triggering repaints; a
        /// null on either side is skipped.
        /// </summary>
        private void OnSourceChanged(IPlotSource oldSource, IPlotSource newSource)
        {
            if (oldSource != null)
            {
                oldSource.Changed -= Source_Changed;
            }

            if (newSource != null)
            {
                newSource.Changed += Source_Changed;
            }

            UpdateSource();
        }

        private void Source_Changed(object sender, EventArgs e)
        {
            UpdateSource();
        }

        /// <summary>
        /// Only the x extent matters to the horizontal overlay, so height is zero; a null or
        /// non-linear source gets an empty extent.
        /// </summary>
        private void UpdateSource()
        {
            if(Source is IPlotLinearSource linear)
            {
                _scroll.VirtualBounds = new Rectangle(linear.XMin, 0, linear.XMax - linear.XMin, 0);
            }
            else
            {
                _scroll.VirtualBounds = Rectangle.Zero;
            }

            _graph.InvalidateSurface();
        }

        /// <summary>
        /// Scrolling or resizing the overlay changes the visible x range, so the canvas must
        /// repaint.
        /// </summary>
        private void _scroll_VisibleBoundsChanged(object sender, EventArgs e)
        {
            _graph.InvalidateSurface();
        }

        private void _graph_PaintSurface(object sender, SKPaintGLSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear();

            if(Source is IPlotLinearSource linearPlot)
            {
                PaintLinear(linearPlot, e.Surface, e.BackendRenderTarget.Rect);
            }
        }

        /// <summary>
        /// The canvas is cleared on every paint, so a source that is not linear leaves it blank;
        /// e.Info.Rect is the surface size in pixels.
        /// </summary>
        private void _graph_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear();

            if(Source is IPlotLinearSource linearPlot)
            {
                PaintLinear(linearPlot, e.Surface, e.Info.Rect);
            }
        }

        /// <summary>
        /// Only widens the vertical range to cover YMin..YMax, never shrinks it; Top holds the
        /// smaller y. Example: Top 2, Bottom 5 with hint 0..4 gives Top 0, Bottom 5.
        /// </summary>
        private void ApplyLimitHint(IPlotLimitHint hint, ref SKRect bounds)
        {
            if(bounds.Top > hint.YMin)
            {
                bounds.Top = hint.YMin;
            }
            if(bounds.Bottom < hint.YMax)
            {
                bounds.Bottom = hint.YMax;
            }
        }

        /// <summary>
        /// The visible bounds come from the overlay, whose virtual extent was set in data x units,
        /// so they are data coordinates.
        /// </summary>
        private void PaintLinear(IPlotLinearSource source, SKSurface surface, SKRectI paintRect)
        {
            var visibleBounds = _scroll.VisibleBounds;

            var xMax = (float)visibleBounds.Right;
            var xMin = (float)visibleBounds.Left;

            // A zero or negative width would divide by zero in scaleX below.
            if(xMin >= xMax)
            {
                return; // bail out if zero width
            }

            // Pixels per layout unit: a 2000-pixel surface on a 1000-unit-wide view gives 2, so
            // stroke widths given in layout units keep their look.
            var basePointScaleFactor = paintRect.Width / (float)Width;

            var dataBounds = SKRect.Empty;

            // Paths are kept until every series has added to the y range, because the shared
            // matrix depends on it.
            var paths = new List<(IPlotLinearSeries Series, SKPath Path)>();

            foreach(var series in source.Series)
            {
                // Asking one unit past each edge lets lines run off the sides instead of stopping
                // short.
                var points = series.GetPoints(xMin - 1, xMax + 1);
                var iMin = 0;
                var iMax = points.Count - 1;

                // Drops leading points only while the next one is still left of xMin-1, keeping
                // one point before the range. Example: X 0,1,2,3 with xMin 3 stops at iMin 1. This
                // relies on ascending X.
                while(iMin < iMax && points[iMin + 1].X < xMin - 1)
                {
                    iMin++;
                }

                while(iMin < iMax && points[iMax - 1].X > xMax + 1)
                {
                    iMax--;
                }

                // Fewer than two remaining points (including an empty list, where iMax is -1) make
                // no segment, so the series neither draws nor affects the y range.
                if(iMin >= iMax)
                {
                    continue; // skip a series that can't be painted
                }

                var pointsFinal = new SKPoint[iMax - iMin + 1];

                for(var i = iMin; i <= iMax; i++)
                {
                    var p = points[i];
                    pointsFinal[i - iMin] = new SKPoint(p.X, p.Y);
                }

                var seriesPath = new SKPath();

                seriesPath.AddPoly(pointsFinal, false);

                // The path is still in data units here, so these bounds are data bounds.
                seriesPath.GetBounds(out var seriesBounds);

                if(series is IPlotLimitHint seriesLimit)
                {
                    ApplyLimitHint(seriesLimit, ref dataBounds);
                }

                // The first series' bounds are taken as they are; later ones are merged so the
                // range covers every painted series.
                if(dataBounds.IsEmpty)
                {
                    dataBounds = seriesBounds;
                }
                else
                {
                    dataBounds = SKRect.Union(dataBounds, seriesBounds);
                }

                paths.Add((series, seriesPath));
            }

            if(source is IPlotLimitHint sourceLimit)
            {
                ApplyLimitHint(sourceLimit, ref dataBounds);
            }

            // Adds 10% of the height above and below: y 0..10 becomes -1..11.
            dataBounds.Inflate(0, dataBounds.Height * 0.1f);

            // Flat data would give zero height and a division by zero in scaleY, so it is padded
            // to a span of 2.
            if(dataBounds.Height == 0)
            {
                dataBounds.Inflate(0, 1);
            }

            // The x range is always the visible range, not the data's, so scrolling pans the plot.
            dataBounds.Left = xMin;
            dataBounds.Right = xMax;

            var scaleX = paintRect.Width / dataBounds.Width;
            // A negative scale puts larger y values higher. For y -1..11 on 600 pixels, scaleY is
            // -50 and offsetY 550, so y 11 maps to 0 and y -1 maps to 600.
            var scaleY = -paintRect.Height / dataBounds.Height;

            var offsetX = -dataBounds.Left * scaleX;
            var offsetY = -dataBounds.Bottom * scaleY;

            var viewport = new SKMatrix(
                scaleX, 0, offsetX,
                0, scaleY, offsetY,
                0, 0, 1);

            var canvas = surface.Canvas;

            // Grids are drawn before the series so the lines sit on top.
            foreach(var grid in source.Grids)
            {
                var xStep = grid.XPeriod;
                var yStep = grid.YPeriod;

                var xMult = 10f;
                var yMult = 10f;

                if(grid is IPlotGridMultiplier multGrid)
                {
                    xMult = multGrid.XMultiplier;
                    yMult = multGrid.YMultiplier;
                }

                if(xStep <= 0 && yStep <= 0)
                {
                    continue; // go to next grid
                }

                if(xStep > 0)
                {
                    // Layout units per data unit. With 200 units over 100 data units and period 1,
                    // the step grows from 1 to 10 to 100, stopping at the first step at least 10
                    // units apart; with multiplier 10 that gives 10 (20 units).
                    var xStepCurrentScaling = Width / dataBounds.Width;

                    while(xStepCurrentScaling * xStep < 10)
                    {
                        xStep *= xMult;
                    }
                }

                if(yStep > 0)
                {
                    var yStepCurrentScaling = Height / dataBounds.Height;

                    while(yStepCurrentScaling * yStep < 10)
                    {
                        yStep *= yMult;
                    }
                }

                using(var gridPath = new SKPath())
                {
                    if(xStep > 0)
                    {
                        // Starts on a multiple of the step: left 23 with step 10 gives 20. C# %
                        // keeps the dividend's sign, so left -23 gives -20. The do-while always
                        // draws at least one line.
                        var next = dataBounds.Left - dataBounds.Left % xStep;
                        do
                        {
                            // Only the mapped x is used; each line spans the full paint height.
                            var point = viewport.MapPoint(next, 0);
                            gridPath.MoveTo(point.X, paintRect.Top);
                            gridPath.LineTo(point.X, paintRect.Bottom);
                            next += xStep;
                        } while(next < dataBounds.Right);
                    }

                    if(yStep > 0)
                    {
                        // Top is the smallest y, so lines advance toward Bottom.
                        var next = dataBounds.Top - dataBounds.Top % yStep;
                        do
                        {
                            var point = viewport.MapPoint(0, next);
                            gridPath.MoveTo(paintRect.Left, point.Y);
                            gridPath.LineTo(paintRect.Right, point.Y);
                            next += yStep;
                        } while(next < dataBounds.Bottom);
                    }

                    using(var gridPaint = new SKPaint
                    {
                        Color = grid.Color.ToSKColor(),
                        StrokeWidth = grid.Width * basePointScaleFactor,
                        Style = SKPaintStyle.Stroke
                    })
                    {
                        canvas.DrawPath(gridPath, gridPaint);
                    }
                }
            }

            foreach(var (series, seriesPath) in paths)
            {
                // Transforming the path rather than the canvas keeps the stroke width in pixels
                // instead of scaling it with the data.
                seriesPath.Transform(viewport);

                using(var seriesPaint = new SKPaint
                {
                    Color = series.Color.ToSKColor(),
                    StrokeWidth = series.Width * basePointScaleFactor,
                    Style = SKPaintStyle.Stroke
                })
                {
                    canvas.DrawPath(seriesPath, seriesPaint);
                }

                seriesPath.Dispose();
            }
        }

        /// <summary>
        /// Both children get the same full rectangle, so the overlay's scroll area lies exactly
        /// over the painted graph.
        /// </summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            Rectangle fill = new Rectangle(x, y, width, height);

            Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(_scroll, fill);
            Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(_graph, fill);
        }
    }
}
