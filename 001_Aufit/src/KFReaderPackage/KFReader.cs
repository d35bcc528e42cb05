using GlobalPackage;
using System.Security.Policy;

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
}
