/*
 * Reads one KryoFlux stream file into flux durations in sample clocks, plus the flux positions and
 * timings of its index pulses. readStream loads the bytes and hands them to decodeStream, which
 * walks the blocks once. While walking, it checks the out-of-band blocks, collects the index
 * records and takes the sample clock from the info text. Index records are then mapped onto flux
 * positions. The public arrays and counts are replaced only when the result is sdsOk.
 */
using GlobalPackage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Policy;
using System.Text;

namespace KFReaderPackage
{
    public struct IndexInfo
    {
        /// <summary>
        /// Offset into the flux value array where this index pulse falls.
        /// </summary>
        public int fluxPosition;
        public int indexTime;
        public int preIndexTime;
    }

    /// <summary>
    /// Result of reading a stream file; only sdsOk leads to the track data being stored.
    /// </summary>
    public enum StreamStatus
    {
        sdsOk,
        sdsMissingData,
        sdsInvalidCode,
        sdsWrongPosition,
        sdsDevBuffer,
        sdsDevIndex,
        sdsTransfer,
        sdsInvalidOOB,
        sdsMissingEnd,
        sdsIndexReference,
        sdsMissingIndex,
        sdsReadError
    };

    /// <summary>
    /// Shortest and longest flux of the stream, in sample clocks.
    /// </summary>
    public struct StreamStatistics
    {
        public int fluxMin;
        public int fluxMax;
    }

    /// <summary>
    /// Reads a KryoFlux stream file (one track) into flux values and index positions.
    /// </summary>
    public class KFReader
    {
        public int[] FluxValues { get; private set; }
        public int FluxCount { get; private set; }
        public StreamStatistics StreamStat;
        /// <summary>
        /// Overwritten by readInfo as soon as a KFInfo block with an sck value is parsed, so a
        /// stream rejected later in decoding still leaves its clock here.
        /// </summary>
        public double SampleClock { get; private set; } = ((18432000.0 * 73) / 14) / 4;
        public int IndexCount { get; private set; }
        public IndexInfo[] Indexes { get; private set; }

        public StreamStatus readStream(string fileName)
        {
            byte[] buffer;
            try
            {
                buffer = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                // Any failure to open or read the file collapses to sdsReadError; the exception
                // itself is dropped.
                return StreamStatus.sdsReadError;
            }
            return decodeStream(buffer);
        }

