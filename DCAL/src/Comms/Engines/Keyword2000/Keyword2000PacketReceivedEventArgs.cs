/*
 * Carries a received Keyword2000Packet to event handlers, which can read it but not replace it.
 */
using System;

namespace DCAL.Comms.Engines.Keyword2000
{
    public class Keyword2000PacketReceivedEventArgs : EventArgs
    {
        private Keyword2000Packet _packet;

        public Keyword2000Packet Packet
        {
            get { return _packet; }
        }

        public Keyword2000PacketReceivedEventArgs(Keyword2000Packet packet)
        {
            _packet = packet;
        }
    }
}
