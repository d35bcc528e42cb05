/*
 * Mutable struct of four public ints; assignment copies every field.
 */
namespace GlobalPackage
{
  public struct PackedFluxDataRev
  {
    public int revolutionTime;
    public int firstFluxBit;
    public int bitCount;
    public int fluxCount;
  }
}
