/*
 * Plain data types for WD1772 decoding: where a decoded block starts, its length, CRC and anomaly
 * counts; four phase names; a sector ID field.
 */
using GlobalPackage;

namespace WD1772Package
{
    public struct BlockInfo
    {
        public int byteCount;
        public int startByte;
        public int startBit;
        public int startTime;
        public int timeLength;
        public ushort crc;
        public int overClock;
        public int underClock;
        public int badSync;
        public int timingViolation;
        public int invDataGap;
        public int splice;
    }

    public enum Phases : byte
    {
        p_id = 0,
        p_inner,
        p_data,
        p_outer
    }

    public struct IDField
    {
        public byte iam;
        public byte track;
        public byte head;
        public byte number;
        /// <summary>
        /// Size code: Global.sectSize gives 128 &lt;&lt; (size &amp; 3), so 2 means 512 bytes.
        /// </summary>
        public byte size;
        public ushort crc;
    }
}
