namespace SCPReaderPackage
{
    /// <summary>
    /// The SCP file header: "SCP", version, disk type, revolutions, track range, flags, bit cell
    /// width, checksum, then the offset of each track's record (0 when the track is absent).
    /// </summary>
    public class FileHeader
    {
        public string identifier;
        public byte version;
        public byte diskType;
        public byte revCount;
        public byte firstTrack;
        public byte lastTrack;
        public byte imageFlags;
        public byte bitcellWidth;
        public int checksum;
        public int[] TrackHeader;
    }

    /// <summary>
    /// A track record: "TRK", the track and side entry, its revolutions and the decoded fluxes.
    /// </summary>
    public class TrackInfo
    {
        public string identifier;
        public byte trackSide;
        public RevInfo[] revInfo;
        public int[] fluxValues;
    }

    /// <summary>
    /// One revolution of a track record: its time, flux count and the offset of its fluxes from
    /// the track record.
    /// </summary>
    public struct RevInfo
    {
        public int indexTime;
        public int fluxCount;
        public int fluxOffset;
        public int indexTimePosition;
    }
}
