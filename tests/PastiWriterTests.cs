using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlobalPackage;
using PastiPackage;
using WD1772Package;
using Xunit;

namespace Aufit.Tests
{
    public class PastiWriterTests
    {
        private static int U16(byte[] f, int pos)
        {
            // Values in the file are little-endian.
            return f[pos] | (f[pos + 1] << 8);
        }

        private static int U32(byte[] f, int pos)
        {
            return U16(f, pos) | (U16(f, pos + 2) << 16);
        }

        /// <summary>
        /// Track 0: standard; track 1: sector 2 with a bad CRC, sector 3 fuzzy.
        /// </summary>
        internal static void LoadTwoTracks()
        {
            int[] numbers = Enumerable.Range(1, 9).ToArray();
            Global.resetDisk();
            FDCTests.Load(0, 0, StreamFile.Track(0, numbers), StreamFile.Track(0, numbers));
            List<int> rev1 = StreamFile.Track(1, numbers);
            // rev2 copies this flip, so sector 2 has a bad CRC (flag 0x08). The flip below is in
            // rev2 only and makes sector 3 fuzzy, with 0x81 at byte 7.
            rev1[FDCTests.DataByte(1, 5)] ^= 0x10;
            List<int> rev2 = new List<int>(rev1);
            rev2[FDCTests.DataByte(2, 7)] ^= 0x81;
            FDCTests.Load(1, 0, rev1, rev2);
        }

        [Fact]
        public void WritesStandardAndProtectedTracksAsDecoded()
        {
            LoadTwoTracks();
            string path = Path.GetTempFileName();
            Assert.True(new PastiWriter(null).writePasti(path, false));
            byte[] f = File.ReadAllBytes(path);

            Assert.Equal("RSY\0", new string(f.Take(4).Select(b => (char)b).ToArray()));
            Assert.Equal(3, U16(f, 4));
            // Only side 0 of tracks 0 and 1 holds data, so there are two records. f[11] is the
            // revision.
            Assert.Equal(2, f[10]);
            Assert.Equal(2, f[11]);

            // Track 0: the sector data alone.
            int pos = 16;
            // 16 + 9 × 512 = 4624.
            Assert.Equal(16 + 9 * 512, U32(f, pos));
            Assert.Equal(9, U16(f, pos + 8));
            Assert.Equal(0, U16(f, pos + 10));
            Assert.Equal(0, f[pos + 14]);
            for (int n = 1; n <= 9; n++)
                Assert.Equal(StreamFile.SectorData(n), f.Skip(pos + 16 + (n - 1) * 512).Take(512));

            // Track 1: descriptors, fuzzy mask, track image and sector data.
            pos += U32(f, pos);
            Assert.Equal(f.Length, pos + U32(f, pos));
            Assert.Equal(512, U32(f, pos + 4));
            Assert.Equal(9, U16(f, pos + 8));
            // 0xC1 = 0x01 | 0x40 | 0x80.
            Assert.Equal(0xC1, U16(f, pos + 10));
            Assert.Equal(1, f[pos + 14]);
            TrackContent tc = Global.Disk[1, 0].trackContent;
            // The track data follows 16 + 9 × 16 descriptor bytes and one 512-byte fuzzy mask.
            int trackData = pos + 16 + 9 * 16 + 512;
            // The first two bytes of the track data are the first sync offset.
            Assert.Equal(tc.byteCount, U16(f, trackData + 2));
            Assert.Equal(tc.buffer.Bytes.Select(b => b.dataByte), f.Skip(trackData + 4).Take(tc.byteCount));
            for (int n = 1; n <= 9; n++)
            {
                int d = pos + 16 + (n - 1) * 16;
                SectorContent sc = FDCTests.Sector(1, 0, n);
                Assert.Equal(tc.sectors[n].phases[0].startBit, U16(f, d + 4));
                // The ID holds track 1, head 0, sector n and size code 2.
                Assert.Equal(new byte[] { 1, 0, (byte)n, 2 }, f.Skip(d + 8).Take(4));
                Assert.Equal(sc.id.crc, (f[d + 12] << 8) | f[d + 13]);
                Assert.Equal(n == 2 ? 0x08 : n == 3 ? 0x80 : 0, f[d + 14]);
                // Sector offsets count from the start of the track data.
                Assert.Equal(sc.data.Bytes.Select(b => b.dataByte), f.Skip(trackData + U32(f, d)).Take(512));
            }
            byte[] mask = f.Skip(pos + 16 + 9 * 16).Take(512).ToArray();
            Assert.Equal(FDCTests.Sector(1, 0, 3).fuzzyMask.Bytes.Select(b => b.dataByte), mask);
            Assert.Equal(0x81, mask[7]);
        }

        [Fact]
        public void ForceDSAddsEmptySideOneRecordsAndAFailedWriteSaysSo()
        {
            LoadTwoTracks();
            string path = Path.GetTempFileName();
            Assert.True(new PastiWriter(null).writePasti(path, true));
            byte[] f = File.ReadAllBytes(path);

            // Each of the two tracks gets an empty side 1 record.
            Assert.Equal(4, f[10]);
            int pos = 16;
            List<int> tracks = new List<int>();
            for (int r = 0; r < 4; r++)
            {
                tracks.Add(f[pos + 14]);
                pos += U32(f, pos);
            }
            Assert.Equal(new[] { 0x00, 0x80, 0x01, 0x81 }, tracks);
            Assert.Equal(f.Length, pos);
            // The empty record after track 0 (16 + 16 + 4608 = 4640) is 16 bytes.
            Assert.Equal(16, U32(f, 16 + 16 + 9 * 512));

            StringWriter log = new StringWriter();
            // path is a file, so no directory can be made under it and the write fails.
            Assert.False(new PastiWriter(log).writePasti(Path.Combine(path, "no", "image.stx"), false));
            Assert.NotEmpty(log.ToString());
        }
    }
}
