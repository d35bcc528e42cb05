/*
 * Result codes for SCP file reads; zero means success.
 */
namespace SCPReaderPackage
{
    public enum SCPStatus
    {
        stsOK = 0, stsInvalidFile, stsInvalidTrack,
        stsFileChecksum, stsFileContent, stsFileOpen
    }
}
