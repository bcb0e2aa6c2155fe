namespace DCAL.Comms.Engines.Iso15765
{
  /// <summary>
  /// The ISO 15765-2 addressing formats, each on 11-bit or 29-bit CAN identifiers.
  /// </summary>
  public enum AddressFormat
  {
    Normal11Bit,
    Normal29Bit,
    NormalFixed,
    Extended11Bit,
    Extended29Bit,
    Mixed11Bit,
    Mixed29Bit
  }
}
