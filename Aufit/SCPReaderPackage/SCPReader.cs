/*
 * SCPReader
 * 
 * This class is able to read a SCP file and return the track data in a structure that can be used
 * for further processing
 *
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using GlobalPackage;
using Aufit;

namespace SCPReaderPackage
{
    /// <summary>
    /// Static reader that turns an SCP image in memory into per-track flux arrays in Global.Disk
    /// and updates the track button matrix as each track is stored.
    /// </summary>
    public class SCPReader
    {
        /// <summary>
        /// Tick rate of the flux counts, copied into Global.SampleClock each time a track is
        /// stored.
        /// </summary>
        private static double _sckValue = 40000000;
        public static double SampleClock { get { return _sckValue; } }
        /// <summary>
        /// Shared by every track decode: reset at the start of readSCPTrack and then narrowed over
        /// that track's intervals, so after decoding they hold the range of the last stored track.
        /// </summary>
        private static int _fluxMin = int.MaxValue;
        private static int _fluxMax = 0;

        /// <summary>
        /// Loads the whole file into memory and decodes it; every path returns on the first pass of
        /// the loop, giving false when the file cannot be opened or decodeScp reports any status
        /// other than stsOK.
        /// </summary>
        public static async Task<bool> readScpAsync(string fileName, TextBox infobox)
        {
            FileStream fromFile;
            byte[] buffer;
            int cnt;
            SCPStatus sts;
            for (; ; )
            {
                // read binary file
                try
                {
                    fromFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: {0}", e.Message);
                    return false;
                }
                // The file is read with one Read call into a buffer of its full length; the assert
                // checks the count only in debug builds.
                buffer = new byte[fromFile.Length];
                cnt = fromFile.Read(buffer, 0, (int)fromFile.Length);
                Debug.Assert(cnt == fromFile.Length);
                fromFile.Close();
                // decode SCP file
                sts = await decodeScp(buffer, infobox);
                if (sts == SCPStatus.stsOK) return true; else return false;
            }
        }
        
        // local functions to of the class

        private static async Task<SCPStatus> decodeScp(byte[] buffer, TextBox infoBox)
        {
            FileHeader fileHeader;
            int pos;
            SCPStatus decode;
            int trackSide;
            int row, column;

            fileHeader = new FileHeader();
            // The header is 16 bytes (3 identifier bytes, 7 single-byte fields, 2 skipped bytes, a
            // 4-byte checksum) followed by 165 four-byte track offsets, so 676 bytes is the
            // smallest buffer accepted.
            if (buffer.Length < 16 + 165 * 4) return SCPStatus.stsInvalidFile;
            pos = 0;
            fileHeader.identifier += readChar(buffer, ref pos).ToString();
            fileHeader.identifier += readChar(buffer, ref pos).ToString();
            fileHeader.identifier += readChar(buffer, ref pos).ToString();
            if (fileHeader.identifier != "SCP") return SCPStatus.stsInvalidFile;
            fileHeader.version = readByte(buffer, ref pos);
            fileHeader.diskType = readByte(buffer, ref pos);
            fileHeader.revCount = readByte(buffer, ref pos);
            fileHeader.firstTrack = readByte(buffer, ref pos);
            fileHeader.lastTrack = readByte(buffer, ref pos);
            fileHeader.imageFlags = readByte(buffer, ref pos);
            fileHeader.bitcellWidth = readByte(buffer, ref pos);
            // These two skips put pos at offset 12, where the checksum starts.
            pos++; // flags
            pos++; // flags
            fileHeader.checksum = readInt32(buffer, ref pos);
            // Buttons are cleared first so that only tracks decoded in this file get marked by
            // setButtonBG below.
            ButtonMatrix.clearButtons();
            fileHeader.TrackHeader = new int[166];
            // Tracks are decoded one after another; an offset of zero means no track at that
            // index, and the first failing track ends the whole decode with its status.
            for (trackSide = 0; trackSide < 165; trackSide++)
            {
                fileHeader.TrackHeader[trackSide] = readInt32(buffer, ref pos);
                if (fileHeader.TrackHeader[trackSide] != 0)
                {
                    decode = await readSCPTrackAsync(buffer, trackSide, fileHeader.TrackHeader[trackSide],
                        fileHeader.revCount);
                    if (decode != SCPStatus.stsOK) return decode;
                    else
                    {
                        // A track index outside the firstTrack..lastTrack range from the header
                        // fails the file with stsFileContent.
                        if (trackSide < fileHeader.firstTrack || trackSide > fileHeader.lastTrack) 
                            return SCPStatus.stsFileContent;
                        // Index 5, for example, gives column 2 and row 1.
                        column = trackSide / 2;
                        row   = trackSide % 2;
                        Global.computeHisto(column, row, 1, infoBox);
                        ButtonMatrix.setButtonBG(column, row);
                    }
                }
            }
            return SCPStatus.stsOK;
        }

        /// <summary>
        /// Task.Run moves the CPU-bound parse off the caller's thread; decodeScp awaits each call
        /// before starting the next.
        /// </summary>
        public static Task<SCPStatus> readSCPTrackAsync(byte[] buffer, int trackSide, int trackHeaderPosition, int revCount)
        {
            return Task.Run(() => readSCPTrack(buffer, trackSide, trackHeaderPosition, revCount));
        }

        /// <summary>
        /// Parses one track block: "TRK", a side byte, then revCount entries of index time, flux
        /// count and flux offset (relative to the block start), then big-endian 16-bit flux words
        /// that are joined across revolutions into one array stored in Global.Disk[column, row].
        /// </summary>
        private static SCPStatus readSCPTrack(byte[] buffer, int trackSide, int trackHeaderPosition, int revCount)
        {
            int column;
            int row;
            int pos;
            int fc;
            int i,j,k;
            int fluxLength;
            int s;
            int t;
            int[] fluxIndex;

            column = trackSide / 2;
            row = trackSide % 2;
            _fluxMin = int.MaxValue;
            _fluxMax = 0;
            TrackInfo trackInfo = new TrackInfo();
            // The TRK header needs 4 bytes plus 12 per revolution; long arithmetic keeps the check
            // from overflowing. At offset 1000 with 5 revolutions, 1064 bytes are required.
            if (revCount < 0 || trackHeaderPosition < 0 ||
                (long)trackHeaderPosition + 4 + 12L * revCount > buffer.Length)
                return SCPStatus.stsInvalidTrack;
            pos = trackHeaderPosition;
            trackInfo.identifier += readChar(buffer, ref pos).ToString();
            trackInfo.identifier += readChar(buffer, ref pos).ToString();
            trackInfo.identifier += readChar(buffer, ref pos).ToString();
            if (trackInfo.identifier != "TRK") return SCPStatus.stsInvalidTrack;
            trackInfo.trackSide = readByte(buffer, ref pos);
            trackInfo.revInfo = new RevInfo[revCount];
            fluxLength = 0;
            for (i = 0; i < revCount; i++)
            {
                trackInfo.revInfo[i] = new RevInfo();
                trackInfo.revInfo[i].indexTime = readInt32(buffer, ref pos);
                trackInfo.revInfo[i].fluxCount = readInt32(buffer, ref pos);
                trackInfo.revInfo[i].fluxOffset = readInt32(buffer, ref pos);
                if (trackInfo.revInfo[i].fluxCount < 0) return SCPStatus.stsFileContent;
                long fluxStart = (long)trackInfo.revInfo[i].fluxOffset + trackHeaderPosition;
                // Each revolution's words (2 bytes each) must lie inside the buffer, and the
                // running total is capped at half the buffer length so fluxLength cannot overflow
                // int.
                if (fluxStart < 0 || fluxStart + 2L * trackInfo.revInfo[i].fluxCount > buffer.Length)
                    return SCPStatus.stsFileContent;
                if ((long)fluxLength + trackInfo.revInfo[i].fluxCount > buffer.Length / 2)
                    return SCPStatus.stsFileContent;
                fluxLength += trackInfo.revInfo[i].fluxCount;
            }

            // Totals under 1000 words are treated as an empty track: stsOK is returned and
            // Global.Disk is left unchanged.
            if (fluxLength < 1000) // nothing to read
                return SCPStatus.stsOK;

            // decoding Flux values
            trackInfo.fluxValues = new int[fluxLength];
            fluxIndex = new int[revCount];
            for (i = 0; i < revCount; i++)
            {
                s = 0;
                t = 0;
                pos = trackInfo.revInfo[i].fluxOffset + trackHeaderPosition;
                // fluxIndex[i] is where revolution i starts in the joined array, using the
                // previous count after zero words were removed: 50000 words with 2 zeros puts
                // revolution 1 at 49998.
                if (i > 0) fluxIndex[i] = fluxIndex[i - 1] + trackInfo.revInfo[i - 1].fluxCount;
                else fluxIndex[i] = 0;
                k = fluxIndex[i];
                for (j = 0; j < trackInfo.revInfo[i].fluxCount; j++)
                {
                    // A zero word adds 65536 to the current slot without advancing k, so words 0
                    // and 0x0010 make one interval of 65552; s sums finished intervals and t
                    // counts zero words.
                    fc = buffer[pos++] << 8;
                    fc += buffer[pos++];
                    if (fc == 0)
                    {
                        trackInfo.fluxValues[k] += 65536;
                        t++;
                    }
                    else
                    {
                        trackInfo.fluxValues[k] += fc;
                        s += trackInfo.fluxValues[k];
                        k++;
                    }
                }
                if (t > 0) trackInfo.revInfo[i].fluxCount = trackInfo.revInfo[i].fluxCount - t;

                // compute index time position
                if (i == 0)
                {
                    // The gap between the index time and the sum of revolution 0's intervals is
                    // added to the first interval, clamped at zero: index time 8000000 with s
                    // 7999900 adds 100; later revolutions reuse this value.
                    trackInfo.revInfo[0].indexTimePosition = trackInfo.revInfo[0].indexTime - s;
                    if (trackInfo.revInfo[0].indexTimePosition < 0) trackInfo.revInfo[0].indexTimePosition = 0;
                    trackInfo.fluxValues[0] += trackInfo.revInfo[0].indexTimePosition;
                }
                else trackInfo.revInfo[i].indexTimePosition = trackInfo.revInfo[0].indexTimePosition;
            }
            // The last revolution ends after the last interval written: the slots the overflow
            // samples did not use are dropped, so the count, min and max below see real intervals.
            Array.Resize(ref trackInfo.fluxValues, fluxIndex[revCount - 1] + trackInfo.revInfo[revCount - 1].fluxCount);

            //************************************************

            // init track revolution
            Aufit.MainWindow.Rev = 1;
            // allocate storage array for the (only) revolution of this track
            Global.Disk[column, row].fluxData = new FluxData();
            // This count covers all revolutions together; revData below tells where each one
            // starts.
            Global.Disk[column, row].fluxData.fluxCount = trackInfo.fluxValues.Count();

            // allocate array to contain the flux data for this track revolution
            Global.Disk[column, row].fluxData.fluxValue = new int[trackInfo.fluxValues.Count()];
            // The assert catches negative intervals only in debug builds; min and max are taken
            // over the whole joined array.
            for (i = 0; i < trackInfo.fluxValues.Count();i++) {
                Debug.Assert(trackInfo.fluxValues[i] > -1, "Invalid negative flux read");
            Global.Disk[column, row].fluxData.fluxValue[i] = trackInfo.fluxValues[i];
                if (trackInfo.fluxValues[i] > _fluxMax) _fluxMax = trackInfo.fluxValues[i]; // just to know
                if (trackInfo.fluxValues[i] < _fluxMin) _fluxMin = trackInfo.fluxValues[i]; // just to know
            }
            Global.SampleClock = SampleClock;
            Global.Disk[column, row].fluxData.fluxMax = _fluxMax;
            Global.Disk[column, row].fluxData.fluxMin = _fluxMin;
            // Each entry records the index time, the interval count after zero words were removed,
            // and the start slot, so a consumer can slice fluxValue per revolution.
            Global.Disk[column, row].revData = new RevData[revCount];
            for (i = 0; i < revCount; i++)
            {
                Global.Disk[column, row].revData[i].revolutionTime = trackInfo.revInfo[i].indexTime;
                Global.Disk[column, row].revData[i].fluxCount = trackInfo.revInfo[i].fluxCount;
                Global.Disk[column, row].revData[i].indexTimePosition = trackInfo.revInfo[i].indexTimePosition;
                Global.Disk[column, row].revData[i].fluxIndex = fluxIndex[i];
            }
            return SCPStatus.stsOK;
        }

        // File read function
        private static int readInt32(byte[] sbuf, ref int pos)
        {
            int res;
                // Little-endian: bytes 10 27 00 00 give 0x2710 = 10000; a top byte of 0x80 or more
                // gives a negative int, which the count and offset checks above reject.
                res = ((sbuf[pos] + (sbuf[pos+1] << 8) + (sbuf[pos+2] << 16) + (sbuf[pos+3] << 24)));
                pos = pos + 4;
                return res;
        }
        private static byte readByte(byte[] sbuf, ref int pos)
        {
                return sbuf[pos++];
        }
        private static char readChar(byte[] sbuf, ref int pos)
        {
                // Each byte maps straight to a char, so the identifier comparisons match the ASCII
                // letters.
                return (char)sbuf[pos++];
        }
    }
}
