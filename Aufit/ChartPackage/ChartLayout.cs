/*
 * Maps a rectangle of world coordinates, the viewport, onto a WPF graphics canvas and draws a
 * bordered grid with tick marks and numeric labels around it. setDefaultViewport stores a default
 * rectangle and copies it to the current one. setViewport changes only the current rectangle, and
 * the zoom methods compare the two spans. drawChartGrids uses the text canvas size to size and
 * place the graphics canvas, then adds gridlines and tick marks to the graphics canvas and labels
 * to the text canvas. chartResetCanvas clears and resizes both canvases and has to run before each
 * redraw. All conversions read the graphics canvas Width and Height, so their results change once
 * drawChartGrids resizes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ChartPackage
{
    public class ChartLayout
	{
        /// <summary>
        /// Default viewport in world units. resetViewport restores it, and the zoom ratios use it
        /// as their baseline.
        /// </summary>
        private double _xminCanvas;
        private double _xmaxCanvas;
        private double _yminCanvas;
        private double _ymaxCanvas;
        /// <summary>
        /// Grid settings are only read while drawChartGrids and setLinePattern run, so changes show
        /// on the next redraw.
        /// </summary>
        private bool _hasXGrid = true;
        private bool _hasYGrid = true;
        private System.Windows.Media.Brush _gridlineColor = Brushes.LightGray;
        private GridlinePatternEnum _gridlinePattern = GridlinePatternEnum.Solid;
        
        //Chart canvas
        private Grid _chartGrid = null;
        /// <summary>
        /// Holds the border, gridlines, tick marks and any plotted data. drawChartGrids places it
        /// inside the text canvas.
        /// </summary>
        private Canvas _graphicCanvas = null;
        /// <summary>
        /// Holds the axis labels. Its Width and Height are the whole area that drawChartGrids
        /// divides into margins and plot.
        /// </summary>
        private Canvas _textCanvas = null;

        //Viewport
        private double _xmin; //in world coord
        private double _xmax;
        private double _ymin;
        private double _ymax;
		
		//Number of pixels to space between tickmarks
		private double _optimalXSpacing = 50;
		/// <summary>
		/// Target gap in pixels between neighbouring gridlines. OptimalSpacing rounds the matching
		/// world distance to a 1, 2 or 5 step.
		/// </summary>
		private double _optimalYSpacing = 30;

        /// <summary>
        /// When true, drawChartGrids uses fixed right and left margins of 15 and 30 pixels instead
        /// of measured ones.
        /// </summary>
        public bool FixOffset { get; set; }

		public Canvas GraphicCanvas
        {
            get { return _graphicCanvas; }
            set { _graphicCanvas = value; }
        }

        public Canvas TextCanvas
        {
            get { return _textCanvas; }
            set { _textCanvas = value; }
        }
		
		public double OptimalXSpacing{
			get {return _optimalXSpacing;}
			set {_optimalXSpacing = value;}
		}
		
		public double OptimalYSpacing{
			get {return _optimalYSpacing;}
			set {_optimalYSpacing = value;}
		}
		
		public double Xmin{
			get {return _xmin;}
			set {_xmin = value;}
		}
		public double Xmax{
			get {return _xmax;}
			set {_xmax = value;}
		}
		public double Ymin{
			get {return _ymin;}
			set {_ymin = value;}
		}
		public double Ymax{
			get {return _ymax;}
			set {_ymax = value;}
		}

        public bool HasXGrid
        {
            get { return _hasXGrid; }
            set { _hasXGrid = value; }
        }

        public bool HasYGrid
        {
            get { return _hasYGrid; }
            set { _hasYGrid = value; }
        }

        public GridlinePatternEnum GridlinePattern
        {
            get { return _gridlinePattern; }
            set { _gridlinePattern = value; }
        }

        public Brush GridlineColor
        {
            get { return _gridlineColor; }
            set { _gridlineColor = value; }
        }

        public enum GridlinePatternEnum
        {
            /// <summary>
            /// Solid starts at 1 and has no case in setLinePattern, so solid lines keep WPF's
            /// default continuous stroke.
            /// </summary>
            Solid = 1, Dash, Dot, DashDot
        }

        //****************Constructor***************************************
        public ChartLayout(Grid grid, Canvas text, Canvas graphics)
		{
            // The viewport stays all zero until a viewport is set. With zero spans, the
            // conversions divide by zero and give infinite or NaN coordinates.
            _chartGrid = grid;
            _graphicCanvas = graphics;
            _textCanvas = text;
            FixOffset = false;
        }
        //******************Viewport in world coord*************************
        //set viewport coord
        public void setDefaultViewport(double xmin, double xmax, double ymin, double ymax)
        {
            // Stores the rectangle as the default and then makes it current, so zoom reads 1 right
            // after this call.
            _xminCanvas = xmin;
            _xmaxCanvas = xmax;
            _yminCanvas = ymin;
            _ymaxCanvas = ymax;
            resetViewport();
        }

        public void setViewport(double xmin, double xmax, double ymin, double ymax)
        {
            // Leaves the default untouched, so resetViewport can return to it later.
            _xmin = xmin;
            _xmax = xmax;
            _ymin = ymin;
            _ymax = ymax;
        }
        
		public void resetViewport()
        {
            _xmin = _xminCanvas;
            _xmax = _xmaxCanvas;
            _ymin = _yminCanvas;
            _ymax = _ymaxCanvas;
        }

        public double zoom()
        {
        	// Divides the default span by the current span on each axis and returns the larger
        	// ratio. For example, a default x of 0..200 viewed as 50..100 gives 4.
        	double xzoom = (this._xmaxCanvas - this._xminCanvas) / (this._xmax - this._xmin);
        	double yzoom = (this._ymaxCanvas - this._yminCanvas) / (this._ymax - this._ymin);
			return Math.Max(xzoom, yzoom);
        }

        public double zoomX()
        {
        	// Horizontal part of zoom only.
        	return (this._xmaxCanvas - this._xminCanvas) / (this._xmax - this._xmin);
        }

        public double zoomY()
        {
			// Vertical part of zoom only.
			return (this._ymaxCanvas - this._yminCanvas) / (this._ymax - this._ymin);
        }


        public bool zoomed()
        {
            // True when either axis shows a narrower span than its default, meaning its ratio is
            // above 1.
            return ((this._xmaxCanvas - this._xminCanvas) / (this._xmax - this._xmin) > 1 || 
            		(this._ymaxCanvas - this._yminCanvas) / (this._ymax - this._ymin) > 1);
        }

        //check if a point (x,y) in world is within the current viewport as edging distance
        public bool inViewport(double x, double y)
        {
        	// Uses strict comparisons, so points exactly on an edge count as outside.
        	return x > _xmin && x < _xmax && y > _ymin && y < _ymax;
        }

        //check if a point (x,y) in world is within the 'double' extended viewport as edging distance
        public bool inExtendedViewport(double x, double y)
        {
        	// Widens the viewport by one full span on every side. An x viewport of 0..200 becomes
        	// -200..400, three times as wide.
        	double ex_xmin = _xmin-(_xmax-_xmin);
        	double ex_xmax = _xmax+(_xmax-_xmin);
        	double ex_ymin = _ymin-(_ymax-_ymin);
        	double ex_ymax = _ymax+(_ymax-_ymin);
        	return x > ex_xmin && x < ex_xmax && y > ex_ymin && y < ex_ymax;
        }
        
        
        //******************Convert points from World coord to normalized at default canvas**************
        //convert world coord into normalized coord i.e. from world view port to normalized view port
        public Point NormPoint(Point pt)
        {
            // X maps _xmin to 0 and _xmax to the canvas width. Y is flipped because canvas Y grows
            // downward, so _ymin maps to Height and _ymax to 0. With y 0..100 and Height 200, y=25
            // gives 200-50=150.
            return new Point()
            {
                X = (pt.X - _xmin) * (_graphicCanvas.Width) / (_xmax - _xmin),
                Y = _graphicCanvas.Height - (pt.Y - _ymin) * (_graphicCanvas.Height) / (_ymax - _ymin)
            };
        }

        public Point WorldPoint(Point pt)
        {
            // Inverse of NormPoint. It turns a canvas pixel back into world coordinates with the
            // same flip on Y.
            return new Point()
            {
                X = pt.X * (_xmax - _xmin) / _graphicCanvas.Width + _xmin,
                Y = (_ymax - _ymin) * (_graphicCanvas.Height - pt.Y) / _graphicCanvas.Height + _ymin
            };
        }
        
        public Point NormPoint(double x,double y)
        {
            return new Point()
            {
                X = (x - _xmin) * (_graphicCanvas.Width) / (_xmax - _xmin),
                Y = _graphicCanvas.Height - (y - _ymin) * (_graphicCanvas.Height) / (_ymax - _ymin)
            };
        }        
                
        /// <summary>
        /// Single-axis forms of NormPoint for callers that need only one coordinate.
        /// </summary>
        public double NormX(double x)
        {
        	return (x - _xmin) * (_graphicCanvas.Width) / (_xmax - _xmin);
        }

        public double NormY(double y)
        {
        	return _graphicCanvas.Height - (y - _ymin) * (_graphicCanvas.Height) / (_ymax - _ymin);
        }
        
        public void drawChartGrids()
        {
            // Margins in pixels: COffset at the bottom, ROffset on the left for Y labels, BOffset
            // on the right.
            double COffset = 20;
            double ROffset = 20;
            double BOffset = 10;

            Line gridline;
            Point pt;
            Line tickmark = new Line();
            double YLabelWidth = 0;

            TextBlock textblock = new TextBlock();
            // Measures the rounded Xmax label. The right margin becomes half its width plus 5, so
            // a label centred on the last x gridline can still fit.
            textblock.Text = Math.Round(Xmax).ToString();
            textblock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size YtextSize = textblock.DesiredSize;
            BOffset = YtextSize.Width / 2 + 5;

            if (this.FixOffset) BOffset = 15;
            //*********************************************************************************
            //Margin
            double xzoom = 0;
            double yzoom = 0;

            //when viewing a sector, there should have a set margin
            double YViewportOffset = 30;

            // Walks YViewportOffset from 30 toward the widest Y label in 0.5-pixel steps until
            // they are within 1 pixel. yzoom depends only on the text canvas height, so the Y
            // labels and their widest width stay the same on every pass. The loop adds no
            // children.
            if (HasYGrid == true)
            {
                while (Math.Abs(YLabelWidth - YViewportOffset) > 1)
                {
                    //recalculate zoom to apply to new graphicCanvas.width later before drawing
                    //get the int of possible columns/rows within the viewport
                    if (Xmin != Xmax)
                        xzoom = (this._textCanvas.Width - YViewportOffset - BOffset - 5) / (Xmax - Xmin);
                    if (Ymin != Ymax)
                        yzoom = this._textCanvas.Height / (Ymax - Ymin);

                    double XspacePerLine = _optimalXSpacing / xzoom;
                    double XspaceRatio = OptimalSpacing(XspacePerLine);
                    double YspacePerLine = _optimalYSpacing / yzoom;
                    double YspaceRatio = OptimalSpacing(YspacePerLine);

                    // Ceiling and floor select the multiples of the spacing that lie inside the
                    // range. With Ymin 3, Ymax 47 and spacing 10, j runs from 1 to 4, giving
                    // labels 10 to 40.
                    int XtotalLines = (int)Math.Ceiling(Xmin / XspaceRatio);
                    int XmaxLines = (int)Math.Floor(Xmax / XspaceRatio);
                    int YtotalLines = (int)Math.Ceiling(Ymin / YspaceRatio);
                    int YmaxLines = (int)Math.Floor(Ymax / YspaceRatio);

                    double YlabelValue;
                    //determine the width of the label column
                    for (int j = YtotalLines; j <= YmaxLines; j++)
                    {
                        YlabelValue = j * YspaceRatio;
                        pt = NormPoint(Xmin, YlabelValue);
                        //calculated the labelWidth
                        textblock = new TextBlock();
                        textblock.Text = YlabelValue.ToString();
                        textblock.TextAlignment = TextAlignment.Right;
                        textblock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        YtextSize = textblock.DesiredSize;
                        if (YLabelWidth < YtextSize.Width) YLabelWidth = YtextSize.Width;
                    }

                    if (YViewportOffset > YLabelWidth) YViewportOffset -= 0.5;
                    else if (YViewportOffset < YLabelWidth) YViewportOffset += 0.5;
                }
            }

            // The left margin is the widest Y label plus 5 pixels, not the walked offset.
            ROffset = YLabelWidth + 5;
            if (this.FixOffset) ROffset = 30;
            Canvas.SetLeft(_graphicCanvas, ROffset);
            Canvas.SetBottom(this.GraphicCanvas, COffset);

            //*********************************************************************************
            GraphicCanvas.Width = Math.Abs(this._textCanvas.Width - ROffset - BOffset);
            // Subtracts the bottom margin and half a label height, leaving that half height above
            // the graphics canvas. YtextSize here holds the last label measured. Math.Abs keeps
            // the size positive when the margins exceed the canvas.
            GraphicCanvas.Height = Math.Abs(this._textCanvas.Height - COffset - YtextSize.Height / 2);

            //*********************************************************************************
            //draw the outer rectangle border of graphicCanvas
            Rectangle borderRect = new Rectangle();
            // The border has the same size as the final graphics canvas.
            borderRect.Stroke = Brushes.Black;
            borderRect.Width = GraphicCanvas.Width;
            borderRect.Height = GraphicCanvas.Height;
            GraphicCanvas.Children.Add(borderRect);

            //get the xzoom from the new graphicCanvas.Width
            if (Xmin != Xmax)
                xzoom = GraphicCanvas.Width / (Xmax - Xmin);
            if (Ymin != Ymax)
                yzoom = GraphicCanvas.Height / (Ymax - Ymin);

            // Turns the pixel gap into world units and rounds it. At xzoom 2 pixels per unit, 50
            // pixels become 25 units, which OptimalSpacing rounds to 20.
            double XspacePerLine2 = _optimalXSpacing / xzoom;
            double XspaceRatio2 = OptimalSpacing(XspacePerLine2);
            double YspacePerLine2 = _optimalYSpacing / yzoom;
            double YspaceRatio2 = OptimalSpacing(YspacePerLine2);

            int totalXLines = (int)Math.Ceiling(Xmin / XspaceRatio2);
            int maxXLines = (int)Math.Floor(Xmax / XspaceRatio2);
            int totalYLines = (int)Math.Ceiling(Ymin / YspaceRatio2);
            int maxYLines = (int)Math.Floor(Ymax / YspaceRatio2);

            if (HasXGrid == true)
            {
                double XlabelValue;
                //vertical lines ===============================================================
                for (int i = totalXLines; i <= maxXLines; i++)
                {
                    //create gridline
                    gridline = new Line();
                    setLinePattern(gridline);
                    XlabelValue = i * XspaceRatio2;
                    // Each vertical line runs from Ymin at the canvas bottom to Ymax at the top.
                    gridline.X1 = NormPoint(new Point(XlabelValue, Ymin)).X;//the x axis is same for the point on the vertical axis
                    gridline.Y1 = NormPoint(new Point(XlabelValue, Ymin)).Y;
                    gridline.X2 = NormPoint(new Point(XlabelValue, Ymax)).X;
                    gridline.Y2 = NormPoint(new Point(XlabelValue, Ymax)).Y;
                    this.GraphicCanvas.Children.Add(gridline);

                    //tickmark
                    pt = NormPoint(new Point(XlabelValue, Ymin));
                    tickmark = new Line();
                    Panel.SetZIndex(tickmark, 99);
                    tickmark.Stroke = System.Windows.Media.Brushes.Black;
                    tickmark.X1 = pt.X;
                    tickmark.Y1 = pt.Y;
                    tickmark.X2 = pt.X;
                    // The tick rises 5 pixels from the bottom edge. ZIndex 99 keeps ticks above
                    // the gridlines in the same canvas.
                    tickmark.Y2 = pt.Y - 5;
                    this.GraphicCanvas.Children.Add(tickmark);

                    //labels placing below the x axive
                    textblock = new TextBlock();
                    textblock.Text = XlabelValue.ToString();
                    textblock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    YtextSize = textblock.DesiredSize;
                    this._textCanvas.Children.Add(textblock);
                    // Labels live on the text canvas, so ROffset moves the graphics X into
                    // text-canvas X, and the label is centred under its tick. The half label
                    // height added at the top matches the space left above the graphics canvas.
                    Canvas.SetLeft(textblock, ROffset + (pt.X - YtextSize.Width / 2));
                    Canvas.SetTop(textblock, pt.Y + 2 + YtextSize.Height / 2);

                }
            }

            if (HasYGrid == true)
            {
                double YlabelValue;
                //horizontal lines ===============================================================
                for (int i = totalYLines; i <= maxYLines; i++)
                {
                    //create gridline

                    gridline = new Line();
                    setLinePattern(gridline);

                    YlabelValue = i * YspaceRatio2;
                    gridline.X1 = NormPoint(new Point(Xmin, YlabelValue)).X;
                    gridline.Y1 = NormPoint(new Point(Xmin, YlabelValue)).Y;
                    gridline.X2 = NormPoint(new Point(Xmax, YlabelValue)).X;
                    gridline.Y2 = NormPoint(new Point(Xmax, YlabelValue)).Y;
                    this.GraphicCanvas.Children.Add(gridline);

                    //tickmark
                    pt = NormPoint(new Point(Xmin, YlabelValue));
                    tickmark = new Line();
                    Panel.SetZIndex(tickmark, 99);
                    tickmark.Stroke = System.Windows.Media.Brushes.Black;
                    tickmark.X1 = pt.X;
                    tickmark.Y1 = pt.Y;
                    // The tick points 5 pixels right from the left edge into the plot.
                    tickmark.X2 = pt.X + 5;
                    tickmark.Y2 = pt.Y;
                    this.GraphicCanvas.Children.Add(tickmark);

                    //labels aligned from the right, left of the y axis
                    textblock = new TextBlock();
                    textblock.Text = YlabelValue.ToString();
                    textblock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    YtextSize = textblock.DesiredSize;
                    this._textCanvas.Children.Add(textblock);
                    // Setting Right aligns the label's right edge 5 pixels left of the graphics
                    // canvas. Top at pt.Y, with the half-height shift of the graphics canvas,
                    // centres the label on its gridline.
                    Canvas.SetRight(textblock, GraphicCanvas.Width + BOffset + 5);
                    Canvas.SetTop(textblock, pt.Y);
                }
            }
        }
        
        
        private void setLinePattern(Line gridline)
        {
            // Dash arrays are in multiples of the 1-pixel stroke thickness.
            gridline.Stroke = this.GridlineColor;
            gridline.StrokeThickness = 1;

            switch (GridlinePattern)
            {
                case GridlinePatternEnum.Dash:
                    gridline.StrokeDashArray = new DoubleCollection(new double[] { 4, 3 });
                    break;
                case GridlinePatternEnum.Dot:
                    gridline.StrokeDashArray = new DoubleCollection(new double[] { 1, 2 });
                    break;
                case GridlinePatternEnum.DashDot:
                    gridline.StrokeDashArray = new DoubleCollection(new double[] { 4, 2, 1, 2 });
                    break;
            }
        }
		
		//Calculate optimal spacing of gridlines to round to a multiple of {1,2,5}x10^n
        //use to draw evenly spaced gridlines without changing viewport
        private double OptimalSpacing(double original)
        {
            // exp is the largest power of ten not above the input. The code picks the nearest of
            // 1, 2 or 5 times exp, then tries 10 times the smallest candidate. For 37, the
            // candidates 10, 20, 50 and 100 miss by 27, 17, 13 and 63, so the result is 50. For 8,
            // 10 misses by 2 and beats 5, so the result is 10.
            double[] vals = { 1, 2, 5 };
            double exp = Math.Pow(10, Math.Floor(Math.Log(original) / Math.Log(10)));

            // guess at the nearest value
            double mindelta = 100 * exp; // big value - keeps increasing
            double optimal = 0;
            double lower = 100;

            // iterate through possible values
            foreach (double val in vals)
            {
                double delta = Math.Abs(original - val * exp);
                if (delta < mindelta)
                {
                    mindelta = delta;
                    optimal = val * exp;

                }
                if (val < lower)
                {
                    lower = val;
                }
            }
            // check 10 times the lowest value in the data set
            if (Math.Abs(original - 10 * lower * exp) < Math.Abs(original - optimal))
                optimal = 10 * lower * exp;

            return optimal;
        }

        public void chartResetCanvas()
        {
            // Sizes both canvases to the grid's current rendered size before drawChartGrids
            // divides up the space.
            GraphicCanvas.Width = _textCanvas.Width = _chartGrid.ActualWidth;
            GraphicCanvas.Height = _textCanvas.Height = _chartGrid.ActualHeight;
            // Removes the border, gridlines and any plotted data. drawChartGrids only adds
            // children, so skipping this would stack old drawings under new ones.
            GraphicCanvas.Children.Clear();
            //text canvas need to remove all the textblock, but not including the 1 measure helper textblock
            TextCanvas.Children.RemoveRange(1, TextCanvas.Children.Count - 1);
        }

    }
}
