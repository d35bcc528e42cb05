/*
 * Models a digital phase-locked loop that turns absolute flux-transition times into counts of bit
 * windows. Each fluxInWindow call steps an internal clock by PLL_CLK, adding count to adder until
 * a window completes at 2048. It counts windows up to the one holding the transition. Where the
 * transition lands in that window then nudges the window length (count, kept between BOTTOM and
 * TOP) and its phase (LOW_FIX or HIGH_FIX steps) for later calls. Times must be passed in
 * increasing order, since currentTime and all loop state carry over between calls.
 */
namespace WD1772Package
{
    public class DPLL
    {
        /// <summary>
        /// ClockPeriod divides this by count: the reset value 128 gives 2000, the length of 16
        /// steps of 125 that fill one window, halved to 1000 when density is set.
        /// </summary>
        private const int CLK_FREQUENCY = 256000;

        /// <summary>
        /// Time the loop has advanced to, in the same units as the dataTime passed in.
        /// </summary>
        private int currentTime;

        /// <summary>
        /// up and down step count by one per clock step; low and high replace count in the adder
        /// with LOW_FIX or HIGH_FIX. All four are set from freqAmount and phaseAmount.
        /// </summary>
        private System.Boolean up;
        private System.Boolean down;
        private System.Boolean low;
        private System.Boolean high;
        private System.Int32 count;
        private System.Int32 adder;
        /// <summary>
        /// history holds the window halves of the last two transitions and stays within 0–3 from
        /// reset.
        /// </summary>
        private System.Int32 history;
        private System.Int32 freqAmount;
        private System.Int32 phaseAmount;
        private System.Boolean density;
        public int ClockPeriod
        {
            get
            {
                int ClockTime = CLK_FREQUENCY / count;
                if (density)
                    return ClockTime / 2;
                else
                    return ClockTime;
            }
        }

        /// <summary>
        /// PLL_CLK is the clock step size. BOTTOM and TOP bound count, and LOW_FIX and HIGH_FIX are
        /// the adder steps used during phase correction.
        /// </summary>
        private readonly int PLL_CLK = 125;
        private readonly int LOW_FIX = 29;
        private readonly int HIGH_FIX = 227;
        private readonly int BOTTOM = 115;
        private readonly int TOP = 141;
        
        /// <summary>
        /// den sets density, which doubles every incoming time and halves ClockPeriod.
        /// </summary>
        public DPLL(bool den = false)
        {
            currentTime = 0;
            density = den;
            reset();
        }

        private void reset()
        {
            up = false;
            down = false;
            count = 128;
            adder = 0;
            low = false;
            high = false;
            history = 0;
            freqAmount = 0;
            phaseAmount = 0;
        }

