/*
 * Collects the decoded bytes of a track in order: each addByte call appends one TrackByte holding
 * the data and clock bytes, the raw MFM word, density, start time and phase, and Bytes exposes the
 * growing list to readers.
 */
using System;
using System.Collections.Generic;
using WD1772Package;

namespace Aufit
{
    public class TrackBuffer
    {
        private List<TrackByte> _bytes;                        // List of TrackByte
        public List<TrackByte> Bytes { get { return _bytes; } }

        public struct TrackByte
        {
            public byte dataByte;
            public byte clockByte;
            public ushort mfmWord;
            public int density;
            public int startTime;
            public Phases phase;
        }

        public TrackBuffer()
        {
            // Capacity 7000 is only preallocated; the list keeps growing past it when more bytes
            // are added.
            _bytes = new List<TrackByte>(7000);             // Allocate initial storage for 7000 Byte
        }

        public void addByte(byte data, byte clock, ushort mfm, Phases phase, ushort density, int startTime)
        {
            TrackByte tb = new TrackByte();
            tb.dataByte = data;
            tb.clockByte = clock;
            tb.mfmWord = mfm;
            tb.density = density;
            tb.startTime = startTime;
            tb.phase = phase;
            _bytes.Add(tb);
        }
    }
}
