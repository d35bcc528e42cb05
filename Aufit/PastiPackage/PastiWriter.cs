/* PastiWriter :
 * writes the tracks of Global.Disk that hold flux data as a Pasti STX image, from what the FDC
 * read of each track found: a plain standard track as its sector data alone, any other with its
 * sector descriptors, fuzzy masks, the track image and the sector data.
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GlobalPackage;
using WD1772Package;

namespace PastiPackage
{
    /// <summary>
    /// Records go out track by track, side 0 before side 1. A track without flux data gives no
    /// record, except the empty side 1 record that forceDS adds.
    /// </summary>
    public class PastiWriter
    {
        private const ushort FLAG_SECTORS = 0x01;
        private const ushort FLAG_IMAGE = 0x40;
        private const ushort FLAG_IMAGE_SYNC = 0x80;
        private const byte FDC_CRC_ERROR = 0x08;
        private const byte FDC_RECORD_NOT_FOUND = 0x10;
        private const byte FDC_DELETED = 0x20;
        private const byte FDC_FUZZY = 0x80;

        /// <summary>
        /// Where the reason of a failed write goes; null to drop it.
        /// </summary>
        private TextWriter _log;

        public PastiWriter(TextWriter log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns true when the file was written. forceDS writes a side 1 record for every track
        /// written, empty where side 1 holds no data.
        /// </summary>
        public bool writePasti(string fileName, bool forceDS)
        {
            try
            {
                List<byte[]> records = new List<byte[]>();
                // 84 tracks × 2 sides gives at most 168 records, so the count still fits the
                // single byte of the header.
                for (int t = 0; t < 84; t++)
                {
                    bool written = false;
                    for (int s = 0; s < 2; s++)
                    {
                        if (Global.Disk[t, s].fluxData != null)
                        {
                            records.Add(trackRecord(t, s));
                            written = true;
                        }
                        else if (s == 1 && forceDS && written)
                        {
                            // This is reached only when side 0 of this track was written and side
                            // 1 holds no flux data. The record is a bare 16-byte descriptor with
                            // no sectors and no flags.
                            MemoryStream empty = new MemoryStream();
                            writeDescriptor(new BinaryWriter(empty), 16, 0, 0, 0, 0, t, s);
                            records.Add(empty.ToArray());
                        }
                    }
                }

                // All records are built in memory first, so an exception while reading a track
                // returns false before the file is created.
                using (BinaryWriter w = new BinaryWriter(File.Create(fileName)))
                {
                    // The header is 4 + 2 + 2 + 2 + 1 + 1 + 4 = 16 bytes, so the first record
                    // starts at offset 16.
                    w.Write(Encoding.ASCII.GetBytes("RSY\0"));
                    w.Write((ushort)3);         // version
                    w.Write((ushort)0);         // tool
                    w.Write((ushort)0);
                    w.Write((byte)records.Count);
                    w.Write((byte)2);           // revision
                    w.Write(0);
                    foreach (byte[] record in records)
                        w.Write(record);
                }
                return true;
            }
            catch (Exception e)
            {
                if (_log != null)
                    _log.WriteLine("Could not write {0}: {1}", fileName, e.Message);
                return false;
            }
        }

        private static byte[] trackRecord(int track, int side)
        {
            Global.DiskTrack dt = Global.Disk[track, side];
            // trackContent and the sector contents below are taken after this read of revolution
            // 1.
            FDC.fdcAllRead(track, side, 1);
            TrackContent tc = dt.trackContent;
            // Entry 0 of sectors is not a sector; the sectors start at index 1.
            List<SectorInfo> infos = tc.sectors.GetRange(1, tc.sectors.Count - 1);
            List<SectorContent> contents = new List<SectorContent>();
            // A track with no sector never counts as standard.
            bool standard = infos.Count > 0 && tc.sectorStandard && tc.sectorStandardSize && !tc.shortTrack &&
                !tc.longTrack && tc.NFA == 0 && !tc.dataOverIdx && !tc.idOverIdx && !tc.dataBeyondIdx;
            for (int i = 0; i < infos.Count; i++)
            {
                SectorContent sc = FDC.findSectorContent(track, side, infos[i].addr.number, infos[i].startTime);
                contents.Add(sc);
                // A single sector that is missing or carries any of these marks turns the whole
                // track into a full record.
                standard &= sc != null && infos[i].valid && sc.dataBlock.crc == 0 && sc.fuzzyMask == null &&
                    !deleted(tc, sc) && !sc.sectorBadSync && !sc.sectorBadDataInGap && !sc.sectorOverClocked &&
                    !sc.sectorUnderClocked;
            }

            MemoryStream record = new MemoryStream();
            BinaryWriter w = new BinaryWriter(record);
            if (standard)
            {
                // Standard sizes are assumed here, so every sector takes 512 bytes. With 9 sectors
                // the record is 16 + 9 × 512 = 4624 bytes.
                writeDescriptor(w, 16 + infos.Count * 512, 0, infos.Count, 0, tc.byteCount, track, side);
                foreach (SectorContent sc in contents)
                    writeData(w, sc.data, 512);
                return record.ToArray();
            }

            // The track data: first sync offset, image size, the image, then each sector's data.
            MemoryStream trackData = new MemoryStream();
            BinaryWriter d = new BinaryWriter(trackData);
            // The first sync offset is 0 when no sync was found.
            d.Write((ushort)(tc.syncs.Count > 0 ? tc.syncs[0].startByte : 0));
            d.Write((ushort)tc.byteCount);
            foreach (Aufit.TrackBuffer.TrackByte tb in tc.buffer.Bytes)
                d.Write(tb.dataByte);
            MemoryStream fuzzy = new MemoryStream();
            BinaryWriter f = new BinaryWriter(fuzzy);
            MemoryStream descriptors = new MemoryStream();
            BinaryWriter s = new BinaryWriter(descriptors);
            for (int i = 0; i < infos.Count; i++)
            {
                IDField id = infos[i].addr;
                SectorContent sc = contents[i];
                // Data and fuzzy mask are both written at the size the ID field declares, padded
                // or cut to it.
                int size = Global.sectSize(id.size);
                byte flags = 0;
                // A bad ID CRC also sets record not found.
                if (!infos[i].valid)
                    flags |= FDC_CRC_ERROR | FDC_RECORD_NOT_FOUND;
                if (sc == null)
                    flags |= FDC_RECORD_NOT_FOUND;
                else
                {
                    if (sc.dataBlock.crc != 0)
                        flags |= FDC_CRC_ERROR;
                    if (deleted(tc, sc))
                        flags |= FDC_DELETED;
                    if (sc.fuzzyMask != null)
                    {
                        flags |= FDC_FUZZY;
                        writeData(f, sc.fuzzyMask, size);
                    }
                }
                // The offset counts from the start of the track data and must be taken before this
                // sector's data is appended. A sector with no content gets 0.
                s.Write(sc == null ? 0 : (int)trackData.Length);
                if (sc != null)
                    writeData(d, sc.data, size);
                s.Write((ushort)infos[i].phases[0].startBit);
                s.Write((ushort)0);             // read time: standard
                s.Write(id.track);
                s.Write(id.head);
                s.Write(id.number);
                s.Write(id.size);
                // The ID CRC is stored high byte first, unlike the little-endian fields
                // BinaryWriter writes.
                s.Write((byte)(id.crc >> 8));
                s.Write((byte)id.crc);
                s.Write(flags);
                s.Write((byte)0);
            }
            // The flags combine to 0x01 | 0x40 | 0x80 = 0xC1. The size covers 16 descriptor bytes,
            // 16 per sector, the fuzzy masks and the track data.
            writeDescriptor(w, 16 + (int)(descriptors.Length + fuzzy.Length + trackData.Length), (int)fuzzy.Length,
                infos.Count, FLAG_SECTORS | FLAG_IMAGE | FLAG_IMAGE_SYNC, tc.byteCount, track, side);
            // This order must match the sizes in the descriptor: the track data begins at 16 + 16
            // × sectors + fuzzySize.
            w.Write(descriptors.ToArray());
            w.Write(fuzzy.ToArray());
            w.Write(trackData.ToArray());
            return record.ToArray();
        }

        private static void writeDescriptor(BinaryWriter w, int recordSize, int fuzzySize, int sectorCount, int flags,
            int trackLength, int track, int side)
        {
            w.Write(recordSize);
            w.Write(fuzzySize);
            w.Write((ushort)sectorCount);
            w.Write((ushort)flags);
            w.Write((ushort)trackLength);
            // Bit 7 holds the side, so track 1 side 1 gives 0x81. Tracks below 84 fit in the low 7
            // bits.
            w.Write((byte)(track | (side << 7)));
            w.Write((byte)0);                   // track type
        }

        /// <summary>
        /// size bytes of the buffer, padded with zeros where the field was cut short.
        /// </summary>
        private static void writeData(BinaryWriter w, Aufit.TrackBuffer data, int size)
        {
            // Bytes past size in the buffer are dropped.
            for (int i = 0; i < size; i++)
                w.Write(i < data.Bytes.Count ? data.Bytes[i].dataByte : (byte)0);
        }

        /// <summary>
        /// The data mark (after A1 A1 A1) is F8 for deleted data.
        /// </summary>
        private static bool deleted(TrackContent tc, SectorContent sc)
        {
            // The offset 3 skips the three A1 bytes that begin the data block.
            return tc.buffer.Bytes[sc.dataBlock.startByte + 3].dataByte == 0xF8;
        }
    }
}
