using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WD1772Package;
using GlobalPackage;

namespace ChartPackage
{
    /// <summary>
    /// Draws the clock period of one track side over time as a polyline, in milliseconds against
    /// clock period.
    /// </summary>
    class ClockDrawing
    {
    	/// <summary>
    	/// Number of neighbouring cells averaged for each plotted point, centred on the current
    	/// cell.
    	/// </summary>
    	private const int CLK_AVG_COUNT = 50;
        //Y-axis: Clock cell period (may be time or might be sample count)
        private int _clockMin;
        private int _clockMax;

        public int ClockMin
        {
            get { return _clockMin; }
        }

        public int ClockMax
        {
            get { return _clockMax; }
        }

        public ChartLayout Chart
        {
            get { return _clockChartLayout; }
        }

        private int _track;
        private int _side;
        private int _rev;

        private ChartLayout _clockChartLayout = null;

        public ClockDrawing(Grid grid, Canvas text, Canvas graphic)
        {
            _clockChartLayout = new ChartLayout(grid, text, graphic);
        }

        /// <summary>
        /// An argument of -1 reuses the track, side or revision from the last call; any other value
        /// replaces it.
        /// </summary>
        public void drawClock(int track = -1, int side = -1, int rev = -1)
        {
            //break when the do not have set the default canvas for grids
            if (_clockChartLayout == null)  return;
            
            _clockChartLayout.chartResetCanvas();

            if (track == -1) track = _track;
            else _track = track;

            if (side == -1) side = _side;
            else _side = side;

            if (rev == -1) rev = _rev;
            else _rev = rev;

            //if the track and side are not formated, just return
            if (Global.Disk[track, side].fluxData == null)
                return;

            Global.DiskTrack curTrack = Global.Disk[track, side];
            if (curTrack.decodeData == null)
                return;

            // drawing the chart grid
            _clockChartLayout.drawChartGrids();
            
            int speedup = FluxDrawing.SpeedUp;
            int firstCell = Global.firstIndex(track, side, rev);
            int lastCell = Global.lastIndex(track, side, rev);
            int indexposition = Global.indexTimePosition(track, side, rev);
            int sample = 0;
            
            Polyline polyline = new Polyline();
            polyline.Stroke = System.Windows.Media.Brushes.Black;
            polyline.StrokeThickness = 1;
			//get the last cell index of the last rev
			int lastRevIndex = Global.Disk[track,side].revData.Count()-1;
			int lastRevCurP = Global.Disk[track,side].revData[lastRevIndex].fluxIndex + 
								Global.Disk[track,side].revData[lastRevIndex].fluxCount-1;
            for (int curP = firstCell; curP < lastCell; curP++)
            {
                    int corrsvalue = Global.CorrectedSampleToTiming(curTrack.fluxData.fluxValue[curP], track, side, rev);

                    // The first and last cells are shifted by the index-hole position, so time
                    // starts at the index pulse rather than at the start of the cell.
                    if (curP == firstCell)
                        corrsvalue -= Global.CorrectedSampleToTiming(indexposition, track, side, rev);
                    else if (curP == lastCell - 1)
                        corrsvalue += Global.CorrectedSampleToTiming(indexposition, track, side, rev);

                    // Running total of time. Its unit follows CorrectedSampleToTiming; dividing by
                    // 1,000,000 below gives the X axis in milliseconds.
                    sample += corrsvalue;

                    //Time to convert from sample to "clock" time
                    int timebase = curTrack.decodeData.clockPeriod[curP];
                    
					int timebasesum = 0;
					int timebasecount = 0;
					for (int nn = 0;nn < CLK_AVG_COUNT;nn++)
					{
						// Window from curP-25 to curP+24. Near the ends only indexes that exist
						// are used, so fewer cells are averaged. Integer division rounds the
						// average down.
						int pp = curP - (CLK_AVG_COUNT / 2) + nn;
						if (pp >= 0 && pp <= lastRevCurP)
						{
							timebasesum += curTrack.decodeData.clockPeriod[pp];
							timebasecount++;
						}
					}
					if (timebasecount > 0)
						timebase = timebasesum / timebasecount;

                //show on screen
				//do these to reduce memory used for drawing
				//speed up used in fluxdrawing, do not draw every cell in disk cells
                if (curP%speedup != 0) continue;
				//skip cell which is out of the view (double of its range)
				if (_clockChartLayout.inExtendedViewport(sample / 1000000.0, timebase) == false) continue;

                polyline.Points.Add(_clockChartLayout.NormPoint(sample / 1000000.0, timebase));
                
            }
            
            _clockChartLayout.GraphicCanvas.Children.Add(polyline);
        }

        /// <summary>
        /// Sets the viewport for a track side: X covers 0..200 ms, or 200 ms per revision when rev
        /// is 0. Y spans the decoded minimum and maximum clock period. -1 works as in drawClock.
        /// </summary>
        public void setClockDefault(int track,int side,int rev)
        {
            //break when the do not have set the default canvas for grids
            if (_clockChartLayout == null) return;
            
            if (track == -1) track = _track;
            else _track = track;

            if (side == -1) side = _side;
            else _side = side;

            if (rev == -1) rev = _rev;
            else _rev = rev;

            //if the track and side are not formated, just return
            if (Global.Disk[track, side].fluxData == null)
                return;
            if (Global.Disk[track, side].decodeData == null)
                return;

            int xmin = 0;
            int xmax = 200; //double rotation
            //if rev is 0, cover all the revolutions of the track
            if (rev == 0)   xmax = 200 * Global.Disk[track, side].revData.Count();
            
            _clockMin = Global.Disk[track, side].decodeData.minClockPeriod;
            _clockMax = Global.Disk[track, side].decodeData.maxClockPeriod;

            //If all of the data are close in value - it will make the chart unreadable
            if (_clockMin == _clockMax)
            {
                // A flat clock would give a Y span of zero and division by zero in ChartLayout, so
                // the range is widened by 1% each way. Integer division means a period under 100
                // stays zero-width.
                _clockMin = _clockMin - _clockMin / 100;
                _clockMax = _clockMax + _clockMax / 100;
            }

            _clockChartLayout.setViewport(xmin, xmax, _clockMin, _clockMax);
        }
    }
}
