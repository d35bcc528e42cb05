/*
 * Builds synthetic revolutions with StreamFile, reads them with ProcessStream, decodes them with
 * Global.mfmDecode and has FDC read every sector, then checks the sector contents and track flags
 * left in Global.Disk. Results are kept in shared Global state, so each test calls
 * Global.resetDisk before loading. Load runs the whole chain for ready-made byte lists; the last
 * test runs it by hand because it edits the flux list after conversion. Sector looks a sector up
 * by its place on the track.
 */
using System.Collections.Generic;
using System.Linq;
using GlobalPackage;
using KFReaderPackage;
using WD1772Package;
using Xunit;

namespace Aufit.Tests
{
    public class FDCTests
    {
        /// <summary>
        /// Index in a track of StreamFile.Track of data byte j of the sector at place k.
        /// </summary>
        internal static int DataByte(int k, int j)
        {
            // k is the zero-based place: DataByte(7, 10) = 60 + 4298 + 60 + 10 = 4428, a data byte
            // of the sector that Sector(…, 8) returns.
            return 60 + k * 614 + 60 + j;
        }

        /// <summary>
        /// Reads the revolutions as a stream file, decodes them and reads revolution 1.
        /// </summary>
        internal static void Load(int track, int side, params List<int>[] revolutions)
        {
            // Each Fluxes call overwrites before, so Revolutions gets the value from the last
            // revolution.
            int before = 0;
            int[][] fluxes = new int[revolutions.Length][];
            for (int r = 0; r < revolutions.Length; r++)
                fluxes[r] = StreamFile.Fluxes(revolutions[r], out before);
            Assert.True(ProcessStream.readStreamTrack(StreamFile.Revolutions(before, fluxes), track, side));
            Global.mfmDecode(track, side);
            FDC.fdcAllRead(track, side, 1);
        }

        internal static SectorContent Sector(int track, int side, int place)
        {
            TrackContent tc = Global.Disk[track, side].trackContent;
            // ids is zero-based, while tc.sectors has one more entry than there are sectors (10
            // for 9), so place indexes it directly.
            return FDC.findSectorContent(track, side, Global.Disk[track, side].addrContent.ids[place - 1].number,
                tc.sectors[place].startTime);
        }

        [Fact]
        public void StandardTrackGivesEverySectorSound()
        {
            int[] numbers = Enumerable.Range(1, 9).ToArray();
            Global.resetDisk();
            // Two identical revolutions, so no data byte can differ between reads.
            Load(5, 1, StreamFile.Track(5, numbers), StreamFile.Track(5, numbers));

            TrackContent tc = Global.Disk[5, 1].trackContent;
            Assert.Equal(10, tc.sectors.Count);
            Assert.Equal(numbers, Global.Disk[5, 1].addrContent.ids.Select(id => (int)id.number));
            for (int n = 1; n <= 9; n++)
            {
                SectorContent sc = Sector(5, 1, n);
                Assert.Equal(5, sc.id.track);
                Assert.Equal(StreamFile.SectorData(n), sc.data.Bytes.Select(b => b.dataByte));
                Assert.Equal(0, sc.idBlock.crc);
                Assert.Equal(0, sc.dataBlock.crc);
                Assert.Null(sc.fuzzyMask);
                Assert.True(sc.sectHasData);
                Assert.False(sc.sectorBadSync || sc.sectorBadDataInGap || sc.sectorOverClocked || sc.sectorUnderClocked);
            }
            SectorInfo first = tc.sectors[1];
            Assert.Equal(new[] { 10, 34, 518, 52 }, first.phases.Select(p => p.byteCount));
            // The first sector's phases are expected to start at byte 72, give or take two bytes.
            Assert.InRange(first.phases[0].startBit, 72 * 8 - 16, 72 * 8 + 16);
            Assert.InRange(first.startTime, 72 * 32000 - 500000, 72 * 32000 + 500000);
            Assert.True(tc.sectorInSeq && tc.sectorValidNumber && tc.sectorUnique && tc.sectorStandard && tc.sectorStandardSize);
            Assert.False(tc.shortTrack || tc.longTrack || tc.incompleteTrack || tc.dataOverIdx || tc.idOverIdx || tc.dataBeyondIdx);
            Assert.Equal(0, tc.NFA);
            Assert.InRange(tc.byteCount, 6240, 6260);
            Assert.False(Global.DataIncomplete);
        }

