using System;
using System.Collections.Generic;
using System.Windows.Controls;
using WD1772Package;

namespace GlobalPackage
{
    public struct HistoData                 // Holds histogram data
    {
        public int[] histogram;             // Histogram data
        public double entropy;              // Entropy on above histogram data
        public bool hasData;                // Set if Histogram is valid
    }

    /// <summary>
    /// Per-revolution timing and its slice of the track's flux array.
    /// </summary>
    public struct RevData
    {
        public int revolutionTime;
        public int indexTimePosition;
        public int fluxIndex;
        public int fluxCount;
    }

    /// <summary>
    /// Flux timings of a whole track, in sample clocks, every revolution one after the other.
    /// </summary>
    public class FluxData
    {
        public int[] fluxValue;
        public int fluxCount;
        public int fluxMin;
        public int fluxMax;
    }

    /// <summary>
    /// What the DPLL made of each flux of the track: the bit cells up to the transition and the
    /// clock period (ns) it ran at then.
    /// </summary>
    public class DecodeData
    {
        public int[] fluxInWindow;
        public int[] clockPeriod;
        public int minClockPeriod;
        public int maxClockPeriod;
    }

    /// <summary>
    /// The disk store shared by the readers, the decoder and the views. Revolution numbers follow
    /// MainWindow.Rev: rev r >= 1 is revData[r - 1], rev 0 is all revolutions together.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// One revolution at 300 rpm, in ns: the length the corrected timings are scaled to.
        /// </summary>
        public const int RevolutionTime = 200000000;

        public class DiskTrack
        {
            public FluxData fluxData;
            public RevData[] revData;
            public HistoData histoData;
            public DecodeData decodeData;
            public TrackContent trackContent;
            public AddrContent addrContent;
            public List<SectorContent> sectorContents;
        }

        public static DiskTrack[,] Disk = newDisk();

        /// <summary>
        /// KryoFlux default sample clock; each reader sets the clock of what it read.
        /// </summary>
        public static double SampleClock = ((18432000.0 * 73) / 14) / 4;

        /// <summary>
        /// Set when a sector's data can not be told sound for want of revolutions.
        /// </summary>
        public static bool DataIncomplete;

        private static DiskTrack[,] newDisk()
        {
            DiskTrack[,] disk = new DiskTrack[84, 2];
            for (int t = 0; t < 84; t++)
                for (int s = 0; s < 2; s++)
                    disk[t, s] = new DiskTrack();
            return disk;
        }

        public static void resetDisk()
        {
            Disk = newDisk();
            DataIncomplete = false;
        }

        public static int sampleToTiming(int samples)
        {
            return (int)Math.Round(samples * 1000000000.0 / SampleClock);
        }

        /// <summary>
        /// Sample clocks to ns, scaled so that one revolution spans RevolutionTime whatever the
        /// speed of the drive; rev 0 scales with all revolutions together.
        /// </summary>
        public static int CorrectedSampleToTiming(int samples, int track, int side, int rev)
        {
            RevData[] revs = Disk[track, side].revData;
            long revSamples = 0;
            int revCount = 1;
            if (rev > 0)
                revSamples = revs[rev - 1].revolutionTime;
            else
            {
                foreach (RevData r in revs)
                    revSamples += r.revolutionTime;
                revCount = revs.Length;
            }
            if (revSamples <= 0)
                return sampleToTiming(samples);
            return (int)Math.Round((double)samples * RevolutionTime * revCount / revSamples);
        }

        public static int firstIndex(int track, int side, int rev)
        {
            return Disk[track, side].revData[rev > 0 ? rev - 1 : 0].fluxIndex;
        }

        public static int lastIndex(int track, int side, int rev)
        {
            RevData[] revs = Disk[track, side].revData;
            RevData last = revs[rev > 0 ? rev - 1 : revs.Length - 1];
            return last.fluxIndex + last.fluxCount;
        }

        public static int indexTimePosition(int track, int side, int rev)
        {
            return Disk[track, side].revData[rev > 0 ? rev - 1 : 0].indexTimePosition;
        }

        public static double computeHisto(int track, int side, int rev, TextBox infoBox)
        {
            return computeHistogram(track, side, rev);
        }

        /// <summary>
        /// computeHisto without the info box, which no WPF-free caller has. histogram[v] counts
        /// the fluxes of the revolution that last v sample clocks; the entropy (bits) is low for a
        /// clean track, whose fluxes fall in three narrow peaks.
        /// </summary>
        public static double computeHistogram(int track, int side, int rev)
        {
            DiskTrack dt = Disk[track, side];
            dt.histoData = new HistoData();
            if (dt.fluxData == null)
                return 0;

            int first = firstIndex(track, side, rev);
            int last = lastIndex(track, side, rev);
            int max = 0;
            for (int i = first; i < last; i++)
                max = Math.Max(max, dt.fluxData.fluxValue[i]);
            int[] histogram = new int[max + 1];
            for (int i = first; i < last; i++)
                histogram[dt.fluxData.fluxValue[i]]++;

            double entropy = 0;
            int count = last - first;
            foreach (int n in histogram)
            {
                if (n == 0)
                    continue;
                double p = (double)n / count;
                entropy -= p * Math.Log(p, 2);
            }
            dt.histoData.histogram = histogram;
            dt.histoData.entropy = entropy;
            dt.histoData.hasData = count > 0;
            return entropy;
        }

        /// <summary>
        /// Runs the WD1772 data separator over every flux of the track in order.
        /// </summary>
        public static void mfmDecode(int track, int side)
        {
            FluxData fd = Disk[track, side].fluxData;
            if (fd == null)
                return;

            DecodeData dd = new DecodeData();
            dd.fluxInWindow = new int[fd.fluxCount];
            dd.clockPeriod = new int[fd.fluxCount];
            dd.minClockPeriod = int.MaxValue;
            dd.maxClockPeriod = 0;
            DPLL dpll = new DPLL();
            // Times are taken from the running sum of samples, so rounding does not drift.
            long samples = 0;
            for (int i = 0; i < fd.fluxCount; i++)
            {
                samples += fd.fluxValue[i];
                dd.fluxInWindow[i] = dpll.fluxInWindow(sampleToTiming((int)samples));
                dd.clockPeriod[i] = dpll.ClockPeriod;
                dd.minClockPeriod = Math.Min(dd.minClockPeriod, dd.clockPeriod[i]);
                dd.maxClockPeriod = Math.Max(dd.maxClockPeriod, dd.clockPeriod[i]);
            }
            Disk[track, side].decodeData = dd;
        }

        public static int sectSize(int size)
        {
            return 128 << (size & 3);
        }
    }
}
