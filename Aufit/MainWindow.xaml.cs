/*
 * Loads flux data into the shared Global.Disk store from a single stream track, a SuperCard Pro
 * image or a directory of per-track stream files, then draws flux, histogram, clock and
 * decoded-data charts for one selected track. The static Track, Side and Rev properties hold the
 * current selection. Button clicks, arrow keys and the revolution buttons change that selection
 * and then call drawAllCharts, which redraws every chart from it. Zoom and pan happen on the flux
 * chart, and each such handler copies the flux X viewport to the clock and data charts so the
 * three stay aligned. Track, sector and disk windows open on demand, each tracked by an open flag
 * that its Closed event clears, and protection checks and Pasti export run over all 84 tracks of
 * both sides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ChartPackage;
using GlobalPackage;
using KFReaderPackage;
using PastiPackage;
using SCPReaderPackage;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace Aufit
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Current track, read by every draw call; being static, it is reachable as
        /// MainWindow.Track without an instance.
        /// </summary>
        public static int Track { get; set; }
        public static int Side { get; set; }
        /// <summary>
        /// Current revolution; the minus and plus handlers cycle it through 0 to revData.Count
        /// inclusive, and every load resets it to 1.
        /// </summary>
        public static int Rev { get; set; }
        /// <summary>
        /// Chart helpers; the flux chart drives the X viewport that the clock and data charts copy.
        /// </summary>
        ChartPackage.FluxDrawing _fluxDrawing = null;
        ChartPackage.HistoDrawing _histoDrawing = null;
        ChartPackage.ClockDrawing _clockDrawing = null;
        ChartPackage.DataDrawing _dataDrawing = null;
        /// <summary>
        /// Each secondary window is paired with a flag set on Show and cleared by its Closed
        /// handler, so a handler knows whether to Close it before creating a replacement;
        /// _diskWindow serves both the layout and data views, so opening one closes the other.
        /// </summary>
        BufferWindow _trackWindow = null;
        bool _trackWindowIsOpen = false;
        DiskWindow _diskWindow = null;
        bool _diskWindowIsOpen = false;
        BufferWindow _sectorWindow = null;
        bool _sectorWindowIsOpen = false;

        /// <summary>
        /// Title for disk windows: the full path after a single .raw load, the name without
        /// extension after .scp, and the directory name after a directory load.
        /// </summary>
        string _fileName;

        /// <summary>
        /// Picks sequential awaited loading (true) or parallel loading that blocks until every
        /// track is read (false) in openDirectoryClick.
        /// </summary>
        bool _readKFAsync = true;

        public MainWindow()
        {
            // InitializeComponent must run first so that the named grids and canvases passed to
            // the chart helpers exist.
            InitializeComponent();

            _fluxDrawing = new ChartPackage.FluxDrawing(fluxGrid, cvTextFlux, cvGraphicFlux, this);
            _fluxDrawing.SlowDraw = cbSlow.IsChecked.Value;
            _fluxDrawing.Chart.FixOffset = true;

            _histoDrawing = new ChartPackage.HistoDrawing(histoGrid, cvTextHisto, cvGraphicHisto, this);

            _clockDrawing = new ChartPackage.ClockDrawing(clockGrid, cvTextClock, cvGraphicClock);
            _clockDrawing.Chart.OptimalYSpacing = 18;
            _clockDrawing.Chart.FixOffset = true;

            _dataDrawing = new ChartPackage.DataDrawing(dataGrid, cvTextData, cvGraphicData);
            _dataDrawing.Chart.HasYGrid = false;
            _dataDrawing.Chart.FixOffset = true;
       }

		private void matrixGridLoaded(object sender, RoutedEventArgs e)
		{
            // Fills BM1 and BM2 through ButtonMatrix.drawButtons, both wired to btMatrixClicked;
            // they stay hidden until a multi-track image loads, and meanwhile the tab control
            // spans all three grid columns.
            ButtonMatrix.drawButtons(BM1, 1, btMatrixClicked);
            ButtonMatrix.drawButtons(BM2, 2, btMatrixClicked);

            BM1.Visibility = Visibility.Hidden;
            BM2.Visibility = Visibility.Hidden;
            
            tabCtrl.Width = matrixGrid.ActualWidth;
            Grid.SetColumn(tabCtrl, 0);
            Grid.SetColumnSpan(tabCtrl, 3);
        }

        private void btMatrixClicked(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            // buttonClicked decides whether the click counts; only then are the charts redrawn and
            // the protection check rerun for the static Track and Side.
            if (ButtonMatrix.buttonClicked(button))
            {
                drawAllCharts();
                Protections.checkProtection(Track, Side, infoBox);
            }
       }

        private void matrixGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
             // 370 pixels are reserved while the button grids show; only BM2 is tested, which
             // works because every load path shows or hides BM1 and BM2 together.
             if (BM2.Visibility == Visibility.Visible)
                tabCtrl.Width =  matrixGrid.ActualWidth - 370;
            else
                tabCtrl.Width = matrixGrid.ActualWidth;
      }

		private void fluxGridSizeChanged(object sender, SizeChangedEventArgs e)
		{
            _fluxDrawing.drawFlux(Track, Side, Rev);
        }

        private void fluxMouseLBU(object sender, MouseButtonEventArgs e)
        {
            // A release only matters if a left-button press on the flux canvas captured the mouse;
            // otherwise the viewports stay as they are.
            if (!_fluxDrawing.Chart.GraphicCanvas.IsMouseCaptured)
                return;

            _fluxDrawing.mouseLBU(sender, e);
            // After the flux chart applies the change, its X range goes to the clock chart
            // (keeping the clock's own Y range) and to the data chart (Y fixed at 0 to 1), and
            // both are redrawn with -1 arguments as in the other redraw-only handlers.
            _clockDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax, 
                _clockDrawing.ClockMin, _clockDrawing.ClockMax);
            _clockDrawing.drawClock(-1, -1, -1);
            _dataDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax, 0, 1);
            _dataDrawing.drawTrackData(-1, -1, -1);
        }

        private void fluxMouseLBD(object sender, MouseButtonEventArgs e)
        {
            _fluxDrawing.mouseLBD(sender, e);
        }

        private void fluxMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel zoom uses the same viewport sync as the left-button release.
            _fluxDrawing.mouseWheel(sender, e);
            _clockDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax, _clockDrawing.ClockMin, _clockDrawing.ClockMax);
            _clockDrawing.drawClock(-1, -1, -1);
            _dataDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax, 0, 1);
            _dataDrawing.drawTrackData(-1, -1, -1);
        }

        private void fluxMouseMove(object sender, MouseEventArgs e)
        {
            _fluxDrawing.mouseMove(sender, e);
        }

        private void fluxMouseRBDown(object sender, MouseButtonEventArgs e)
        {
            // A right-button press changes the flux view, so the same sync to the clock and data
            // charts follows.
            _fluxDrawing.mouseRBD(sender, e);
            _clockDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax,
                _clockDrawing.ClockMin, _clockDrawing.ClockMax);
            _clockDrawing.drawClock(-1, -1, -1);
            _dataDrawing.Chart.setViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax, 0, 1);
            _dataDrawing.drawTrackData(-1, -1, -1);
        }

        private void histoGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _histoDrawing.drawHisto(-1, -1, -1);
        }
        
        private void cbHistoLogClick(object sender, RoutedEventArgs e)
        {
            // The histogram is recomputed for the current selection before it is redrawn.
            Global.computeHisto(Track, Side, Rev, infoBox);
            _histoDrawing.drawHisto(-1, -1, -1);
        }

        private void cbLimitClick(object sender, RoutedEventArgs e)
        {
            Global.computeHisto(Track, Side, Rev, infoBox);
            _histoDrawing.drawHisto(-1, -1, -1);

            // Changing the limit also resets the flux view defaults, with -1 arguments, before the
            // flux chart is redrawn.
            _fluxDrawing.setFluxDefault(-1, -1, -1);
            _fluxDrawing.drawFlux(Track, Side, Rev);
        }

        private void cbSlowClick(object sender, RoutedEventArgs e)
        {
            _fluxDrawing.SlowDraw = cbSlow.IsChecked.Value;
            _fluxDrawing.drawFlux(Track, Side, Rev);
            _clockDrawing.drawClock(-1, -1, -1);
        }

        private void minusRevClicked(object sender, RoutedEventArgs e)
        {
            // Wraps downward: with a revData.Count of 3, Rev 0 becomes 3, then 2, 1, 0 again; the
            // plus handler wraps 3 back to 0, so Rev takes Count + 1 values.
            if (Rev == 0)
                Rev = Global.Disk[Track, Side].revData.Count();
            else
                Rev--;

            revolution.Text = Rev.ToString();
            Global.computeHisto(Track, Side, Rev, infoBox);
            _histoDrawing.drawHisto(-1, -1, -1);
            WD1772Package.FDC.clearTrackContent(Track, Side); // contents changed must be recomputed
            drawAllCharts();
        }

        private void plusRevClicked(object sender, RoutedEventArgs e)
        {
            if (Rev == Global.Disk[Track, Side].revData.Count())
                Rev = 0;
            else
                Rev++;

            revolution.Text = Rev.ToString();
            Global.computeHisto(Track, Side, Rev, infoBox);
            _histoDrawing.drawHisto(-1, -1, -1);
            WD1772Package.FDC.clearTrackContent(Track, Side); // contents changed must be recomputed
            drawAllCharts();
        }

        public void drawAllCharts()
        {
            // Local copies keep every chart drawn for one track, side and revolution throughout
            // the sequence.
            int t = Track;
            int s = Side;
            int r = Rev;

            revolution.Text = r.ToString();

            // Decoding is lazy: it happens here the first time a track is drawn, while decodeData
            // is still null.
            if (Global.Disk[t, s].decodeData ==null)
                Global.mfmDecode(t, s); // ensures that the track is decoded

            // The value returned by computeHisto sets the limit checkbox: 5.0 checks it and 7.0
            // clears it, since the cut is at 6.5.
            cbLimitFlux.IsChecked = (Global.computeHisto(t, s, r, infoBox) < 6.5);
               _histoDrawing.drawHisto(t, s, r);

            // Flux defaults must be set before the data chart copies ViewportXmin and ViewportXmax
            // below, or the data chart would take a stale range.
            _fluxDrawing.setFluxDefault(t, s, r);
            _fluxDrawing.drawFlux(t, s, r);

            _clockDrawing.setClockDefault(t, s, r);
         
            _clockDrawing.drawClock(t, s, r);

            _dataDrawing.Chart.setDefaultViewport(_fluxDrawing.ViewportXmin, _fluxDrawing.ViewportXmax,
               0, 1);
             _dataDrawing.drawTrackData(t, s, r);

            ButtonMatrix.setButtonBG(t, s);
        }

        private async void openFileClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "SuperCard Pro files|*.scp|Stream Files|*.raw|All Files|*.*";

            bool? result = openFileDialog.ShowDialog();
            bool isRead = false;

            if (result == true)
            {
                // reset file informtation
                Track = Side = 0;
                // Selection and disk store are reset before any read, so a failed read leaves an
                // empty disk rather than the previous image.
                Rev = 1;

                Global.resetDisk();

                tbFileName.Text = openFileDialog.FileName;
                
                string extension = System.IO.Path.GetExtension(openFileDialog.FileName);
                // The extension is compared as returned, so only lower-case ".raw" and ".scp" are
                // read; any other extension leaves isRead false.
                switch (extension)
                {
                    case ".raw":       
                        isRead = readKFRawFile(openFileDialog.FileName);
                        break;
                    case ".scp":
                        isRead = await readSCPFile(openFileDialog.FileName);
                        break;
                    default:
                        break;
                }
            }

            // isRead is also false when the dialog is cancelled, so the message shows in that case
            // too.
            if (!isRead) // failed to read (file incorrect)
                tbFileName.Text = "Sorry could not read correctly the input file";

        }

        private bool readKFRawFile(string fileName)
        {
            // A single stream file holds one track, so the button grids are hidden and the tab
            // control gets the full width back.
            BM1.Visibility = Visibility.Hidden;
            BM2.Visibility = Visibility.Hidden;
            tabCtrl.Width = matrixGrid.ActualWidth;
            Grid.SetColumn(tabCtrl, 0);
            Grid.SetColumnSpan(tabCtrl, 3);
            _fileName = fileName;        

            // The track is stored at the current Track and Side, which openFileClick has just set
            // to 0 and 0.
            bool retVal = ProcessStream.readStreamTrack(fileName, Track, Side);

            if (retVal)
            {
                infoBox.Clear();
                infoBox.FontSize = 11.0;

                drawAllCharts();
            }
           
           return retVal;
        }

        private async Task<bool> readSCPFile(string fileName)
        {
            // Multi-track layout: button grids shown, and the tab control moved to column 2 and
            // narrowed by the same 370 pixels used in matrixGridSizeChanged.
            BM1.Visibility = Visibility.Visible;
            BM2.Visibility = Visibility.Visible;
            tabCtrl.Width = matrixGrid.ActualWidth - 370;
            Grid.SetColumn(tabCtrl, 2);
            Grid.SetColumnSpan(tabCtrl, 1);
            infoBox.Clear();
            infoBox.FontSize = 11.0;

            _fileName = System.IO.Path.GetFileNameWithoutExtension(fileName);

            // The read is awaited so the UI stays responsive; on success, track 0 side 0 is
            // selected and checked before the first draw.
            bool retVal = await SCPReader.readScpAsync(fileName, infoBox);

            if (retVal)
            {
                selectAndCheck(0, 0);
                drawAllCharts();
            }

            return retVal;
        }

        private void openDirectoryClick(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();

            dialog.Description = "Please select a folder.";
            dialog.UseDescriptionForTitle = true; // This applies to the Vista style dialog only, not the old dialog.

            if ((bool)dialog.ShowDialog(this))
            {
                string directory = dialog.SelectedPath;

                // Sorted list of all files in directory 
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(directory);
                // Only *.raw files count; the subdirectory count is used below to reject a
                // directory whose raw file count equals its subdirectory count.
                System.IO.FileInfo[] rawFiles = d.GetFiles("*.raw");
                System.IO.DirectoryInfo[] dirs = d.GetDirectories();

                if (rawFiles.Length > 0)
                {
                    // the directory contains only directories and not complete
                    if (rawFiles.Length == dirs.Length)
                    {
                        tbFileName.Text = "Sorry no Stream files found in this directory";
                        return;
                    }

                    BM1.Visibility = Visibility.Visible;
                    BM2.Visibility = Visibility.Visible;
                    tabCtrl.Width = matrixGrid.ActualWidth - 370;
                    Grid.SetColumn(tabCtrl, 2);
                    Grid.SetColumnSpan(tabCtrl, 1);
                    infoBox.Clear();
                    infoBox.FontSize = 11.0;
                    string avalidFile = rawFiles[0].Name;
                    string dir = rawFiles[0].DirectoryName;
                    // Per-track files are named root, two-digit track, a dot, the side and ".raw",
                    // so the last 8 characters are that suffix: "disk05.1.raw" gives the root
                    // "disk".
                    string root = avalidFile.Remove(avalidFile.Length - 8, 8); // remove the 'side d.raw'
                    tbFileName.Text = directory;

                    _fileName = d.Name;

                    // The disk is reset only after the directory passes the checks;
                    // readAllTracksAsync is async void, so this handler returns while tracks are
                    // still loading.
                    Global.resetDisk();

                    // read file async
                    if (_readKFAsync)
                        readAllTracksAsync(dir, root);
                    else
                        readAllTracksTasks(dir, root);
               }
                else
                    tbFileName.Text = "Sorry no Stream files found in this directory";
            }
        }

        public void readAllTracksTasks(string path, string root)
        {
            // One task per track and side, 84 times 2, stored at t + s * 84, so track 5 side 1
            // lands at index 89.
            Task<bool>[] fluxTasks = new Task<bool>[168];

            // send all file loading
            for (int t = 0; t < 84; t++)
            {
                for (int s = 0; s < 2; s++)
                {
                    string file = string.Format("{0}\\{1}{2:D2}.{3}.raw", path, root, t, s);
                    fluxTasks[t + s * 84] = ProcessStream.readStreamTrackAsync(file, t, s);
                }
            }

            // WaitAll blocks the UI thread until every read finishes; task results are not
            // examined, and the loop below checks whether fluxData was filled instead.
            Task.WaitAll(fluxTasks);

            ButtonMatrix.clearButtons();
            // now upate buttions
            for (int s = 0; s < 2; s++)
            {
                for (int t = 0; t < 84; t++)
                {
                    if (Global.Disk[t, s].fluxData != null)
                    {
                        // Each loaded track gets its revolution 1 histogram, and its button colour
                        // is set from it.
                        Global.computeHisto(t, s, 1, infoBox);
                        ButtonMatrix.setButtonBG(t, s);
                    }
                }
            }

            // reset file informtation
            selectAndCheck(0, 0);

            Track = Side = 0;
            Rev = 1;
            infoBox.Clear();
            infoBox.FontSize = 11.0;
            drawAllCharts();
        }

        /// <summary>
        /// Reads all the track stream files of the directory one after the other
        /// </summary>
        /// <param name="path"></param>
        /// <param name="root"></param>
        public async void readAllTracksAsync(string path, string root)
        {
            // FastDraw stays on while tracks load and is switched off before the final
            // drawAllCharts.
            _fluxDrawing.FastDraw = true;
            infoBox.Clear();
            infoBox.FontSize = 11.0;

            // first read all data
            ButtonMatrix.clearButtons();

            // Files are awaited one at a time, side 0 tracks 0 to 83 and then side 1, so the
            // buttons change colour as each read completes.
            for (int s = 0; s < 2; s++)
            {
                for (int t = 0; t < 84; t++)
                {
                    string file = string.Format("{0}\\{1}{2:D2}.{3}.raw", path, root, t, s);
                   
                    bool valid = await ProcessStream.readStreamTrackAsync(file, t, s);

                    // if the file was sucessfully loaded compute the histogram
                    // and change the button backround
                    if (valid)
                    {
                        Global.computeHisto(t, s, 1, infoBox);
                        ButtonMatrix.setButtonBG(t, s);
                    }
                }
            }

            _fluxDrawing.FastDraw = false; 


            // reset file informtation
            Track = Side = 0;
            Rev = 1;
            // The button for track 0 side 0 is selected only if that track loaded, but
            // drawAllCharts runs either way.
            if (Global.Disk[Track, Side].fluxData != null)
                ButtonMatrix.selectButton(Track, Side);
            drawAllCharts();
        }

        private void keyDown(object sender, KeyEventArgs e)
        {
            // Every key is marked handled, including those ignored below, and navigation works
            // only while the button grids are shown.
            e.Handled = true;
            if (BM1.Visibility != Visibility.Visible)
                return;

            int t = Track;
            int s = Side;

            if (e.Key == Key.Left)
            {
                // Left and Right step through tracks 0 to 83 and wrap onto the other side: Left
                // from track 0 goes to track 83 of the other side, and Right from 83 goes to track
                // 0 of the other side.
                if (t > 0)
                    t -= 1;
                else
                {
                    t = 83;
                    if (s > 0)
                        s--;
                    else
                        s = 1;
                }
            }
            else if (e.Key == Key.Right)
            {
                if (t < 83)
                    t += 1;
                else
                {
                    t = 0;
                    if (s < 1)
                        s++;
                    else
                        s = 0;
                }
            }
            else if (e.Key == Key.Down)
            {
                // Up and Down move by 10 tracks, one row of a 10-column layout whose last row
                // holds 80 to 83; Down from 74 to 79 goes to t - 70 on the other side (76 becomes
                // 6), and from 80 to 83 to t - 80 (82 becomes 2).
                if (t < 80)
                {
                    if (t > 73)
                    {
                        t -= 70;
                        s = (s + 1) % 2;
                    }
                    else
                        t += 10;
                }
                else
                {
                    t -= 80;
                    s = (s + 1) % 2;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (t >= 10)
                    t -= 10;
                else
                {
                    // Up from 0 to 3 goes to t + 80 (2 becomes 82) and from 4 to 9 to t + 70 (6
                    // becomes 76), both on the other side.
                    if (t < 4)
                        t += 80;
                    else
                        t += 70;
                    s = (s + 1) % 2;
                }
            }
            else
                return;

            // Cannot go on a non existing track
            if (Global.Disk[t, s].fluxData == null)
                return;

            // refresh button matrix
            Track = t;
            // The static selection is updated before drawAllCharts reads it, then the old button
            // is deselected and the new one selected with a protection check.
            Side = s;
            ButtonMatrix.deselectButton();

            drawAllCharts();

            selectAndCheck(t, s);
        }

        private void clockGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _clockDrawing.drawClock(-1, -1, -1);
        }

        private void dataGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            _dataDrawing.drawTrackData(-1, -1, -1);
        }

        private void sectGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void dataMouseLBD(object sender, MouseButtonEventArgs e)
        {
            // double click in a fater way for sector Buffer
            if (e.ClickCount > 1)
            {
                // The double-click position becomes a world X, scaled by 1,000,000 to compare with
                // sector startTime and endTime; a world X of 0.0125 gives 12500.
                Point worldPoint = e.GetPosition(_dataDrawing.Chart.GraphicCanvas);
                int t = (int)(_dataDrawing.Chart.WorldPoint(worldPoint).X * 1000000);

                var track = Global.Disk[Track, Side];
                // The first sector whose start and end strictly enclose the click is used; a click
                // on a boundary or between sectors opens nothing.
                for (byte s = 0; s < track.trackContent.sectors.Count; s++)
                {
                    if (track.trackContent.sectors[s].startTime < t && track.trackContent.sectors[s].endTime > t)
                    {
                        byte number = track.trackContent.sectors[s].addr.number;
                        // Content is looked up by both sector number and start time, so sectors
                        // that share a number on one track are told apart; a null result ends the
                        // handler.
                        var sect = WD1772Package.FDC.findSectorContent(Track, Side, number, track.trackContent.sectors[s].startTime);
                        if (sect == null)
                            return;

                        TrackBuffer data = sect.data;
                        // A dataBlock.crc of zero reports "crc OK", and a non-null fuzzyMask adds
                        // the fuzzy-bits note.
                        string str = string.Format("Sector {0} with {1} bytes {2} {3}\n", 
                            number, sect.dataBlock.byteCount, sect.dataBlock.crc == 0 ? "crc OK" : "Bad crc",
                            sect.fuzzyMask != null ? "Has fuzzy bits" : "");

                        // A new sector window replaces any open one, the same close-then-create
                        // pattern the track and disk windows use.
                        if (_sectorWindowIsOpen)
                            _sectorWindow.Close();
                        _sectorWindow = new BufferWindow();
                        _sectorWindow.drawBuffer(data, str);
                        _sectorWindow.Closed += sectorWindowClosed;
                        _sectorWindowIsOpen = true;
                        _sectorWindow.Show();
                        break;
                    }
                }
            }
        }

        private void mainWinClosing(object sender, CancelEventArgs e)
        {
            // close all secondary windows
            if (_trackWindowIsOpen)
                _trackWindow.Close();

            // The flags guard each Close, so a window the user already closed is not closed again.
            if (_diskWindowIsOpen)
                _diskWindow.Close();

            if (_sectorWindowIsOpen)
                _sectorWindow.Close();
        }

        private void trackWindowClosed(object sender, EventArgs e)
        {
            _trackWindowIsOpen = false;
        }

        private void btTrackWindowClick(object sender, RoutedEventArgs e)
        {
           // Nothing opens until the current track has trackContent.
           if (Global.Disk[Track, Side].trackContent == null)
                return;

            if (_trackWindowIsOpen)
                _trackWindow.Close();

            _trackWindow = new BufferWindow();
            // The track buffer is drawn for the current revolution, and Closed is hooked before
            // Show so the flag clears whenever the user closes the window.
            _trackWindow.drawTrackBuffer(Track, Side, Rev);
            _trackWindow.Closed += trackWindowClosed;
            _trackWindowIsOpen = true;
            _trackWindow.Show();
        }

        private void sectorWindowClosed(object sender, EventArgs e)
        {
            _sectorWindowIsOpen = false;
        }

        private void btSectorWindowClick(object sender, EventArgs e)
        {
            if (Global.Disk[Track, Side].trackContent == null)
                return;

            if (_sectorWindowIsOpen)
                _sectorWindow.Close();

            _sectorWindow = new BufferWindow();
            _sectorWindow.drawSectorBuffer(Track, Side, Rev);
            _sectorWindow.Closed += sectorWindowClosed;
            _sectorWindowIsOpen = true;
            _sectorWindow.Show();
        }

        private void btDiskLayoutClick(object sender, RoutedEventArgs e)
        {
            // Disk views need a multi-track image, and the button grids are visible only after one
            // loads; a single .raw load keeps them hidden.
            if (BM1.Visibility ==  Visibility.Hidden)
                return;

            if (_diskWindowIsOpen)
                _diskWindow.Close();

            string winTitle = string.Format("{0}", _fileName);
            _diskWindow = new DiskWindow();
            _diskWindow.drawDiskLayout(winTitle);
            _diskWindow.Closed += diskWindowClosed;
            _diskWindowIsOpen = true;
            _diskWindow.Show();
        }

        private void diskWindowClosed(object sender, EventArgs e)
        {
            _diskWindowIsOpen = false;
        }

        private async void btProtectionClick(object sender, RoutedEventArgs e)
        {
            await checkProtectionAsync();
        }

        async Task checkProtectionAsync()
        {
            // check tracks 
            for (int s = 0; s < 2; s++)
                for (int t = 0; t < 84; t++)
                {
                    // Tracks are handled one at a time, side 0 then side 1, and each decode is
                    // awaited before that track's protection check and button update.
                    await DiskWindow.decodeAndReadAsync(t, s, 1); // decode the whole rev 1

                    // check the protections 
                    Protections.checkProtection(t, s, infoBox);

                    ButtonMatrix.setButtonBG(t, s); // as function of rev 1 exact data

                }
        }

        private void btDiskDataClick(object sender, RoutedEventArgs e)
        {
            if (BM1.Visibility == Visibility.Hidden)
                return;

            if (_diskWindowIsOpen)
               _diskWindow.Close();

            string winTitle = string.Format("{0}", _fileName);
            _diskWindow = new DiskWindow();
            _diskWindow.drawDiskData(winTitle);
            _diskWindow.Closed += diskWindowClosed;
            _diskWindowIsOpen = true;
            _diskWindow.Show();
        }

        void selectAndCheck(int track, int side)
        {
            // Selects a button and runs the protection check for that track and side; loads and
            // keyboard moves call it.
            ButtonMatrix.selectButton(track, side);
            Protections.checkProtection(track, side, infoBox);
        }

        private async void btWriteDiskClick(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Pasti file|*.stx|All Files|*.*";

            bool? result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                // The full protection pass over every track is awaited before
                // Global.DataIncomplete is tested and the file is written.
                await checkProtectionAsync();
                tbFileName.Text = saveFileDialog.FileName; 

                if (Global.DataIncomplete)
                {
                    // No is the default button, so pressing Enter cancels the write.
                    MessageBoxResult msg = MessageBox.Show(
                    "The image does not contains enough data\n"
                    + "You should have imaged more revolutions\n"
                    + "Do you still want to proceed?",
                    "Incomplete Image Data",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);

                    if (msg == System.Windows.MessageBoxResult.No)
                        return;
                }

                PastiWriter pastiWriter = new PastiWriter(null);
                // The Pasti file goes to the chosen path, with the cbForceDS state passed as the
                // second argument.
                pastiWriter.writePasti(saveFileDialog.FileName, cbForceDS.IsChecked.Value);
            }
        }

        MessageBoxResult ask(string caption, string messageBoxText)
        {
            // Asks a Yes/No/Cancel question with Cancel as the default and returns the button
            // chosen.
            MessageBoxButton button = MessageBoxButton.YesNoCancel;
            MessageBoxImage icon = MessageBoxImage.Question;
            MessageBoxResult defaultButton = MessageBoxResult.Cancel;

            MessageBoxResult result = MessageBox.Show(messageBoxText, caption, button, icon, defaultButton);

            return result;
        }

        private void cbRecoverClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