        private StreamStatus decodeStream(byte[] buf)
        {
            List<int> fluxes = new List<int>();
            // Stream position of the block that ends each flux, to place the index pulses.
            List<int> fluxStreamPos = new List<int>();
            List<int> indexStreamPos = new List<int>();
            List<int> indexSampleCounter = new List<int>();
            int pos = 0;
            // Counts only in-band bytes (flux, nop and overflow blocks); out-of-band blocks never
            // advance it, and StreamInfo, StreamEnd and Index positions are compared against this
            // count.
            int streamPos = 0;
            int overflow = 0;
            bool endFound = false;

            while (pos < buf.Length)
            {
                byte code = buf[pos];
                int length;
                // Block length from its code: 0x00-0x07 take 2 bytes, 0x08-0x0A are nops of 1-3
                // bytes (0x09 gives 2), 0x0C takes 3, an out-of-band header takes 4, and 0x0B plus
                // anything from 0x0E up take 1.
                if (code <= 0x07)
                    length = 2;
                else if (code <= 0x0A)
                    length = code - 0x07;
                else if (code == 0x0C)
                    length = 3;
                else if (code == 0x0D)
                    length = 4;
                else
                    length = 1;
                if (pos + length > buf.Length)
                    return StreamStatus.sdsMissingData;

                if (code == 0x0D)
                {
                    int type = buf[pos + 1];
                    int size = buf[pos + 2] | (buf[pos + 3] << 8);
                    // This break leaves the while loop, not a switch, so an out-of-band block of
                    // type 0x0D ends decoding and any bytes after it are ignored.
                    if (type == 0x0D)
                        break;
                    if (pos + 4 + size > buf.Length)
                        return StreamStatus.sdsMissingData;
                    int data = pos + 4;
                    switch (type)
                    {
                        case 0x01: // StreamInfo
                        case 0x03: // StreamEnd
                            if (size != 8)
                                return StreamStatus.sdsInvalidOOB;
                            // The stated stream position must equal the in-band bytes counted so
                            // far, otherwise data was lost or inserted.
                            if (readUInt32(buf, data) != streamPos)
                                return StreamStatus.sdsWrongPosition;
                            if (type == 0x03)
                            {
                                // A StreamEnd result of 1 or 2 aborts with the matching device
                                // status; any other value is accepted as a good end.
                                int result = readUInt32(buf, data + 4);
                                if (result == 1)
                                    return StreamStatus.sdsDevBuffer;
                                if (result == 2)
                                    return StreamStatus.sdsDevIndex;
                                endFound = true;
                            }
                            break;
                        case 0x02: // Index
                            if (size != 12)
                                return StreamStatus.sdsInvalidOOB;
                            indexStreamPos.Add(readUInt32(buf, data));
                            indexSampleCounter.Add(readUInt32(buf, data + 4));
                            break;
                        case 0x04: // KFInfo
                            readInfo(Encoding.ASCII.GetString(buf, data, size));
                            break;
                        default:
                            return StreamStatus.sdsInvalidOOB;
                    }
                    pos += 4 + size;
                    continue;
                }

                // Flux from the block: 0x01 0x20 gives 0x120 = 288, 0x0C 0x12 0x34 gives 0x1234,
                // and a single byte from 0x0E up is its own value.
                int flux = -1;
                if (code <= 0x07)
                    flux = (code << 8) + buf[pos + 1];
                else if (code == 0x0B)
                    overflow += 0x10000;
                else if (code == 0x0C)
                    flux = (buf[pos + 1] << 8) + buf[pos + 2];
                else if (code >= 0x0E)
                    flux = code;
                if (flux >= 0)
                {
                    fluxes.Add(flux + overflow);
                    fluxStreamPos.Add(streamPos);
                    overflow = 0;
                }
                pos += length;
                streamPos += length;
            }
            if (!endFound)
                return StreamStatus.sdsMissingEnd;

            // Each index falls in the first flux whose block lies at or after its position.
            IndexInfo[] indexes = new IndexInfo[indexStreamPos.Count];
            int fluxPos = 0;
            long sum = 0;
            for (int i = 0; i < indexes.Length; i++)
            {
                if (indexStreamPos[i] > streamPos)
                    return StreamStatus.sdsIndexReference;
                // Adds up every flux whose block lies before the index. The flux that ends at or
                // after the index holds the pulse.
                while (fluxPos < fluxes.Count && fluxStreamPos[fluxPos] < indexStreamPos[i])
                    sum += fluxes[fluxPos++];
                if (fluxPos == fluxes.Count)
                    return StreamStatus.sdsIndexReference;
                indexes[i].fluxPosition = fluxPos;
                indexes[i].preIndexTime = indexSampleCounter[i];
                // Samples since the previous index (or the start of the stream for the first).
                indexes[i].indexTime = (int)sum + indexSampleCounter[i];
                // Starting from minus the counter means the containing flux only counts its part
                // after the index. For a next index in flux 2 with counter 30, this gives
                // -50+200+30 = 180.
                sum = -indexSampleCounter[i];
            }
            // At least two index pulses are needed to frame one whole revolution. They also
            // guarantee the flux list is not empty for the statistics below.
            if (indexes.Length < 2)
                return StreamStatus.sdsMissingIndex;

            FluxValues = fluxes.ToArray();
            FluxCount = fluxes.Count;
            StreamStat.fluxMin = int.MaxValue;
            StreamStat.fluxMax = 0;
            foreach (int f in fluxes)
            {
                StreamStat.fluxMin = Math.Min(StreamStat.fluxMin, f);
                StreamStat.fluxMax = Math.Max(StreamStat.fluxMax, f);
            }
            Indexes = indexes;
            IndexCount = indexes.Length;
            return StreamStatus.sdsOk;
        }

        /// <summary>
        /// KFInfo holds "name=value" pairs separated by ", "; sck is the sample clock in Hz.
        /// </summary>
        private void readInfo(string info)
        {
            // Trailing NUL bytes are stripped and each pair is trimmed. Only an sck value that
            // parses in the invariant culture is used; every other name is ignored.
            foreach (string pair in info.TrimEnd('\0').Split(','))
            {
                string[] nv = pair.Trim().Split('=');
                double clock;
                if (nv.Length == 2 && nv[0] == "sck" &&
                    double.TryParse(nv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out clock))
                    SampleClock = clock;
            }
        }

        private static int readUInt32(byte[] buf, int pos)
        {
            // Little-endian: bytes 0x10 0x27 0x00 0x00 give 10000.
            return buf[pos] | (buf[pos + 1] << 8) | (buf[pos + 2] << 16) | (buf[pos + 3] << 24);
        }
    }
}
