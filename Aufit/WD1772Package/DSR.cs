/*
 * Holds MFM bit cells in a shift register and turns them into 16-bit MFM words with their clock
 * and data bytes. Cells arrive through shiftBitsIn, as a run ending in a pulse, or through
 * shiftByteIn. Once byteReady reports 16 bits, extract takes one word out, at the sync offset if
 * searchSync found one. It records whether the word was a1, c2 or data and splits it into clock
 * and data bytes. The sync flag and last byte type carry over between words and shape the next
 * search.
 */
using System;

namespace WD1772Package
{
    public class DSR
    {
        /// <summary>
        /// New bits enter at the low end, so the newest cells sit lowest; _bitsInDSR counts the
        /// bits held.
        /// </summary>
        private Int32 _content;
        private Int32 _bitsInDSR;
        private byte _decodedData;
        private byte _decodedClock;
        private UInt16 _mfmData;
        /// <summary>
        /// Set by searchSync and read by extract, which then takes the word found at the sync
        /// offset.
        /// </summary>
        private Boolean _syncFound;
        private Int32 _shiftToSync;
        private ByteType _lastByteType;
        private ByteType _beforeLast;


        /// <summary>
        /// Provides the MFM decoded clock
        /// </summary>
        public byte Clock
        {
            get
            {
                return _decodedClock;
            }
        }

        /// <summary>
        ///  Provides the MFM decoded data
        /// </summary>
        public byte Data
        {
            get
            {
                return _decodedData;
            }
        }

        /// <summary>
        ///  Provides the MFM coded data
        /// </summary>
        public UInt16 MFM
        {
            get
            {
                return _mfmData;
            }
        }

        public Boolean SyncFound
        {
            get
            {
                return _syncFound;
            }
        }

        public DSR()
        {
            _bitsInDSR = 0;
            _content = 0;
            _decodedClock = 0;
            _decodedData = 0;
            _mfmData = 0;
            _syncFound = false;
            _lastByteType = ByteType.data;
            _beforeLast = ByteType.data;
        }     
 
        public void resetSync()
        {
            _syncFound = false;
        }
       
        /// <summary>
        /// Shifts nbits bit cells into the register, the last one holding a pulse.
        /// </summary>
        /// <param name="nbits">The number of bit cells to shift in</param>
        public void shiftBitsIn(Int32 nbits)
        {
            // Runs over 16 cells shift the register by only 16 − _bitsInDSR and add no pulse bit,
            // yet the count still grows by the full nbits.
            if (nbits > 16)
                _content = _content << (16 - _bitsInDSR);
            else
                _content = (_content << nbits) | 1;

            _bitsInDSR += nbits;
        }

        public void shiftByteIn(byte val)
        {
            _content = _content << 8;
            _content += val;
            _bitsInDSR += 8;
        }

        /// <summary>
        /// Without a sync, the word above the newest _bitsInDSR − 16 bits is taken; with one, the
        /// word at the sync offset. When more than 16 bits would remain, the top word is taken and
        /// the register is set to 0 or 1.
        /// </summary>
        public void extract()
        {
            if (_syncFound)
                _bitsInDSR = _shiftToSync;
            else
                _bitsInDSR -= 16;

            int DWord;
            if (_bitsInDSR > 16)
            {
                DWord = (_content >> 16) & 0xFFFF;
                if (_bitsInDSR > 32) _content = 0; 
                else _content = 1;
            }
            else
                DWord = (_content >> _bitsInDSR) & 0xFFFF;

            _mfmData = (UInt16)(DWord);           
 
                 _beforeLast = _lastByteType;
                    _lastByteType = (
                       _mfmData == 0x4489 ? 
                       ByteType.a1 : 
                       _mfmData == 0x5224 ? 
                       ByteType.c2 : ByteType.data
                       );

            // An MFM word alternates clock and data bits, with a clock bit in bit 15; eight rounds
            // fully replace both bytes, e.g. 0x4489 gives clock 0x0A and data 0xA1.
            for (int i = 0; i < 8; i++)
            {
                _decodedClock = (byte)((_decodedClock << 1) | ((DWord & 0x8000) == 0 ? 0 : 1));
                DWord = DWord << 1;
                _decodedData = (byte)((_decodedData << 1) | ((DWord & 0x8000) == 0 ? 0 : 1));
                DWord = DWord << 1;
            }
        }

        /// <summary>
        /// withC2 false looks for A1 alone, as the WD1772 does when it reads sectors: 0x5224 also
        /// shows in plain MFM data.
        /// </summary>
        public int searchSync(bool withC2 = true) // Searching sync-word in the DSR to decode the bits in right order
       {
            const int a1 = 0x4489;
            const int c2 = 0x5224;

            _syncFound = false;

            // Offsets are tried from 0 upward, so the match nearest the newest bits wins. An a1 is
            // skipped right after a c2 was extracted, and c2 counts only with withC2; with no
            // match the offset is 0.
            int bc = 0;
            for (; bc < _bitsInDSR; bc++)
                if ((((_content >> bc) & 0xFFFF) == a1) && (_lastByteType != ByteType.c2) ||
                (withC2 && (((_content >> bc) & 0xFFFF) == c2))
                )
                {
                    _syncFound = true;
                    break;
                }

            if (_syncFound)
                _shiftToSync = bc;
            else 
                _shiftToSync = 0; // pure gap    

            return _shiftToSync;
        }
        
        public Boolean preSync()
        {
            int bc;

            Boolean f = false;
            // Looks for any of three fixed 16-bit patterns; on a match the bit count is set to
            // that offset.
            for (bc = 0; bc < _bitsInDSR; bc++)
                if ((((_content >> bc) & 0xFFFF) == 0x8888) ||
                    (((_content >> bc) & 0xFFFF) == 0x2222) ||
                    (((_content >> bc) & 0xFFFF) == 0x9254)
                    )
                {
                    f = true;
                    break;
                }

            if (f)
                _bitsInDSR = bc;
            return f;
        }
    
        public Boolean byteReady()
        {
            // extract needs a full 16-bit word.
            return (_bitsInDSR >= 16);
        }

        enum ByteType { a1, c2, data }
    }
}
