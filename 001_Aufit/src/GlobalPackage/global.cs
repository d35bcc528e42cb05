namespace GlobalPackage
{
    public struct HistoData                 // Holds histogram data
    {
        public int[] histogram;             // Histogram data
        public double entropy;              // Entropy on above histogram data
        public bool hasData;                // Set if Histogram is valid
    }

    /// <summary>
    /// Per-revolution timing and its slice of the track's flux array.
    /// </summary>
    public struct RevData
    {
        public int revolutionTime;
        public int indexTimePosition;
        public int fluxIndex;
        public int fluxCount;
    }
}
