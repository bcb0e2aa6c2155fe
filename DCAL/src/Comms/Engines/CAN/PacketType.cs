namespace DCAL.Comms.Engines.CAN
{
  /// <summary>
  /// The identifier length of a CAN frame.
  /// </summary>
  public enum PacketType
  {
    /// <summary>
    /// 11-bit identifier
    /// </summary>
    Standard,
    /// <summary>
    /// 29-bit identifier
    /// </summary>
    Extended
  }
}
