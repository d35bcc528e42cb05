/*
 * Draws the flux-sample histogram of one track and side as a filled orange polygon on a
 * ChartLayout, in raw counts or a log scale, and overlays a smoothed blue curve when the histogram
 * entropy is low. drawHisto resets the canvas, then sets the default viewport, then draws the
 * grids, and only after that adds its shapes, so the chart's coordinate mapping is ready for
 * NormPoint. Track, side and rev are remembered between calls, so a call with no arguments redraws
 * the last histogram.
 */
using System;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;

using GlobalPackage;

namespace ChartPackage
{
  internal class HistoDrawing
  {
    ChartLayout _histoChartLayout = null;
    private Aufit.MainWindow _win;
    /// <summary>
    /// The last track, side and rev drawn; a -1 argument to drawHisto reuses them.
    /// </summary>
    private int _track;
    private int _side;
    private int _rev;

    public HistoDrawing(Grid histoGrid, Canvas cvTextHisto, Canvas cvGraphicHisto, Aufit.MainWindow win)
    {
      _histoChartLayout = new ChartLayout(histoGrid, cvTextHisto, cvGraphicHisto);
      _win = win;
    }

    /// <summary>
    /// Draws the histogram, and the normal fit
    /// </summary>
    public void drawHisto(int track=-1, int side=-1, int rev=-1)
    {
      _histoChartLayout.chartResetCanvas();
     
      // _histoChartLayout is set in the constructor, so this check never triggers after
      // chartResetCanvas.
      if (_histoChartLayout == null)
        return;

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

      if (Global.Disk[track, side].histoData.histogram == null)
        return;

      if (Global.Disk[track, side].histoData.histogram.Length == 0)
        return;

      if (_win.cbHistoLog.IsChecked.Value)
        _histoChartLayout.HasYGrid = false;
      else
        _histoChartLayout.HasYGrid = true;

      int xmin = int.MaxValue;
      int xmax = Global.Disk[track, side].histoData.histogram.Length;
      int ymin = 0;
      int ymax = 0;

      for (int i = 0; i < Global.Disk[track, side].histoData.histogram.Length; i++)
      {
        int val;
        if (_win.cbHistoLog.IsChecked.Value)
          val = (int)Math.Log(Global.Disk[track, side].histoData.histogram[i] + 1, 1.2);
        else
          val = Global.Disk[track, side].histoData.histogram[i];

        if (xmin == int.MaxValue && val != 0)
          xmin = (i - 1);
        // ymax ends as the tallest bin in the chosen scale and becomes the top of the Y range.
        if (val > ymax)
          ymax = val;
      }
      xmin = Global.sampleToTiming(xmin);
      xmax = Global.sampleToTiming(xmax);
      xmin = 2000;
      // The X range is at least 2–10 µs, capped at 10 µs when limiting is on; ymin stays 0.
      if (xmax < 10000)
        xmax = 10000;
      if (xmax > 10000 && _win.cbLimitFlux.IsChecked.Value)
        xmax = 10000;

      // Dividing the ns timings by 1000 gives X in µs, while Y stays in counts or log units.
      _histoChartLayout.setDefaultViewport(xmin / 1000.0, xmax / 1000.0, ymin, ymax);
      _histoChartLayout.drawChartGrids();

      Polygon histoPolygon = new Polygon();
      histoPolygon.Stroke = Brushes.Transparent;
      histoPolygon.StrokeThickness = 0;
      histoPolygon.Fill = Brushes.Orange;
      // The polygon starts on the axis at the data origin.
      histoPolygon.Points.Add(_histoChartLayout.NormPoint(0.0, 0.0)); //start the polygon

      Point[] xyData = new Point[Global.Disk[track, side].histoData.histogram.Length];
      // The last bin is excluded here and added below at height 0, which closes the filled polygon
      // on the axis.
      for (int i = 0; i < Global.Disk[track, side].histoData.histogram.Length - 1; i++)
      {
        int val;
        if (_win.cbHistoLog.IsChecked.Value)
        {
          val = (int)Math.Log(Global.Disk[track, side].histoData.histogram[i] + 1, 1.2);
        }
        else
        {
          val = Global.Disk[track, side].histoData.histogram[i];
        }
        // The bin index is treated as a sample value and converted with the corrected timing of
        // this track, side and rev, so each bin lands at its µs position.
        double x = Global.CorrectedSampleToTiming(i, track, side, rev) / 1000.0;
        histoPolygon.Points.Add(_histoChartLayout.NormPoint(x, val));
        // xyData gets the same canvas points as the polygon, apart from the starting origin, and
        // feeds the spline below.
        xyData[i] = _histoChartLayout.NormPoint(x, val);
      }
      double lx = Global.CorrectedSampleToTiming(Global.Disk[track, side].histoData.histogram.Length - 1, track, side, rev) / 1000.0;
      histoPolygon.Points.Add(_histoChartLayout.NormPoint(lx, 0.0));
      xyData[Global.Disk[track, side].histoData.histogram.Length - 1] = _histoChartLayout.NormPoint(lx, 0.0);
      _histoChartLayout.GraphicCanvas.Children.Add(histoPolygon);
      // The smoothed curve is drawn only when the histogram entropy is below 6.5. It passes
      // through every bin point, with control points from GetCurveControlPoints giving one segment
      // per consecutive pair.
      if (Global.Disk[track, side].histoData.entropy < 6.5)
      {
        Point[] ctr1, ctr2;
        ovp.BezierSpline.GetCurveControlPoints(xyData, out ctr1, out ctr2);
        PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();
        // Each segment ends at xyData[i + 1], so the loop expects ctr1 to have one entry fewer
        // than xyData.
        for (int i = 0; i < ctr1.Length; i++)
          pathSegmentCollection.Add(new BezierSegment(ctr1[i], ctr2[i], xyData[i + 1], true));
        // The figure is left open, so the curve is only stroked from the first bin to the last and
        // not filled.
        PathFigure pathFigure = new PathFigure(xyData[0], pathSegmentCollection, false);
        PathGeometry pathGeometry = new PathGeometry(new PathFigure[1] { pathFigure });
        Path bspline = new Path() { Stroke = Brushes.Blue, StrokeThickness = 1, Data = pathGeometry };
        _histoChartLayout.GraphicCanvas.Children.Add(bspline);
      }
    }
  }
}
