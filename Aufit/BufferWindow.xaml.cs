using System;
using System.Text;
using System.Windows;
using GlobalPackage;
using WD1772Package;

namespace Aufit
{
    /// <summary>
    /// Shows decoded bytes as a hex and ASCII dump: a sector, a whole track or all the sectors of
    /// a track.
    /// </summary>
    public partial class BufferWindow : Window
    {
        private const int bytesPerLine = 16;

        public BufferWindow()
        {
            InitializeComponent();
        }

        public void drawBuffer(TrackBuffer data, string title)
        {
            // The caller's title may end with a new line, which a window title can not show.
            Title = title.Trim();
            StringBuilder text = new StringBuilder();
            text.AppendLine(Title);
            dump(text, data);
            tbBuffer.Text = text.ToString();
        }

        /// <summary>
        /// The whole decoded track as the FDC last read it, for the revolution shown.
        /// </summary>
        public void drawTrackBuffer(int track, int side, int rev)
        {
            TrackBuffer buffer = Global.Disk[track, side].trackContent.buffer;
            drawBuffer(buffer, string.Format("Track {0:D2}.{1} Rev {2} - {3} bytes", track, side, rev, buffer.Bytes.Count));
        }

        /// <summary>
        /// The data of every sector in track order, each under a line naming it.
        /// </summary>
        public void drawSectorBuffer(int track, int side, int rev)
        {
            StringBuilder text = new StringBuilder();
            int count = 0;

            // The sectors with a data field, in the order of their IDs.
            foreach (SectorContent sect in Global.Disk[track, side].sectorContents)
            {
                text.AppendLine();
                text.AppendLine(string.Format("Sector {0} with {1} bytes {2} {3}",
                    sect.id.number, sect.dataBlock.byteCount, sect.dataBlock.crc == 0 ? "crc OK" : "Bad crc",
                    sect.fuzzyMask != null ? "Has fuzzy bits" : ""));
                dump(text, sect.data);
                count++;
            }

            Title = string.Format("Track {0:D2}.{1} Rev {2} - {3} sectors", track, side, rev, count);
            tbBuffer.Text = Title + Environment.NewLine + text.ToString();
        }

        /// <summary>
        /// 16 bytes a line: offset, hex values, then the bytes as ASCII with a dot for any byte
        /// that is not printable.
        /// </summary>
        private static void dump(StringBuilder text, TrackBuffer data)
        {
            for (int line = 0; line < data.Bytes.Count; line += bytesPerLine)
            {
                StringBuilder ascii = new StringBuilder(bytesPerLine);
                text.AppendFormat("{0:X4}: ", line);
                for (int i = line; i < line + bytesPerLine; i++)
                {
                    if (i < data.Bytes.Count)
                    {
                        byte b = data.Bytes[i].dataByte;
                        text.AppendFormat("{0:X2} ", b);
                        ascii.Append((b >= 0x20 && b < 0x7F) ? (char)b : '.');
                    }
                    else
                        // Pads a short last line so its ASCII column lines up.
                        text.Append("   ");
                }
                text.Append(' ');
                text.AppendLine(ascii.ToString());
            }
        }
    }
}
