namespace DCAL.Comms.Engines.CAN
{
  /// <summary>
  /// A CAN frame: its identifier, whether that identifier is 11 or 29 bits long, and its data.
  /// </summary>
  public class CANPacket
  {
    public PacketType Type { get; set; }
    public uint ExtendedId { get; set; }
    public byte[] Data { get; set; }
  }
}
