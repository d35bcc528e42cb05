/*
 * Holds a packed byte buffer, several int arrays and min and max bounds as public fields, with no
 * methods or checks.
 */
using System;

namespace GlobalPackage
{
  public class PackedFluxData
  {
    public Byte[] packedBits;
    public int[] bitWidth;
    public int[] firstFluxTiming;
    public int[] firstFluxIndex;
    public int maxBitWidth;
    public int minBitWidth;
    public int minFlux;
    public int maxFlux;
  }
}
