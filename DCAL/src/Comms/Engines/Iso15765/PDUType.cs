namespace DCAL.Comms.Engines.Iso15765
{
  /// <summary>
  /// The ISO 15765-2 frame types, in the order of the upper nibble of the protocol control
  /// information.
  /// </summary>
  public enum PDUType
  {
    SingleFrame,
    FirstFrame,
    ConsecutiveFrame,
    FlowControl
  }
}