        [Fact]
        public void RepeatedBadAndFuzzySectorsAreFlagged()
        {
            // Number 5 appears twice, at places 5 and 6, so the IDs are neither unique nor
            // standard.
            int[] numbers = { 1, 2, 3, 4, 5, 5, 6, 7, 8 };
            List<int> rev1 = StreamFile.Track(0, numbers);
            // The bit is flipped before rev2 is copied, so both revolutions carry the same bad
            // byte: the CRC of place 8 stays bad and no fuzzy mask is made for it.
            rev1[DataByte(7, 10)] ^= 0x01;
            List<int> rev2 = new List<int>(rev1);
            // Only rev2 differs, at byte 100 of place 3, so its mask holds 0x24 at index 100 and
            // zero elsewhere, and the sector still gets a good CRC.
            rev2[DataByte(2, 100)] ^= 0x24;
            Global.resetDisk();
            Load(0, 0, rev1, rev2);

            TrackContent tc = Global.Disk[0, 0].trackContent;
            Assert.False(tc.sectorUnique);
            Assert.False(tc.sectorStandard);
            Assert.NotSame(Sector(0, 0, 5), Sector(0, 0, 6));
            Assert.Equal(5, Sector(0, 0, 6).id.number);

            Assert.NotEqual(0, Sector(0, 0, 8).dataBlock.crc);
            Assert.Equal(0, Sector(0, 0, 3).dataBlock.crc);

            byte[] mask = Sector(0, 0, 3).fuzzyMask.Bytes.Select(b => b.dataByte).ToArray();
            Assert.Equal(512, mask.Length);
            Assert.Equal(0x24, mask[100]);
            Assert.Equal(0x24, mask.Sum(b => (int)b));
            Assert.Null(Sector(0, 0, 8).fuzzyMask);
            Assert.False(Global.DataIncomplete);
        }

        [Fact]
        public void BadCrcOnASingleRevolutionLeavesTheDataIncomplete()
        {
            // With one revolution there is no other read to recover the bad sector, which sets
            // DataIncomplete.
            List<int> rev = StreamFile.Track(0, new[] { 1, 2 });
            rev[DataByte(1, 0)] ^= 0x80;
            Global.resetDisk();
            Load(0, 0, rev);

            Assert.NotEqual(0, Sector(0, 0, 2).dataBlock.crc);
            Assert.True(Global.DataIncomplete);
        }

        [Fact]
        public void LateDataMarkLongTrackAndNoFluxAreaAreFlagged()
        {
            List<int> rev = StreamFile.Track(0, new[] { 1, 2 });
            // Sector 2's data mark comes 57 bytes after its ID CRC: past the 43 the WD1772 waits.
            rev.InsertRange(60 + 614 + 22, Enumerable.Repeat(0x4E, 20));
            // Extra gap bytes at the end make the track long.
            rev.AddRange(Enumerable.Repeat(0x4E, 200));
            int before;
            List<int> fluxes = StreamFile.Fluxes(rev, out before).ToList();
            // A single long flux of 1000 samples near the end is expected to be counted as the no
            // flux area, NFA between 25 and 35.
            fluxes.Insert(fluxes.Count - 100, StreamFile.Samples(1000));
            Global.resetDisk();
            Assert.True(ProcessStream.readStreamTrack(StreamFile.Revolutions(before, fluxes.ToArray()), 0, 0));
            Global.mfmDecode(0, 0);
            FDC.fdcAllRead(0, 0, 1);

            TrackContent tc = Global.Disk[0, 0].trackContent;
            Assert.NotNull(Sector(0, 0, 1));
            Assert.Null(Sector(0, 0, 2));
            // The data phase of the sector at place 2 is read as zero bytes because its data mark
            // is too late.
            Assert.Equal(0, tc.sectors[2].phases[2].byteCount);
            Assert.True(tc.incompleteTrack);
            Assert.True(tc.longTrack);
            Assert.InRange(tc.NFA, 25, 35);
        }
    }
}
