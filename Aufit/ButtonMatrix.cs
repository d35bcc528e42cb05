using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GlobalPackage;
using WD1772Package;

namespace Aufit
{
    /// <summary>
    /// The track buttons of the two matrix canvases (BM1 side 0, BM2 side 1), coloured by the state
    /// of each track. Until drawButtons ran there is no button and every call does nothing, as in
    /// the batch run.
    /// </summary>
    static class ButtonMatrix
    {
        private const int trackCount = 84;
        // Ten tracks a row, as the arrow keys walk them; 10 x 18 pixels fit the 185-pixel column.
        private const int buttonsPerRow = 10;
        private const double pitch = 18;
        private const double buttonSize = 17;
        private const double leftMargin = 2;

        private static Button[,] _buttons = null;
        private static Button _selected = null;

        // Track states, worst first as setButtonBG tests them.
        private static readonly Brush fuzzyBrush = Brushes.Orange;
        private static readonly Brush badCrcBrush = Brushes.Red;
        private static readonly Brush protectionBrush = Brushes.Violet;
        private static readonly Brush cleanBrush = Brushes.LightGreen;
        private static readonly Brush noisyBrush = Brushes.Yellow;
        private static readonly Brush veryNoisyBrush = Brushes.Tan;
        private static readonly Brush hasDataBrush = Brushes.LightBlue;

        /// <summary>
        /// matrix 1 is side 0 and matrix 2 is side 1.
        /// </summary>
        public static void drawButtons(Canvas canvas, int matrix, RoutedEventHandler click)
        {
            if (_buttons == null)
                _buttons = new Button[trackCount, 2];

            int side = matrix - 1;
            for (int t = 0; t < trackCount; t++)
            {
                Button button = new Button();
                button.Content = t.ToString();
                button.Width = buttonSize;
                button.Height = buttonSize;
                button.Padding = new Thickness(0);
                button.FontSize = 9;
                // The tag gives buttonClicked the track and side of the button.
                button.Tag = t + side * trackCount;
                button.Click += click;
                Canvas.SetLeft(button, leftMargin + (t % buttonsPerRow) * pitch);
                Canvas.SetTop(button, leftMargin + (t / buttonsPerRow) * pitch);
                canvas.Children.Add(button);
                _buttons[t, side] = button;
            }
        }

        /// <summary>
        /// Makes the button's track the current one; a track without flux data is skipped.
        /// </summary>
        public static bool buttonClicked(Button button)
        {
            int tag = (int)button.Tag;
            int track = tag % trackCount;
            int side = tag / trackCount;

            if (Global.Disk[track, side].fluxData == null)
                return false;

            MainWindow.Track = track;
            MainWindow.Side = side;
            selectButton(track, side);
            return true;
        }

        /// <summary>
        /// Colours the button from what is known of the track: decoded sectors first, then the
        /// histogram, then the bare presence of flux data.
        /// </summary>
        public static void setButtonBG(int track, int side)
        {
            if (_buttons == null)
                return;

            Button button = _buttons[track, side];
            // The readers call this from worker threads too; the button belongs to its own.
            if (!button.Dispatcher.CheckAccess())
            {
                // BeginInvoke, not Invoke: the UI thread may be waiting for this very worker.
                button.Dispatcher.BeginInvoke(new Action(() => setButtonBG(track, side)));
                return;
            }

            Global.DiskTrack dt = Global.Disk[track, side];
            if (dt.fluxData == null)
            {
                button.ClearValue(Control.BackgroundProperty);
                return;
            }

            if (dt.trackContent != null)
            {
                bool badCrc = false;
                bool fuzzy = false;
                foreach (SectorContent sc in dt.sectorContents)
                {
                    if (sc.dataBlock.crc != 0)
                        badCrc = true;
                    if (sc.fuzzyMask != null)
                        fuzzy = true;
                }

                // Fuzzy sectors come first: their CRC is most often bad too, and fuzzy bits say
                // more.
                if (fuzzy)
                {
                    button.Background = fuzzyBrush;
                    return;
                }
                if (badCrc)
                {
                    button.Background = badCrcBrush;
                    return;
                }
                if (dt.trackContent.hasProtection)
                {
                    button.Background = protectionBrush;
                    return;
                }
            }

            if (dt.histoData.hasData)
            {
                // Below 6.5 the fluxes fall in clean peaks; the higher, the noisier the track.
                if (dt.histoData.entropy < 6.5)
                    button.Background = cleanBrush;
                else if (dt.histoData.entropy < 7.5)
                    button.Background = noisyBrush;
                else
                    button.Background = veryNoisyBrush;
                return;
            }

            button.Background = hasDataBrush;
        }

        /// <summary>
        /// Resets every button before a new image is read; the old selection goes with it.
        /// </summary>
        public static void clearButtons()
        {
            if (_buttons == null)
                return;

            deselectButton();
            foreach (Button button in _buttons)
                button.ClearValue(Control.BackgroundProperty);
        }

        /// <summary>
        /// Moves the selection mark, a thick border, to the track's button.
        /// </summary>
        public static void selectButton(int track, int side)
        {
            if (_buttons == null)
                return;

            deselectButton();
            _selected = _buttons[track, side];
            _selected.BorderBrush = Brushes.Black;
            _selected.BorderThickness = new Thickness(2);
        }

        public static void deselectButton()
        {
            if (_selected == null)
                return;

            _selected.ClearValue(Control.BorderBrushProperty);
            _selected.ClearValue(Control.BorderThicknessProperty);
            _selected = null;
        }
    }
}
