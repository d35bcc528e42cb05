/*
 * Draws a floppy disk's decoded tracks as concentric rings on two canvases, one per side, with
 * track 0 outermost. drawDiskLayout and drawDiskData walk tracks 0–83 of each side. For each track
 * that has flux data, they decode it off the UI thread through decodeAndReadAsync, then draw its
 * ring. drawDiskTrackLayout draws arcs by sector phase timing plus sync and all-zero bytes;
 * drawDiskTrackData draws merged runs of bytes coloured by value. Both track methods rely on _tb
 * and _gd pointing at the current side's text box and canvas, and on Disk[track,
 * side].trackContent having been filled by the decode step. Angles come from timeAngle or
 * byteAngle and become geometry in addArc.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Ookii.Dialogs.Wpf;
using WD1772Package;
using static GlobalPackage.Global; 

namespace Aufit

{
    public partial class DiskWindow : Window
    {
        /// <summary>
        /// Canvas half-width in pixels: the disk centre sits at (300, 300) and the dashed reference
        /// line runs from there to x = 600.
        /// </summary>
        private const int halfWindowSize = 300;
        private const double fineLine = 1.6;
        private const double heavyLine = 2.0;
        private const double gridThickness = 0.4;

        /// <summary>
        /// _tb and _gd are the status text box and canvas of the side being drawn; the loop methods
        /// set them before any track is drawn, and both track-drawing methods read them.
        /// </summary>
        private TextBox _tb;
        private Grid _gd;
        /// <summary>
        /// One dash pattern shared by every reference line.
        /// </summary>
        private DoubleCollection gridDash = new DoubleCollection(new double[] { 10, 5 });

        public DiskWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Async so the UI thread keeps drawing between tracks; each await lets the rings
        /// appear one track at a time. The batch run awaits the Task before saving the view.
        /// </summary>
        public async Task drawDiskLayout(string message)
        {
            int side;
            int track;

            side = 0;
            _tb = tbDisk0;
            _gd = cvDisk0;

                // Indices 0–83 match the 84 ring slots of the radius formula; tracks whose
                // fluxData is null are left undrawn.
                for (track = 0; track < 84; track++)
                {
                if (GlobalPackage.Global.Disk[track, side].fluxData != null)
                    {
                    // The returned content is ignored; drawDiskTrackLayout reads Disk[track,
                    // side].trackContent, which this decode step fills.
                    await decodeAndReadAsync(track, side, 1);
                    drawDiskTrackLayout(track, side);
                    ButtonMatrix.setButtonBG(track, side);
                   }
                }

                // The message keeps growing, so side 1's text box ends up showing both " Side 0"
                // and " Side 1" appended.
                message += " Side 0";
                _tb.Text = message;

                // Switch to side 1's controls before its loop, because the track methods draw
                // wherever _gd points.
                side = 1;
                _tb = tbDisk1;
                _gd = cvDisk1;

                for (track = 0; track < 84; track++)
                {
                    if (GlobalPackage.Global.Disk[track, side].fluxData != null)
                    {
                         await decodeAndReadAsync(track, side, 1);
                        drawDiskTrackLayout(track, side);
                        ButtonMatrix.setButtonBG(track, side);
                    }
                }
               message += " Side 1";
               _tb.Text = message;
        }

        /// <summary>
        /// Same traversal as drawDiskLayout, but draws byte runs; being async void, it returns to
        /// its caller at the first await and cannot be awaited.
        /// </summary>
        public async void drawDiskData (string message)
        {
            int side;
            int track;

            side = 0;
            _tb = tbDisk0;
            _gd = cvDisk0;

            for (track = 0; track < 84; track++)
            {
                if (GlobalPackage.Global.Disk[track, side].fluxData != null)
                {
                    await decodeAndReadAsync(track, side, 1);
                    drawDiskTrackData(track, side);
                    ButtonMatrix.setButtonBG(track, side);
                }
            }
            message += " Side 0";
            _tb.Text = message;

            side = 1;
            _tb = tbDisk1;
            _gd = cvDisk1;

            for (track = 0; track < 84; track++)
            {
                if (GlobalPackage.Global.Disk[track, side].fluxData != null)
                {
                    await decodeAndReadAsync(track, side, 1);
                    drawDiskTrackData(track, side);
                    ButtonMatrix.setButtonBG(track, side);
                }
            }
            message += " Side 1";
            _tb.Text = message;
        }



        /// <summary>
        /// Wraps decodeAndRead in Task.Run so the decoding runs on the thread pool; the Task yields
        /// the same TrackContent.
        /// </summary>
        public static Task<WD1772Package.TrackContent> decodeAndReadAsync(int track, int side, int rev)
        {
            return Task.Run(() => decodeAndRead(track, side, rev));
        }

        /// <summary>
        /// Returns null when the track has no flux, and the stored trackContent when one is already
        /// set. Otherwise it runs the MFM decode and then the FDC read for the given revolution,
        /// and returns what they left in Disk[track, side].trackContent, so repeat calls reuse that
        /// content once it is set.
        /// </summary>
        public static WD1772Package.TrackContent decodeAndRead(int track, int side, int rev)
        {
            if (GlobalPackage.Global.Disk[track, side].fluxData == null)
                return null;

            WD1772Package.TrackContent tc = GlobalPackage.Global.Disk[track, side].trackContent;
            if (tc != null) return tc;

            GlobalPackage.Global.mfmDecode(track, side);
            WD1772Package.FDC.fdcAllRead(track, side, rev);
            tc = GlobalPackage.Global.Disk[track, side].trackContent;
            return tc;
        }



        public void drawDiskTrackLayout (int track, int side)
        {
            // tc is dereferenced without a check below, so the track must already have been
            // decoded.
            WD1772Package.TrackContent tc = GlobalPackage.Global.Disk[track, side].trackContent;
            Point center = new Point(halfWindowSize, halfWindowSize);
            double outerRadius = halfWindowSize - 9;
            double innerRadius = 50;
            double trackRadViz = (outerRadius - innerRadius) / 84;
            // Ring radius: outer 291, step (291 − 50) / 84 ≈ 2.87 px, so track 0 is at 291 and
            // track 83 at about 52.9.
            double rad = outerRadius - (track * trackRadViz);
            _tb.Text = "Processing track " + track;
            // This white dashed line from the centre to the right edge marks angle 0, where
            // timeAngle and byteAngle start; it is added again for every track drawn.
            Line line = new Line ();
            line.Stroke = Brushes.White;
            line.StrokeThickness = gridThickness; 
            line.StrokeDashArray = gridDash;
            line.X1 = halfWindowSize;
            line.Y1 = halfWindowSize;
            line.X2 = halfWindowSize * 2;
            line.Y2 = halfWindowSize;
            _gd.Children.Add(line);

            // With 0 or 1 sectors, the else branch draws the whole ring as one dark circle
            // instead.
            if (tc.sectors.Count > 1)
            {
                WD1772Package.IDField newID;
                WD1772Package.SectorContent lastSC;

                for (int lsi = 0; lsi < tc.sectors.Count; lsi++)
                {
                    WD1772Package.SectorInfo si = tc.sectors[lsi];
                    newID = new WD1772Package.IDField();
                    lastSC = new WD1772Package.SectorContent();
                    // For each sector after the first, the ID at index lsi − 1 of the track's
                    // address list and this sector's start time select the sector content whose
                    // CRC and fuzzy mask decide the red marking below. For the first sector,
                    // lastSC stays a fresh object and is not checked.
                    if (lsi > 0)
                    {
                        newID = GlobalPackage.Global.Disk[track, side].addrContent.ids[lsi - 1];
                        lastSC = WD1772Package.FDC.findSectorContent(track, side, newID.number, si.startTime);
                    }

                    double b = 0, e = 0;

                    // Each sector has four phases; only those holding bytes are drawn, as an arc
                    // from startTime to startTime + timeLength converted by timeAngle.
                    for (byte p = 0; p < 4; p++)
                    {
                        if (si.phases[p].byteCount > 0)
                        {
                            System.Windows.Shapes.Path p1 = new System.Windows.Shapes.Path();
                            p1.StrokeThickness = fineLine;
                            PathGeometry pg = new PathGeometry();
                            b = timeAngle(si.phases[p].startTime);
                            e = timeAngle(si.phases[p].startTime + si.phases[p].timeLength);

                            // Phases 0, 1 and 3 get fixed colours; phase 2 is coloured from its
                            // clock counts and the sector's read status.
                            switch (p)
                            {
                                case 0:
                                    p1.Stroke = Brushes.Blue;
                                    addArc(pg, b, e, center, rad);
                                    break;
                                case 1:
                                    p1.Stroke = Brushes.LightGreen;
                                    addArc(pg, b, e, center, rad);
                                    break;
                                case 2:
                                    p1.Stroke = Brushes.DeepSkyBlue;

                                    // The checks run in order and later ones win. With a sectSize
                                    // of 512, overClock above 256 gives Blue, underClock above 256
                                    // gives Aqua, and both above 64 gives BlueViolet; otherwise
                                    // DeepSkyBlue stays.
                                    if (si.phases[p].overClock > GlobalPackage.Global.sectSize(si.addr.size) / 2)
                                        p1.Stroke = Brushes.Blue;
                                    if (si.phases[p].underClock > GlobalPackage.Global.sectSize(si.addr.size) / 2)
                                        p1.Stroke = Brushes.Aqua;

                                    if ((si.phases[p].underClock > GlobalPackage.Global.sectSize(si.addr.size) / 8) &&
                                        (si.phases[p].overClock > GlobalPackage.Global.sectSize(si.addr.size) / 8))
                                        p1.Stroke = Brushes.BlueViolet;

                                    if (lsi > 0)
                                    {
                                        // A non-zero data CRC or a present fuzzy mask overrides
                                        // every clock colour with a heavy red arc.
                                        if ((lastSC != null) && ((lastSC.dataBlock.crc != 0) || (lastSC.fuzzyMask != null)))
                                        {
                                            p1.StrokeThickness = heavyLine;
                                            p1.Stroke = Brushes.Red;
                                        }
                                    }

                                    addArc(pg, b, e, center, rad);
                                    break;
                                case 3:
                                    p1.Stroke = Brushes.Green;
                                    addArc(pg, b, e, center, rad);
                                    break;
                            }
                            p1.Data = pg;
                            _gd.Children.Add(p1);
                        }
                    }
                }
            }

            else
            {
                // The arc stops just short of 2π so its start and end points differ; an arc whose
                // end equals its start would draw nothing.
                double b = 0, e = 2 * Math.PI - 0.0001;

                System.Windows.Shapes.Path p1 = new System.Windows.Shapes.Path();
                p1.StrokeThickness = heavyLine;
                PathGeometry pg = new PathGeometry();
                p1.Stroke = Brushes.DarkSlateGray;
                addArc(pg, b, e, center, rad);
                p1.Data = pg;
                _gd.Children.Add(p1);
            }

            // Second pass by byte index rather than time: each byte spans from the previous byte's
            // angle to its own, so byte 0 starts just below angle 0.
            for (int by = 0; by < tc.byteCount; by++)
            {
                double z1 = byteAngle(by - 1, tc.byteCount);
                double z2 = byteAngle(by, tc.byteCount);
           

                // MFM word 0x4489, the a1 sync word that DSR searches for, is marked heavy red; an
                // all-zero word is marked heavy yellow.
                if (tc.buffer.Bytes[by].mfmWord == 0x4489)
                {
                    System.Windows.Shapes.Path p1 = new System.Windows.Shapes.Path();
                    p1.StrokeThickness = heavyLine;
                    PathGeometry pg = new PathGeometry();
                    p1.Stroke = Brushes.Red;
                    addArc(pg, z1, z2, center, rad);
                    p1.Data = pg;
                    _gd.Children.Add(p1);
                }

                else if (tc.buffer.Bytes[by].mfmWord == 0x0000)
                {
                    System.Windows.Shapes.Path p1 = new System.Windows.Shapes.Path();
                    p1.StrokeThickness = heavyLine;
                    PathGeometry pg = new PathGeometry();
                    p1.Stroke = Brushes.Yellow;
                    addArc(pg, z1, z2, center, rad);
                    p1.Data = pg;
                    _gd.Children.Add(p1);
                }
            }
        }

        /// <summary>
        /// Classes a byte for run merging in drawDiskTrackData; getSegment returns exactly one of
        /// these per byte.
        /// </summary>
        private enum Segment { sync, nfa, data, id, gap }

        /// <summary>
        /// Draws one track's ring as merged runs of bytes placed by byte-index angles, each run
        /// coloured by the byte that opened it.
        /// </summary>
        public void drawDiskTrackData(int track, int side)
        {
            Point center = new Point(halfWindowSize, halfWindowSize);
            double outerRadius = halfWindowSize - 9;
            double innerRadius = 50;
            double trackRadViz = (outerRadius - innerRadius) / 84;
            double rad = outerRadius - (track * trackRadViz);

            _tb.Text = "Processing track " + track;

            Line line = new Line();
            line.Stroke = Brushes.White;
            line.StrokeThickness = gridThickness;
            line.StrokeDashArray = gridDash;
            line.X1 = halfWindowSize;
            line.Y1 = halfWindowSize;
            line.X2 = halfWindowSize * 2;
            line.Y2 = halfWindowSize;
            _gd.Children.Add(line);

            WD1772Package.TrackContent tc = GlobalPackage.Global.Disk[track, side].trackContent;

            // Run state: z1 is the open run's start angle, c the byte that colours it, lastSeg its
            // segment and sameCountByte its length. c and lastSeg start from the track's last
            // byte, so byte 0 is compared with the end of the track as the ring wraps.
            double z1 = byteAngle(0, tc.byteCount);
            TrackBuffer.TrackByte c = tc.buffer.Bytes[tc.byteCount-1];
            Segment lastSeg = getSegment (tc, (tc.byteCount-1));
            int sameCountByte = 0;

            for (int by = 0; by < tc.byteCount; by++)
            {
                sameCountByte += 1;
                Segment seg = getSegment(tc, by);

              // A byte joins the open run when its segment matches and one of these holds: the run
              // is nfa or sync, it is at most 8 bytes long, or the byte repeats c's value. The
              // last byte always closes the run. Example: a data run opened at byte 100 absorbs
              // 101–108, and at 109 it closes unless byte 109 equals byte 100.
              if ((seg == lastSeg)
                 && (((seg == Segment.nfa) || (seg == Segment.sync)) 
                 || (sameCountByte<=8) 
                 || (tc.buffer.Bytes[by].dataByte == c.dataByte))
                 &&    !((by == tc.byteCount-1)))
                    
                {
                    continue;
                }

                double z2 = byteAngle(by - 1, tc.byteCount);
                sameCountByte = 0;
                SolidColorBrush q = new SolidColorBrush();
                System.Windows.Shapes.Path p1 = new System.Windows.Shapes.Path();
                byte d = c.dataByte;

                // Colours: sync heavy red, all-zero heavy yellow, ID bytes blue, data bytes grey
                // at the byte's value, anything else green at that value; a data byte 0x80 draws
                // as (128, 128, 128).
                if (c.mfmWord == 0x4489)
                {
                    p1.StrokeThickness = heavyLine;
                     q.Color = Color.FromRgb(255, 000, 000);
                }

                else if (c.mfmWord == 0x0000)
                {
                    p1.StrokeThickness = heavyLine;
                     q.Color = Color.FromRgb(255, 255, 000);
                }

                else if (c.phase == Phases.p_id)
                {
                    q.Color = Color.FromRgb(000, 000, 255);
                    p1.StrokeThickness = fineLine;
                }
                else if (c.phase == Phases.p_data)
                {
                    q.Color = Color.FromRgb(d, d, d);
                    p1.StrokeThickness = fineLine;
                }
                else
                {
                     q.Color = Color.FromRgb(000, d, 000);
                    p1.StrokeThickness = fineLine;
                }

                PathGeometry pg = new PathGeometry();
                p1.Stroke = q;
                addArc(pg, z1, z2, center, rad);
                // The finished geometry is frozen, making it read-only before it is attached to
                // the path.
                pg.Freeze();
                p1.Data = pg;
                _gd.Children.Add(p1);

                // The byte that closed the run opens the next one; a sync run's start is pulled
                // back four bytes, so its arc overlaps the end of the run before it.
                c = tc.buffer.Bytes[by];
                lastSeg = seg;
                if (seg == Segment.sync)
                    z1 = byteAngle(by - 4, tc.byteCount);
                else
                    z1 = byteAngle(by, tc.byteCount);
            }
        }

        static Segment getSegment(WD1772Package.TrackContent tc, int i)
        {
            // Precedence: an all-zero MFM word is nfa and 0x4489 is sync whatever the phase;
            // otherwise the phase picks data or id, and anything else is gap.
            Segment temp = Segment.gap;
            if (tc.buffer.Bytes[i].mfmWord == 0x0000)
                temp = Segment.nfa;
            else if (tc.buffer.Bytes[i].mfmWord == 0x4489)
                temp = Segment.sync;
            else if (tc.buffer.Bytes[i].phase == WD1772Package.Phases.p_data)
                temp = Segment.data;
            else if (tc.buffer.Bytes[i].phase == WD1772Package.Phases.p_id)
                temp = Segment.id;
            return temp;
        }

        /// <summary>
        /// Creates an ArcSegment
        /// </summary>
        /// <param name="pg">The PathGeometry to add the ArcSegment to</param>
        /// <param name="start">The start of the angle</param>
        /// <param name="stop">The end of the angle</param>
        /// <param name="center">The center of the circle</param>
        /// <param name="radius">The radius of the circle</param>
        private void addArc(PathGeometry pg, double start, double stop, Point center, double radius)
        {
            // Angles are measured from the positive x axis; with WPF's y axis pointing down,
            // increasing angles run clockwise on screen, matching the Clockwise sweep.
            Point pathStart = center + new Vector(Math.Cos(start), Math.Sin(start)) * radius;
            Point pathEnd = center + new Vector(Math.Cos(stop), Math.Sin(stop)) * radius;
            SweepDirection dir = SweepDirection.Clockwise;
            bool largeArc = false;
            // The large-arc flag is needed for spans over half a turn; otherwise the short way
            // between the same two points would be drawn.
            if (stop - start > Math.PI)
                largeArc = true;
            ArcSegment segment = new ArcSegment(pathEnd, new Size(radius, radius), 0, largeArc, dir, true);
            PathFigure figure = new PathFigure();
            figure.IsClosed = false;
            figure.StartPoint = pathStart;
            figure.Segments.Add(segment);
            pg.Figures.Add(figure);
        }

        private double timeAngle(double time)
        {
            // Linear scale: a time of 100000000 maps to π (half a turn), and 200000000 to a full
            // turn.
            return Math.PI * time / 100000000;
        }

        private double byteAngle(int pos, int count)
        {
            // Position as a fraction of the byte count times 2π: with 1000 bytes, byte 500 lands
            // at π and byte −1 just below 0.
            return 2 * Math.PI * pos / count;
        }
    }

}
