/*
 * Draws one track side's sector map as a timeline of bars, with milliseconds along X and fixed Y
 * heights between 0.05 and 0.95. The canvases are reset and the grid drawn first, and then the
 * controller read fills the track's sector list. Each sector gets one coloured bar per non-empty
 * phase, red and orange overlays for a bad CRC or unstable bytes, and a dark-blue outline carrying
 * a tooltip of text lines. No viewport is set here, so the caller sets one through Chart before
 * drawing. The last track, side and revision are kept between calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WD1772Package;
using GlobalPackage;

namespace ChartPackage
{
    /// <summary>
    /// Draws the sector map of a track side: outlined ID-to-gap blocks with tooltips, coloured
    /// phase bars, and red or orange marks for CRC errors and unstable bytes.
    /// </summary>
    class DataDrawing
    {

        /// <summary>
        /// Start at 0, so a first call with all arguments -1 draws track 0, side 0, revision 0.
        /// </summary>
        private int _track;
        private int _side;
        private int _rev;

        public ChartLayout Chart
        {
            get { return _dataChartLayout; }
        }

		/// <summary>
		/// Created once per instance and handed out by Chart, so the caller can set the viewport
		/// this class draws into.
		/// </summary>
		private ChartLayout _dataChartLayout = null;
		
        public DataDrawing(Grid grid, Canvas text, Canvas graphic)
        {
            _dataChartLayout = new ChartLayout(grid, text, graphic);
 		}
        
		
		/// <summary>
		/// -1 keeps the track, side or revision from the last call, as in ClockDrawing.
		/// </summary>
		public void drawTrackData(int track = -1,int side = -1,int rev = -1)
        {
            if (track == -1) track = _track;
            else _track = track;

            if (side == -1) side = _side;
            else _side = side;

            if (rev == -1) rev = _rev;
            else _rev = rev;
			
            // Returns before the canvas is cleared, so the previous drawing stays on screen when
            // this side has no flux data.
            if (Global.Disk[track,side].fluxData == null)
                return ;

            // Reset comes before the grid so that drawChartGrids sizes the graphic canvas from the
            // full grid size and draws onto an empty canvas.
            _dataChartLayout.chartResetCanvas();
            _dataChartLayout.drawChartGrids();

            // Runs the controller read first so trackContent and addrContent hold this track
            // before they are used.
            WD1772Package.FDC.fdcAllRead(track, side, rev);
            TrackContent curTrack = Global.Disk[track, side].trackContent;

            // Sector entry 0 has no ID record; entry i pairs with ids[i - 1].
            for (int i = 0; i < curTrack.sectors.Count; i++)
            {
                SectorInfo sectorInfo = curTrack.sectors[i];

                // Entry 0 keeps this blank ID and a null sector, so its tooltip heading is empty
                // and no CRC or fuzzy marks are drawn for it.
                IDField id = new IDField();
                SectorContent sector = null;

                //ignore setor 0
                if (i > 0)
                {
                    id = Global.Disk[track, side].addrContent.ids[i - 1];
                    // The decoded sector is looked up by the ID's sector number and this entry's
                    // start time; it may come back null, and then the heading line and both marks
                    // are skipped.
                    sector = WD1772Package.FDC.findSectorContent(track, side, id.number, sectorInfo.startTime);
                }
				
				
                // A Transparent fill, unlike a null one, is hit-tested, so the tooltip shows
                // anywhere inside the outline and not only on its stroke. The outline is added
                // after the bars, so it lies on top of them.
                Polygon newPolygon1 = new Polygon();
                newPolygon1.Stroke = System.Windows.Media.Brushes.DarkBlue;
                newPolygon1.StrokeThickness = 1.5;
                newPolygon1.Fill = System.Windows.Media.Brushes.Transparent;

                // One text box per line, with the heading box always first. It stays empty when
                // there is no sector, followed by one box per drawn phase.
                StackPanel stkpnl = new StackPanel();
                TextBox tbx = new TextBox();
                if (i > 0 && sector != null)
                {
                    tbx.Text = String.Format("Sector {0} Start - Stop: {1:F2} - {2:F2} ms - {3} {4}",
                        id.number, sectorInfo.startTime / 1000000.0, sectorInfo.endTime / 1000000.0,
                        (sector.dataBlock.crc == 0) ? "CRC OK" : "Bad CRC",
                        (sector.fuzzyMask != null) ? "- Has fuzzy bytes" : "");
                }
                stkpnl.Children.Add(tbx);
                
                // Declared outside the phase loop so the closing step after the loop can use the
                // end of the last phase that was drawn.
                bool nextphase01delay = false;
                double pstart = 0;
                double pend = 0;
                // Phases 0..3 are ID field, intra gap, data field and inter gap, in that order. An
                // empty phase is not drawn.
                for (byte p = 0; p < 4; p++)
                {
                    if (sectorInfo.phases[p].byteCount > 0)
                    {
                        Polygon newPolygon2 = new Polygon();
                        newPolygon2.Stroke = System.Windows.Media.Brushes.Black;
                        newPolygon2.StrokeThickness = 0.5;

                        // Times are divided by 1,000,000 to match the X axis in milliseconds; for
                        // example, a start time of 12,500,000 gives 12.5. The tooltip shows the
                        // phase length divided by 1,000 instead.
                        pstart = sectorInfo.phases[p].startTime / 1000000.0;
                        pend = (sectorInfo.phases[p].startTime + sectorInfo.phases[p].timeLength) / 1000000.0;
                        double phasetimeUS = sectorInfo.phases[p].timeLength / 1000.0;
                        TextBox ptbx = new TextBox();
                        switch (p)
                        {
                            case 0: //address mark
                            	// Opens the outline with its left edge at the start of the ID
                            	// field. The right edge is added only when the outline is closed.
                            	newPolygon1.Points.Add(_dataChartLayout.NormPoint(pstart, 0.2));
                            	newPolygon1.Points.Add(_dataChartLayout.NormPoint(pstart, 0.8));

                                ptbx.Text = String.Format("ID Field [T={0} H={1} N={2} S={3}] @ {4} ({5:F2} ms) bit {6}",
                                                sectorInfo.addr.track, sectorInfo.addr.head, sectorInfo.addr.number, sectorInfo.addr.size,
                                                sectorInfo.phases[p].startByte, pstart, sectorInfo.phases[p].startBit);
                                stkpnl.Children.Add(ptbx);
                                
                                newPolygon2.Fill = System.Windows.Media.Brushes.Yellow;
                                // The outline opened at the ID field is closed at the end of the
                                // inter gap, or after the loop if that gap never shows up.
                                nextphase01delay = true;
                                break;
                            case 1: //first gap
                                ptbx.Text = String.Format("Intra GAP {0} bytes ({1:F2} µs) @ byte {2} ({3:F2} ms) bit {4} {5}",
                                	sectorInfo.phases[p].byteCount, phasetimeUS, sectorInfo.phases[p].startByte, pstart, sectorInfo.phases[p].startBit,
                                	sectorInfo.phases[p].invDataGap > 0 ? "contains invalid data in gap" : "");
                                stkpnl.Children.Add(ptbx);
                                
                                newPolygon2.Fill = System.Windows.Media.Brushes.LightGreen;
                                break;
                            case 2: //data block
                                ptbx.Text = String.Format("Data Field {0} bytes ({1:F2} µs) @ byte {2} ({3:F2} ms) bit {4}{5}{6}",
                                	sectorInfo.phases[p].byteCount, phasetimeUS, sectorInfo.phases[p].startByte, pstart, sectorInfo.phases[p].startBit,
                                	sector == null ? "" : (sector.dataBlock.crc != 0) ? " Bad CRC" : "",
                                        (sector == null) ? "" : ((sector.fuzzyMask != null) ? " has fuzzy bytes" : ""));
                                stkpnl.Children.Add(ptbx);
                                
                                newPolygon2.Fill= System.Windows.Media.Brushes.DeepSkyBlue;
                                // More than half the sector size in over-clocked or under-clocked
                                // bits changes the data bar colour. When both exceed an eighth,
                                // this test runs last and violet wins.
                                if (sectorInfo.phases[p].overClock > Global.sectSize(sectorInfo.addr.size)/2)
                                    newPolygon2.Fill = System.Windows.Media.Brushes.Blue;
                                // Example: with a sector size of 512, an over-clock count above
                                // 256 gives blue, an under-clock count above 256 gives aqua, and
                                // counts both above 64 give violet.
                                if (sectorInfo.phases[p].underClock > Global.sectSize(sectorInfo.addr.size)/2)
                                    newPolygon2.Fill = System.Windows.Media.Brushes.Aqua;
                                if (sectorInfo.phases[p].underClock > Global.sectSize(sectorInfo.addr.size)/8 &&
                                    sectorInfo.phases[p].overClock > Global.sectSize(sectorInfo.addr.size)/8)
                                    newPolygon2.Fill = System.Windows.Media.Brushes.BlueViolet;
                                	
                                if (i > 0 && sector != null)
                                {
                                    if (sector.dataBlock.crc != 0)
                                    {
                                        // Spans 0.05 to 0.95 and goes on the canvas before the
                                        // data bar, which covers 0.2 to 0.8 and is added later.
                                        // The red therefore shows as bands above and below the
                                        // bar.
                                        Polygon errPolygon = new Polygon();
                                        errPolygon.Fill = System.Windows.Media.Brushes.Red;
                                        errPolygon.StrokeThickness = 0;
                                        errPolygon.Points.Add(_dataChartLayout.NormPoint(pstart, 0.05));
	                                    errPolygon.Points.Add(_dataChartLayout.NormPoint(pstart, 0.95));
	                                    errPolygon.Points.Add(_dataChartLayout.NormPoint(pend, 0.95));
	                                    errPolygon.Points.Add(_dataChartLayout.NormPoint(pend, 0.05));
                                        _dataChartLayout.GraphicCanvas.Children.Add(errPolygon);
                                    }
                                    if (sector.fuzzyMask != null)
                                    {
                                        // Spans 0.1 to 0.9 and is added after the red mark but
                                        // before the bar, so with a bad CRC it shows as a band
                                        // between the red and the bar.
                                        Polygon fzyPolygon = new Polygon();
                                        fzyPolygon.Fill = System.Windows.Media.Brushes.Orange;
                                        fzyPolygon.StrokeThickness = 0;
                                        fzyPolygon.Points.Add(_dataChartLayout.NormPoint(pstart, 0.1));
	                                    fzyPolygon.Points.Add(_dataChartLayout.NormPoint(pstart, 0.9));
	                                    fzyPolygon.Points.Add(_dataChartLayout.NormPoint(pend, 0.9));
	                                    fzyPolygon.Points.Add(_dataChartLayout.NormPoint(pend, 0.1));
                                        _dataChartLayout.GraphicCanvas.Children.Add(fzyPolygon);
                                        int fuzzyCount = 0;
                                        // Counts the mask entries whose byte is non-zero, which
                                        // are taken as unstable bytes.
                                        for (int tt = 0; tt < sector.fuzzyMask.Bytes.Count; tt++)
                                        {
                                            if (sector.fuzzyMask.Bytes[tt].dataByte != 0) fuzzyCount++;
                                        }
                                        // Marks the bar gray when more than 60% of the mask bytes
                                        // are non-zero. Example: 512 entries need more than 307.
                                        if (fuzzyCount > (int)(sector.fuzzyMask.Bytes.Count * 0.6))
                                            newPolygon2.Fill = System.Windows.Media.Brushes.Gray;
                                    }
                                }
                                break;
                            case 3: //second gap
                                ptbx.Text = String.Format("Inter GAP {0} bytes ({1:F2} µs) @ byte {2} ({3:F2} ms) bit {4} {5}",
                                	sectorInfo.phases[p].byteCount, phasetimeUS, sectorInfo.phases[p].startByte, pstart, sectorInfo.phases[p].startBit,
                                	sectorInfo.phases[p].invDataGap > 0 ? "contains invalid data in gap" : "");
                                stkpnl.Children.Add(ptbx);
                                
                                newPolygon2.Fill = System.Windows.Media.Brushes.LimeGreen;
                                if (nextphase01delay)
                                {
		                            newPolygon1.Points.Add(_dataChartLayout.NormPoint(pend, 0.8));
		                            newPolygon1.Points.Add(_dataChartLayout.NormPoint(pend, 0.2));
                                }
                                nextphase01delay = false;
                                break;
                            default  : //everything else (like *** MISSING ADDRESS MARK ***)
                                newPolygon2.Fill = System.Windows.Media.Brushes.Red;
                                break;
                        }
                        // Bars sit between 0.2 and 0.8, the same height as the outline, so the
                        // outline's stroke frames them.
                        newPolygon2.Points.Add(_dataChartLayout.NormPoint(pstart, 0.2));
	                    newPolygon2.Points.Add(_dataChartLayout.NormPoint(pstart, 0.8));
	                    newPolygon2.Points.Add(_dataChartLayout.NormPoint(pend, 0.8));
	                    newPolygon2.Points.Add(_dataChartLayout.NormPoint(pend, 0.2));
                        _dataChartLayout.GraphicCanvas.Children.Add(newPolygon2);
                    }
                }
                // The sector ended without an inter gap, so the outline is closed at the end of
                // the last drawn phase.
                if (nextphase01delay)
                {
		            newPolygon1.Points.Add(_dataChartLayout.NormPoint(pend, 0.8));
		            newPolygon1.Points.Add(_dataChartLayout.NormPoint(pend, 0.2));
                    nextphase01delay = false;
                }
                // The tooltip belongs to the outline. If the sector has no ID field, the outline
                // gets no points and the tooltip cannot be reached.
                ToolTipService.SetToolTip(newPolygon1,stkpnl);
                // Long duration so the multi-line tooltip stays up while it is read.
                ToolTipService.SetShowDuration(newPolygon1, 100000);
                _dataChartLayout.GraphicCanvas.Children.Add(newPolygon1);
            }
        }
    }
}