        public int fluxInWindow(int dataTime)
        {
            System.Boolean winEnd = false;
            System.Boolean hitting = false;
            System.Int32 bit = 0;
            int timeCount = 0;

            if (density)
                dataTime *= 2;

            // A gap over 32000 (256 steps) is not tracked. It returns gap / 2000 windows (e.g.
            // 40000 gives 20), jumps currentTime to the transition and resets the loop.
            if ((dataTime - currentTime) >  (256*PLL_CLK))
            {
                int gap2 = (dataTime - currentTime) / (16 * PLL_CLK);
                currentTime = dataTime;
                reset();
                return gap2;
            }

            do
            {
                // Each outer pass is one window, so the result includes the window holding the
                // transition and is at least 1.
                timeCount++;
                do
                {
                    currentTime += PLL_CLK;
                   
                    // winEnd is true for exactly one step, the first to reach dataTime; hitting
                    // keeps it from being set again while the rest of that window runs out.
                    if (winEnd) winEnd = false;
                                        
                    if (!(currentTime < dataTime))
                    {
                        if (!hitting) winEnd = true;
                        hitting = true;
                    }
                    
                    if (up && (count < TOP)) count++;
                   
                    if (down && (count > BOTTOM)) count--;
                    
                    // The adder normally grows by count, 16 steps per window at 128; a
                    // phase-correction step adds 29 (longer window) or 227 (shorter).
                    if (low) adder += LOW_FIX;

                    else if (high) adder += HIGH_FIX;
                  
                    else adder += count;
                   
                    if (winEnd)
                    {
                        // Bit 10 of adder tells which half of the window the transition fell in;
                        // together with history it sets bit to 0, 1 or 2, which only selects the
                        // frequency table below.
                        if ((adder & 0x00000400) == 0)
                        {
                            switch (history)
                            {
                                case 0: bit = 2; break;
                                case 1: bit = 1; break;
                                case 2: bit = 0; break;
                                case 3: bit = 0; break;
                            }
                        }
                        else
                        {
                            switch (history)
                            {
                                case 0: bit = 0; break;
                                case 1: bit = 0; break;
                                case 2: bit = 1; break;
                                case 3: bit = 2; break;
                            }
                        }
                    }

                    if (winEnd)
                        history = ((adder & 0x00000400) >> 9) | ((history >> 1) & 0x0000007F);

                    if (winEnd)
                    {
                        switch (bit)
                        {
                            case 2:
                                // The window octant (adder bits 8–10) sets a correction: the low
                                // three bits give its length in steps and bit 3 its direction.
                                // Octants 0–3 give 1–4 (up), 4–7 give 9–12 (down); bit 1 uses
                                // magnitudes one smaller, so octants 3 and 4 change nothing.
                                switch ((adder >> 8) & 0x00000007)
                                {
                                    case 0: freqAmount = 4; break;
                                    case 1: freqAmount = 3; break;
                                    case 2: freqAmount = 2; break;
                                    case 3: freqAmount = 1; break;
                                    case 4: freqAmount = 9; break;
                                    case 5: freqAmount = 10; break;
                                    case 6: freqAmount = 11; break;
                                    case 7: freqAmount = 12; break;
                                }
                                break;
                            case 1:
                                switch ((adder >> 8) & 0x00000007)
                                {
                                    case 0: freqAmount = 3; break;
                                    case 1: freqAmount = 2; break;
                                    case 2: freqAmount = 1; break;
                                    case 3: freqAmount = 0; break;
                                    case 4: freqAmount = 8; break;
                                    case 5: freqAmount = 9; break;
                                    case 6: freqAmount = 10; break;
                                    case 7: freqAmount = 11; break;
                                }
                                break;
                            case 0:
                                freqAmount = 0;
                                break;
                        }

                        switch ((adder >> 8) & 0x00000007)
                        {
                            case 0: phaseAmount = 4; break;
                            case 1: phaseAmount = 3; break;
                            case 2: phaseAmount = 2; break;
                            case 3: phaseAmount = 1; break;
                            case 4: phaseAmount = 9; break;
                            case 5: phaseAmount = 10; break;
                            case 6: phaseAmount = 11; break;
                            case 7: phaseAmount = 12; break;
                        }
                    }
                    else
                    {
                        // Between transitions each pending correction counts down one step until
                        // its low three bits reach zero; phaseAmount 11 yields three low steps
                        // before stopping at 8.
                        if ((freqAmount & 0x00000007) != 0)
                            freqAmount--;

                        if ((phaseAmount & 0x00000007) != 0)
                            phaseAmount--;
                    }

                    // The next step's flags follow the pending amounts: with bit 3 set they mean
                    // down or low, without it up or high.
                    if ((freqAmount & 0x00000007) != 0)
                    {
                        if ((freqAmount & 0x00000008) != 0)
                        {
                            up = false;
                            down = true;
                        }
                        else
                        {
                            up = true;
                            down = false;
                        }
                    }
                    else
                    {
                        up = false;
                        down = false;
                    }

                    if ((phaseAmount & 0x00000007) != 0)
                    {
                        if ((phaseAmount & 0x00000008) != 0)
                        {
                            low = true;
                            high = false;
                        }
                        else
                        {
                            high = true;
                            low = false;
                        }
                    }
                    else
                    {
                        high = false;
                        low = false;
                    }

                } while (adder < 2048);
                // The overflow beyond 2048 is kept, so the phase carries into the next window.
                adder -= 2048;
            } while (!hitting);
            
            return timeCount;
        }
    }
}
