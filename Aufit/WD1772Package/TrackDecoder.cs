/* Track Decoder :
 * this structure contains all the infromation that helps to decode a track.
 * It contains all sectors, the structure of each sector
 * and the data they contain. It also contains a vector of all sectors to
 * enable easier sequencial search of the sectors
 *
 * It also contains all the status to qualify a track :
 * data over sync characters, presence of markers, gaps, density variation, etc
 */

using Aufit;
using System.Collections.Generic;

namespace WD1772Package
{
    /// <summary>
    /// Describes one sector found on a track. Its times are measured from the start of the track.
    /// </summary>
    public class SectorInfo
    {
        /// <summary>
        /// The array is created with four slots, but the BlockInfo entries start out null.
        /// </summary>
        public BlockInfo[] phases = new BlockInfo[4]; // 4 phases of a sector
        public int startTime;   // start time of the sector (from start of track)
        public int endTime;     // end time of the sector (from start of track)
        public IDField addr = new IDField();
        /// <summary>
        /// -1 marks that no value has been assigned yet.
        /// </summary>
        public int sws = -1;    // sector with something
        public bool valid = false;

     
        public SectorInfo() { }
    }
    /// <summary>
    /// Records one sync mark: where it starts in time and in bytes, and its position within a
    /// sequence.
    /// </summary>
    public class SyncInfo
    {
        public int startTime;   // start time of the sync (from start of track)
        public int startByte;   // start byte of the sync (from start of track)
        public int syncInSeq;   // Sync within a sequence
        public byte value;
        public bool badSync = false;

         
        public SyncInfo() { }
    }

    /// <summary>
    /// Per-track decoding results. The sector-check flags start true and the anomaly flags start
    /// false, so each check only needs to clear or set its own flag.
    /// </summary>
    public class TrackContent
    {
        public bool dataOverIdx;
        public bool idOverIdx;
        public bool dataBeyondIdx;                                  // data recorded beyond Index
        public List<SectorInfo> sectors = new List<SectorInfo>();   // list of SectorInfo
        public int timeLength = 0;
        public int byteCount = 0;
        public List<SyncInfo> syncs = new List<SyncInfo>();         // list of SyncInfo

        /// <summary>
        /// Stays null until a track buffer is assigned.
        /// </summary>
        public TrackBuffer buffer = null;                           // Contains data and run length info of the track.
        public bool hasProtection = false;
        /// <summary>
        /// -1 marks that no count has been assigned yet.
        /// </summary>
        public int NFA = -1;                                        // Cyclic redundency does not match on ID or Data byte
        public bool sectorInSeq = true;                             // sectors are in sequence on the track
        public bool sectorValidNumber = true;                       // all sectors numbers to be 1,2,3...
        public bool sectorUnique = true;                            // check that each track got unique sectors            
        public bool sectorStandard = true;                          // check that sectors are in standard sequence
        public bool sectorStandardSize = true;                       // check that all sectors got standard length
        public bool shortTrack = false;                             // Track shorter than standard (incomplete full)
        public bool longTrack = false;                              // Track longer than standard (overlapping)
        public bool incompleteTrack = false;                        // Track with sectors having missing data phases.
        

         
        public TrackContent() { }
    }
    /// <summary>
    /// Collects the ID fields and blocks found during an address scan.
    /// </summary>
    public class AddrContent
    {
        public List<IDField> ids = new List<IDField>();             // List of IDField
        public List<BlockInfo> blocs = new List<BlockInfo>();       // List of BlockInfo
        
        
         
        public AddrContent() { }
    }

    /// <summary>
    /// Holds one sector's ID and data blocks together with its quality flags.
    /// </summary>
    public class SectorContent
    {
        public BlockInfo dataBlock;                                 // data block
        public TrackBuffer data;                             // data field
        public BlockInfo idBlock;                                   // ID block
        public IDField id;                                          // ID field
        public bool sectHasData;                                    // Sector data field has sufficient length

        /// <summary>
        /// Kept parallel to data, with matching ranks.
        /// </summary>
        public TrackBuffer fuzzyMask;                        // Each bit corresponds to fuzzy data in 'data' of similar rank

        // Qualification of the sectors
        public bool sectorOverClocked = false;
        public bool sectorUnderClocked = false;
        public bool sectorIntraVariation = false;
        public bool sectorBadDataInGap = false;
        public bool sectorValidTrack = true;
        public bool sectorBadSync = false;

         
        public SectorContent() { }
    }
}
