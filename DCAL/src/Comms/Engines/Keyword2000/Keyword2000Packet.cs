namespace DCAL.Comms.Engines.Keyword2000
{
  /// <summary>
  /// A Keyword 2000 packet, as passed to handlers of a received packet.
  /// </summary>
  public class Keyword2000Packet
  {
  }
}
