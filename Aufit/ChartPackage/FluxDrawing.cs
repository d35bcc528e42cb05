/*
 * Plots the flux timings of one disk track, side and revolution as coloured dots, and lets the
 * user zoom and pan the plot with the mouse. setFluxDefault sets the default viewport from the
 * track's flux range. drawFlux then walks the flux samples, turning each into an (elapsed ms,
 * interval µs) point. It also feeds the samples through a DSR to mark A1 and C2 syncs and index
 * pulses as vertical lines, and hands the collected points to one FluxEnsemble for rendering. The
 * mouse handlers change the ChartLayout viewport and call drawFlux() with no arguments, which
 * reuses the remembered track, side and rev.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WD1772Package;

using GlobalPackage;
using System.Diagnostics;

namespace ChartPackage
{
  /// <summary>
  /// Holds the chart layout, the last drawn ensemble and the drag state that the mouse handlers
  /// share between events.
  /// </summary>
  internal class FluxDrawing
  {
    /// <summary>
    /// Replaced on every drawFlux; the zoomed drag handlers move this ensemble with a transform
    /// instead of redrawing it.
    /// </summary>
    private FluxEnsemble _fluxEnsemble;
    private ChartLayout _fluxChartLayout;
    /// <summary>
    /// X viewport bounds in milliseconds, the unit drawFlux uses for X (elapsed nanoseconds /
    /// 1,000,000); updated on button release and wheel.
    /// </summary>
    private double _viewportXmin;
    private double _viewportXmax;
    private Aufit.MainWindow _win;

    /// <summary>
    /// Drag start and end in GraphicCanvas pixels, set by the button-down and mouse-move handlers.
    /// </summary>
    private System.Windows.Point _startPoint = new Point();
    private System.Windows.Point _endPoint = new Point();
    private System.Windows.Shapes.Shape _rubberBand = null;

    /// <summary>
    /// Wheel step in canvas pixels, trimmed from each side of the X and Y ranges per notch.
    /// </summary>
    private double _xIncrement = 100.0;
    private double _yIncrement = 10.0;
    /// <summary>
    /// Stride between drawn flux points, set by each drawFlux call; being static, SpeedUp reads the
    /// value from the latest call of any instance.
    /// </summary>
    static private int _speedUp;

    /// <summary>
    /// Remembered selection; a -1 argument to drawFlux or setFluxDefault falls back to these.
    /// </summary>
    private int _track;
    private int _side;
    private int _rev;

    /// <summary>
    /// SlowDraw forces a stride of 1 and FastDraw a stride of 20; FastDraw is checked last, so it
    /// wins if both are set.
    /// </summary>
    public bool SlowDraw { get; set; }
    public bool FastDraw { get; set; }

    public static int SpeedUp
    {
      get
      {
        return _speedUp;
      }
    }

    public double ViewportXmin
    {
      get
      {
        return _viewportXmin;
      }
    }

    public double ViewportXmax
    {
      get
      {
        return _viewportXmax;
      }
    }

    public ChartLayout Chart
    {
      get
      {
        return _fluxChartLayout;
      }
    }

    
    /// <summary>
    /// The window is kept for its check boxes (cbA1, cbC2, cbLimitFlux) and the tbFluxInfo text
    /// box.
    /// </summary>
    public FluxDrawing(Grid grid, Canvas text, Canvas graphic, Aufit.MainWindow win)
    {
      _fluxChartLayout = new ChartLayout(grid, text, graphic);
      _win = win;

      FastDraw = false;
      SlowDraw = false;
    }

    /// <summary>
    /// Draw flux as ellipses, from data at specified track and rev
    /// </summary>
    /// <param name="track">Track to draw</param>
    /// <param name="rev">Revolution to draw</param>
    public void drawFlux(int track = -1, int side = -1, int rev = -1)
    {
      //Initialize chart and assign caption and axis label
      _fluxChartLayout.chartResetCanvas();

      //Do nothing if there are no flux data
      if (track == -1)
        track = _track;
      else
        _track = track;

      // Each -1 argument takes the remembered value, and any other value becomes the new
      // remembered one.
      if (side == -1)
        side = _side;
      else
        _side = side;

      if (rev == -1)
        rev = _rev;
      else
        _rev = rev;

      // Returns after the canvas reset, so a track with no flux data shows an empty chart without
      // grid lines.
      if (Global.Disk[track, side].fluxData == null)
        return;

      //Draw Grid lines
      _fluxChartLayout.drawChartGrids();

      //Draw Flux ellipses related to the specified rev

      DSR dsr = new DSR();
      Global.DiskTrack trackData = Global.Disk[track, side];

      // first..last-1 are the flux indices of this rev; the converted indexTimePosition value is
      // subtracted from the first flux so X starts at that position.
      int first = Global.firstIndex(track, side, rev);
      int last = Global.lastIndex(track, side, rev);
      int tpi = Global.indexTimePosition(track, side, rev);
      
      //nb is the number of actual displayed flux
      int nb = 0;
      //ncum is the track starting position in ns since rev start
      int ncum = 0;

      // Partial flux calculations:
      if (_fluxChartLayout.zoomed())
      {
        //We need to compute the number of actual drawn flux, may be less than real...
        for (int i = first; i < last; i++)
        {
          // fc is the flux interval in nanoseconds: X uses fc summed / 1,000,000 (ms) and Y uses
          // fc / 1000 (µs).
          int fc = Global.CorrectedSampleToTiming(trackData.fluxData.fluxValue[i], track, side, rev);
          if (i == first)
            fc -= Global.CorrectedSampleToTiming(tpi, track, side, rev);
          //cum is the flux starting position in ns since track starting position
          ncum += fc;
          // The first pass only counts points that fall inside the extended viewport, so that it
          // can size the array and pick the stride.
          if (_fluxChartLayout.inExtendedViewport(ncum / 1000000.0, (fc / 1000.0)))
            nb++;
        }
      }
      else
      {
        // Unzoomed, every flux of the rev counts.
        nb = last - first;
      }

      //SpeedUp is an acceleration factor. If there are too many flux, it draws only a part. It is 1 to draw all
      double zoom = _fluxChartLayout.zoom();
      // One point in every SpeedUp is drawn. For example, 25,000 visible fluxes give 25000/10000+1
      // = 3, so every third flux is drawn; under 10,000 fluxes all are drawn.
      _speedUp = nb / 10000 + 1;
      if (SlowDraw)
        _speedUp = 1;
      if (FastDraw)
        _speedUp = 20;

      // Sized from the first-pass count with one spare slot; the second pass fills entries from
      // index 0 upward.
      FluxEnsemble.FluxPoint[] fluxEllipses = new FluxEnsemble.FluxPoint[nb + 1];

      ncum = 0;
      nb = 0;
      for (int i = first; i < last; i++)
      {
        int fc = Global.CorrectedSampleToTiming(trackData.fluxData.fluxValue[i], track, side, rev);
        // The window value from decoding goes to the DSR; for the first flux it is reduced by the
        // same correction divided by 2000.
        int fin = trackData.decodeData.fluxInWindow[i];
        //Correction of the first flux -> We need the timing coordinate, so we need to reorganise the calculation
        if (i == first)
        {
          int correct = Global.CorrectedSampleToTiming(tpi, track, side, rev);
          fc -= correct;
          fin -= correct / 2000;
        }
        //cum is the flux starting position in ns since track starting position
        ncum += fc;
        // On the last flux the offset removed from the first flux is added back, so ncum ends at
        // the full length shown as "Track length".
        if (i == last - 1)
          ncum += Global.CorrectedSampleToTiming(tpi, track, side, rev);

        // Rev 0 spans all revolutions, so a black vertical line marks each revData entry from
        // index 1 whose fluxIndex-1 is this flux.
        if (rev == 0)
        {
          for (int j = 1; j < Global.Disk[track, side].revData.Count(); j++)
          {
            if (Global.Disk[track, side].revData[j].fluxIndex - 1 == i)
            {
              System.Windows.Shapes.Line indexPulse = new System.Windows.Shapes.Line();
              indexPulse.Stroke = System.Windows.Media.Brushes.Black;
              indexPulse.StrokeThickness = 1.5;
              // Only the X of NormPoint is used; the line runs from Ymin to Ymax, and the offset
              // removed from the first flux is added back here.
              indexPulse.X1 = _fluxChartLayout.NormPoint(new Point((ncum + Global.CorrectedSampleToTiming(tpi, track, side, rev)) / 1000000.0, 2)).X;
              indexPulse.Y1 = _fluxChartLayout.NormY(_fluxChartLayout.Ymin);
              indexPulse.X2 = _fluxChartLayout.NormPoint(new Point((ncum + Global.CorrectedSampleToTiming(tpi, track, side, rev)) / 1000000.0, 10)).X;
              indexPulse.Y2 = _fluxChartLayout.NormY(_fluxChartLayout.Ymax);
              _fluxChartLayout.GraphicCanvas.Children.Add(indexPulse);
            }

          }

        }

        // Each ready byte is checked for sync. An A1 byte gives a red line and a C2 byte a thinner
        // blue line, each only when its check box is ticked; other bytes create a line that is
        // never added.
        dsr.shiftBitsIn(fin);
        // Here we want to display A1 and C2 marks
        while (dsr.byteReady())
        {
          dsr.searchSync();
          dsr.extract();
          if (dsr.SyncFound)
          {
            {
              System.Windows.Shapes.Line sync = new System.Windows.Shapes.Line();
              if (dsr.Data == 0xA1 && _win.cbA1.IsChecked.Value)
              {
                sync.Stroke = System.Windows.Media.Brushes.Red;
                sync.StrokeThickness = 1;
                sync.X1 = _fluxChartLayout.NormPoint(new Point(ncum / 1000000.0, 2)).X;
                sync.Y1 = _fluxChartLayout.NormY(_fluxChartLayout.Ymin);
                sync.X2 = _fluxChartLayout.NormPoint(new Point(ncum / 1000000.0, 10)).X;
                sync.Y2 = _fluxChartLayout.NormY(_fluxChartLayout.Ymax);
                _fluxChartLayout.GraphicCanvas.Children.Add(sync);
              }
              else if (dsr.Data == 0xC2 && _win.cbC2.IsChecked.Value)
              {
                sync.Stroke = System.Windows.Media.Brushes.Blue;
                sync.StrokeThickness = 0.5;
                sync.X1 = _fluxChartLayout.NormPoint(new Point(ncum / 1000000.0, 2)).X;
                sync.Y1 = _fluxChartLayout.NormY(_fluxChartLayout.Ymin);
                sync.X2 = _fluxChartLayout.NormPoint(new Point(ncum / 1000000.0, 10)).X;
                sync.Y2 = _fluxChartLayout.NormY(_fluxChartLayout.Ymax);
                _fluxChartLayout.GraphicCanvas.Children.Add(sync);
              }
            }
          }
        }

        // The stride is taken from the absolute index i, not from first, so which fluxes are
        // skipped depends on where the rev starts.
        if (i % SpeedUp != 0)
        { }
        else
        {
         
          if (_fluxChartLayout.inExtendedViewport(ncum / 1000000.0, (fc / 1000.0)))
          {
            // The dot radius grows with zoom; for example, zoom 30 is above 25 but not above 50,
            // so the radius is 1.6.
            double extra = 0.7;
            if (zoom > 1)
              extra = 1.2;
            if (zoom > 25)
              extra = 1.6;
            if (zoom > 50)
              extra = 2;

            // With cbLimitFlux checked, fluxes within 100 ns of 5000 or 7000 ns get index 2 and
            // fluxes under 3500 or over 8500 ns get index 4; the rest stay 0. An even i adds 1, so
            // fc=5050 at an even i gives 3 (Green). Unchecked, every dot gets 6 (Black).
            fluxEllipses[nb].colorIndex = 0;
            if(_win.cbLimitFlux.IsChecked.Value)
            {
              if ((fc > 4900 && fc < 5100) || (fc > 6900 && fc < 7100))
                fluxEllipses[nb].colorIndex = 2;
              if (fc < 3500 || fc > 8500)
                fluxEllipses[nb].colorIndex = 4;
              if (i % 2 == 0)
                fluxEllipses[nb].colorIndex++;
            }
            else
              fluxEllipses[nb].colorIndex = 6;
     
            // The centre is (elapsed ms, interval µs) mapped to canvas pixels, with the same
            // radius on both axes.
            fluxEllipses[nb].ellipseGeometry = new System.Windows.Media.EllipseGeometry(
              _fluxChartLayout.NormPoint(ncum / 1000000.0, fc / 1000.0), extra, extra);
            nb++;
          }
        }
      }
      // Added after the sync and index lines, so the dots are drawn above them.
      _fluxEnsemble = new FluxEnsemble(fluxEllipses);
      _fluxChartLayout.GraphicCanvas.Children.Add(_fluxEnsemble);


      _win.tbFluxInfo.Clear();
      _win.tbFluxInfo.AppendText(string.Format("Track {0:D2}.{1} Rev {2}", track, side, rev));
      _win.tbFluxInfo.AppendText(string.Format(" - Flux range: {0:F2}-{1:F2} µs", Global.sampleToTiming(trackData.fluxData.fluxMin) / 1000.0, Global.sampleToTiming(trackData.fluxData.fluxMax) / 1000.0));
      _win.tbFluxInfo.AppendText(string.Format(" - Track length: {0:F3} ms", ncum / 1000000.0));
      // p is the number of dots actually drawn, after the stride and viewport checks.
      _win.tbFluxInfo.AppendText(string.Format(" - Debug z={0:F1} s={1} p={2}", _fluxChartLayout.zoom(), FluxDrawing.SpeedUp, nb));
    }

    /// <summary>
    /// Reset viewport values to their defaults (min and max)
    /// </summary>
    public void setFluxDefault(int track=-1, int side=-1, int rev=-1)
    {
      // This guard lets the method be called before the constructor has built the layout.
      if (_fluxChartLayout == null)
        return;

      //Do nothing if there are no flux data
      if (track == -1)
        track = _track;
      else
        _track = track;

      if (side == -1)
        side = _side;
      else
        _side = side;

      if (rev == -1)
        rev = _rev;
      else
        _rev = rev;

      if (Global.Disk[track, side].fluxData == null)
        return;

      Global.DiskTrack trackData = Global.Disk[track, side];
      _viewportXmin = 0.0;

      // Each revolution gets 200 ms of X range; for example, rev 0 with 5 revData entries gives
      // 0..1000.
      if (rev > 0)
        _viewportXmax = 200;
      else
        _viewportXmax = 200 * Global.Disk[track, side].revData.Count();

      // Y is the flux range in ns padded by 500 and held at a ceiling of at least 10,000. For
      // example, a max of 9000 gives 9500, which is raised to 10000; 12000 gives 12500, which is
      // cut to 10000 when cbLimitFlux is checked.
      int ymax = Global.sampleToTiming(trackData.fluxData.fluxMax) + 500;
      if (ymax < 10000)
        ymax = 10000;

      if (_win.cbLimitFlux.IsChecked.Value && ymax > 10000)
        ymax = 10000;

      // A min of 2200 would give 1700, which is raised to the floor of 2000.
      int ymin = Global.sampleToTiming(trackData.fluxData.fluxMin) - 500;
      if (ymin < 2000)
        ymin = 2000;

      // Integer division converts ns to µs and truncates, so 12500 becomes 12 and 2500 becomes 2.
      _fluxChartLayout.setDefaultViewport(_viewportXmin, _viewportXmax, ymin/1000, ymax/1000);
    }

    #region mouse_events
    /// <summary>
    /// LMB release event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void mouseLBU(object sender, MouseButtonEventArgs e)
    {
      // Ends the drag started in mouseLBD.
      _fluxChartLayout.GraphicCanvas.ReleaseMouseCapture();
      _fluxChartLayout.GraphicCanvas.Cursor = Cursors.Arrow;

      // Only the reference is dropped, so the next unzoomed drag makes a new rectangle.
      if (_rubberBand != null)
      {
        _rubberBand = null;
      }
      // Starting from the current viewport means an axis the drag did not move keeps its range.
      double xmin = _fluxChartLayout.Xmin;
      double xmax = _fluxChartLayout.Xmax;
      double ymin = _fluxChartLayout.Ymin;
      double ymax = _fluxChartLayout.Ymax;
      _endPoint = e.GetPosition(_fluxChartLayout.GraphicCanvas);

      // Unzoomed, the drag rectangle becomes the new viewport in data coordinates, and canvas Y is
      // flipped because it grows downward. An axis with no movement keeps its current range.
      if (!_fluxChartLayout.zoomed())
      {
        if (_endPoint.X > _startPoint.X)
        {
          // Example: with X 0..200 and a 1000 px canvas, a drag from 250 to 500 px gives 50..100
          // ms.
          xmin = _fluxChartLayout.Xmin + (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (_startPoint.X) / _fluxChartLayout.GraphicCanvas.Width;
          xmax = _fluxChartLayout.Xmin + (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (_endPoint.X) / _fluxChartLayout.GraphicCanvas.Width;
        }
        else if (_endPoint.X < _startPoint.X)
        {
          xmax = _fluxChartLayout.Xmin + (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (_startPoint.X) / _fluxChartLayout.GraphicCanvas.Width;
          xmin = _fluxChartLayout.Xmin + (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (_endPoint.X) / _fluxChartLayout.GraphicCanvas.Width;
        }

        if (_endPoint.Y < _startPoint.Y)
        {
          // Canvas Y grows downward, so pixel heights are measured from the bottom. With Y 2..10
          // and a 400 px canvas, a drag from 300 up to 100 px gives 4..8.
          ymin = _fluxChartLayout.Ymin + (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (_fluxChartLayout.GraphicCanvas.Height - _startPoint.Y) / _fluxChartLayout.GraphicCanvas.Height;
          ymax = _fluxChartLayout.Ymin + (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (_fluxChartLayout.GraphicCanvas.Height - _endPoint.Y) / _fluxChartLayout.GraphicCanvas.Height;
        }
        else if (_endPoint.Y > _startPoint.Y)
        {
          ymax = _fluxChartLayout.Ymin + (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (_fluxChartLayout.GraphicCanvas.Height - _startPoint.Y) / _fluxChartLayout.GraphicCanvas.Height;
          ymin = _fluxChartLayout.Ymin + (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (_fluxChartLayout.GraphicCanvas.Height - _endPoint.Y) / _fluxChartLayout.GraphicCanvas.Height;
        }
      }
      else
      {
        // Panning moves the view against the drag: dragging right by a tenth of the width lowers
        // both X bounds by a tenth of the range. Y is added because canvas Y points down. The
        // preview offset is cleared because the redraw positions the dots for the new viewport.
        double dX = (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (_endPoint.X - _startPoint.X) / _fluxChartLayout.GraphicCanvas.Width;
        double dY = (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (_endPoint.Y - _startPoint.Y) / _fluxChartLayout.GraphicCanvas.Height;
        xmin = _fluxChartLayout.Xmin - dX;
        xmax = _fluxChartLayout.Xmax - dX;
        ymin = _fluxChartLayout.Ymin + dY;
        ymax = _fluxChartLayout.Ymax + dY;
        _fluxEnsemble.translateFluxes(0, 0);
      }

      // Keeps the exposed X bounds in step with the layout before redrawing.
      _viewportXmin = xmin;
      _viewportXmax = xmax;

      _fluxChartLayout.setViewport(xmin, xmax, ymin, ymax);

      drawFlux();
    }

    /// <summary>
    /// LMB down event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void mouseLBD(object sender, MouseButtonEventArgs e)
    {
      // Records the start only on the first press, while the canvas is not yet capturing the
      // mouse.
      if (!_fluxChartLayout.GraphicCanvas.IsMouseCaptured)
      {
        _startPoint = e.GetPosition(_fluxChartLayout.GraphicCanvas);
        _fluxChartLayout.GraphicCanvas.CaptureMouse();
      }
    }

    /// <summary>
    /// Mouse move event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void mouseMove(object sender, MouseEventArgs e)
    {
      // Moves only matter during a drag, that is, between button down and release.
      if (_fluxChartLayout.GraphicCanvas.IsMouseCaptured)
      {
        _endPoint = e.GetPosition(_fluxChartLayout.GraphicCanvas);
        if (!_fluxChartLayout.zoomed())
        {
          if (_rubberBand == null)
          {
            _rubberBand = new Rectangle();
            _rubberBand.Stroke = Brushes.Black;
            _rubberBand.StrokeThickness = 2;
            _fluxChartLayout.GraphicCanvas.Children.Add(_rubberBand);

          }
          // The size and corner come from the min of the two points, so the rectangle follows a
          // drag in any direction.
          _rubberBand.Width = Math.Abs(_startPoint.X - _endPoint.X);
          _rubberBand.Height = Math.Abs(_startPoint.Y - _endPoint.Y);
          double left = Math.Min(_startPoint.X, _endPoint.X);
          double top = Math.Min(_startPoint.Y, _endPoint.Y);
          Canvas.SetLeft(_rubberBand, left);
          Canvas.SetTop(_rubberBand, top);
        }
        else
        {
          // The zoomed preview shifts the existing drawing by the pixel offset; the data are
          // recomputed only on release.
          double dX = _endPoint.X - _startPoint.X;
          double dY = _endPoint.Y - _startPoint.Y;
          _fluxEnsemble.translateFluxes(dX, dY);
        }
      }
    }

    /// <summary>
    /// RMB down event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void mouseRBD(object sender, MouseButtonEventArgs e)
    {
      // Clears all graphics and every text canvas child except the first, then restores the
      // default viewport and redraws.
      _fluxChartLayout.GraphicCanvas.Children.Clear();
      _fluxChartLayout.TextCanvas.Children.RemoveRange(1, _fluxChartLayout.TextCanvas.Children.Count - 1);
      setFluxDefault();
      drawFlux();
    }

    /// <summary>
    /// Mouse wheel event handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void mouseWheel(object sender, MouseWheelEventArgs e)
    {
      // A positive delta trims the pixel step from both ends of each axis, which zooms in; a
      // negative one widens both axes. For example, X 0..200 on a 1000 px canvas becomes 20..180.
      double xIncrement = (e.Delta > 0) ? _xIncrement : _xIncrement * -1.0;
      double yIncrement = (e.Delta > 0) ? _yIncrement : _yIncrement * -1.0;

      double xmin = _fluxChartLayout.Xmin + (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (xIncrement) / _fluxChartLayout.GraphicCanvas.Width;
      double xmax = _fluxChartLayout.Xmax - (_fluxChartLayout.Xmax - _fluxChartLayout.Xmin) * (xIncrement) / _fluxChartLayout.GraphicCanvas.Width;

      double ymin = _fluxChartLayout.Ymin + (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (yIncrement) / _fluxChartLayout.GraphicCanvas.Height;
      double ymax = _fluxChartLayout.Ymax - (_fluxChartLayout.Ymax - _fluxChartLayout.Ymin) * (yIncrement) / _fluxChartLayout.GraphicCanvas.Height;

      _viewportXmin = xmin;
      _viewportXmax = xmax;

      // Clears the canvases before setting the viewport, then redraws with the remembered track,
      // side and rev.
      _fluxChartLayout.GraphicCanvas.Children.Clear();
      _fluxChartLayout.TextCanvas.Children.RemoveRange(1, _fluxChartLayout.TextCanvas.Children.Count - 1);
      _fluxChartLayout.setViewport(xmin, xmax, ymin, ymax);
      drawFlux();
    }
    #endregion
  }
}
