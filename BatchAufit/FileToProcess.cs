/*
 * Holds one scanned image path and whether its Aufit output exists.
 */
namespace BatchAufit
{
    class FileToProcess
    {
        public string Name;
        public bool Done;
    }
}
