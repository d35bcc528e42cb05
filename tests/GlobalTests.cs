using System.Collections.Generic;
using System.Linq;
using GlobalPackage;
using KFReaderPackage;
using Xunit;

namespace Aufit.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void DecodeGivesTheCellsOfEachFluxAndTheRevolutionsBoundTheirSlices()
        {
            int[] pattern = { StreamFile.Samples(4), StreamFile.Samples(6), StreamFile.Samples(8) };
            // Fluxes of 4, 6 and 8 give 2, 3 and 4 cells of a clock near 2000. Two revolutions
            // give 6000 fluxes.
            int[] rev = Enumerable.Range(0, 3000).Select(i => pattern[i % 3]).ToArray();
            string path = StreamFile.Revolutions(30, rev, rev);

            Global.resetDisk();
            Assert.True(ProcessStream.readStreamTrack(path, 10, 0));
            Global.mfmDecode(10, 0);

            DecodeData dd = Global.Disk[10, 0].decodeData;
            // The DPLL locks on within the first fluxes.
            for (int i = 10; i < 6001; i++)
            {
                Assert.Equal(2 + i % 3, dd.fluxInWindow[i]);
                Assert.InRange(dd.clockPeriod[i], 1950, 2050);
            }
            Assert.InRange(dd.minClockPeriod, 1900, 2000);
            Assert.InRange(dd.maxClockPeriod, 2000, 2100);

            // Revolution r covers fluxes 3000 × (r − 1) up to 3000 × r, and revolution 0 spans
            // both.
            Assert.Equal(new[] { 0, 3000, 0 }, new[] { 1, 2, 0 }.Select(r => Global.firstIndex(10, 0, r)));
            Assert.Equal(new[] { 3000, 6000, 6000 }, new[] { 1, 2, 0 }.Select(r => Global.lastIndex(10, 0, r)));
            // 30 is the before value passed to Revolutions.
            Assert.Equal(new[] { 30, 30, 30 }, new[] { 1, 2, 0 }.Select(r => Global.indexTimePosition(10, 0, r)));
        }

        [Fact]
        public void CorrectedTimingsSpan200MsARevolutionOnASlowDrive()
        {
            int before;
            // The factor 1.01 makes every flux 1% long, so a revolution lasts about 202 ms until
            // corrected.
            int[] rev = StreamFile.Fluxes(StreamFile.Track(0, new[] { 1, 2, 3 }), out before, 1.01);
            string path = StreamFile.Revolutions(before, rev, rev);

            Global.resetDisk();
            Assert.True(ProcessStream.readStreamTrack(path, 0, 0));

            foreach (int r in new[] { 1, 0 })
            {
                long sum = -Global.CorrectedSampleToTiming(before, 0, 0, r);
                for (int i = Global.firstIndex(0, 0, r); i < Global.lastIndex(0, 0, r); i++)
                    sum += Global.CorrectedSampleToTiming(Global.Disk[0, 0].fluxData.fluxValue[i], 0, 0, r);
                sum += Global.CorrectedSampleToTiming(before, 0, 0, r);
                // Revolution 0 spans both revolutions, hence 2 × 200 000 000 ± 20 000.
                Assert.InRange(sum, 200000000L * (r == 0 ? 2 : 1) - 20000, 200000000L * (r == 0 ? 2 : 1) + 20000);
            }
            // Uncorrected, the revolution lasts about 202 ms.
            Assert.InRange(Global.sampleToTiming(Global.Disk[0, 0].revData[0].revolutionTime), 201500000, 202500000);
        }

        [Fact]
        public void HistogramCountsTheFluxesOfTheRevolution()
        {
            int[] rev = { 100, 150, 100, 200 };
            string path = StreamFile.Revolutions(0, rev, new[] { 100, 100 });

            Global.resetDisk();
            Assert.True(ProcessStream.readStreamTrack(path, 1, 1));

            Assert.Equal(1.5, Global.computeHistogram(1, 1, 1), 6);
            HistoData h = Global.Disk[1, 1].histoData;
            Assert.True(h.hasData);
            // Revolution 1 holds 100 twice, 150 once and 200 once.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { h.histogram[100], h.histogram[150], h.histogram[200] });
            Assert.Equal(0, Global.computeHistogram(1, 1, 2));

            // Track 2 has no flux data, so the result is 0 and no histogram is made.
            Assert.Equal(0, Global.computeHistogram(2, 1, 1));
            Assert.Null(Global.Disk[2, 1].histoData.histogram);
        }
    }
}
