using System.Collections.Generic;
using System.Linq;
using GlobalPackage;
using Xunit;

namespace Aufit.Tests
{
    public class ProtectionsTests
    {
        [Fact]
        public void FuzzyBitsProtectAndABadCrcAloneDoesNot()
        {
            PastiWriterTests.LoadTwoTracks();
            // This is the same flip as track 1's sector 2, in both revolutions, with no fuzzy
            // sector.
            List<int> badCrc = StreamFile.Track(2, Enumerable.Range(1, 9).ToArray());
            badCrc[FDCTests.DataByte(1, 5)] ^= 0x10;
            FDCTests.Load(2, 0, badCrc, badCrc);

            Assert.Equal("Track 00.0: 9 sectors, no protection found\n", Protections.protectionReport(0, 0));
            Assert.Equal("Track 01.0: 9 sectors, protected\n    sector 2: bad CRC\n    sector 3: fuzzy bits\n",
                Protections.protectionReport(1, 0));
            Assert.True(Global.Disk[1, 0].trackContent.hasProtection);
            Assert.Equal("Track 02.0: 9 sectors, no protection found\n    sector 2: bad CRC\n",
                Protections.protectionReport(2, 0));
            // Track 3 was never loaded after resetDisk.
            Assert.Equal("Track 03.0: no flux data\n", Protections.protectionReport(3, 0));
        }
    }
}
