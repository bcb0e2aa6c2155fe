/*
 * Interprets raw CAN frames as ISO 15765 transport frames, taking target, source and
 * address-extension bytes from the identifier or the first data byte according to the chosen
 * addressing format. FromCANPacket is the entry point: it dispatches to one protected virtual
 * converter per format family, and each converter returns a new packet. GetFrameType then reads
 * the control nibble of the resulting payload, so for extended and mixed formats it sees the byte
 * after the stripped address byte.
 */
using System;
using System.Linq;
using DCAL.Comms.Engines.CAN;

namespace DCAL.Comms.Engines.Iso15765
{
    public partial class Iso15765Packet : CANPacket
    {
        /// <summary>
        /// These fields are set only by the constructors and the From* converters; TargetAddress,
        /// SourceAddress and AddressExtension have no setters.
        /// </summary>
        private AddressFormat _addressFormat;
        private byte _targetAddress;
        private byte _sourceAddress;
        private byte _addressExtension;

        public AddressFormat AddressFormat
        {
            get { return _addressFormat; }
            set { _addressFormat = value; }
        }

        public byte TargetAddress
        {
            get { return _targetAddress; }
        }

        public byte SourceAddress
        {
            get { return _sourceAddress; }
        }

        /// <summary>
        /// The first data byte of a frame in mixed addressing.
        /// </summary>
        public byte AddressExtension
        {
            get { return _addressExtension; }
        }

        public PDUType GetFrameType()
        {
            // Takes the high nibble of the first data byte, so 0x25 gives 2, a consecutive frame,
            // while any nibble from 4 to 15 reaches the default and throws.
            byte typeByte = (byte)((Data[0] & 0xF0) >> 4);
            switch (typeByte)
            { 
                case 0:
                    return PDUType.SingleFrame;
                case 1:
                    return PDUType.FirstFrame;
                case 2:
                    return PDUType.ConsecutiveFrame;
                case 3:
                    return PDUType.FlowControl;
                default:
                    throw new Exception();
            }
        }

        public Iso15765Packet(AddressFormat format, byte target, byte source, params byte[] data) {
            _addressFormat = format;
            _targetAddress = target;
            _sourceAddress = source;
            Data = data;
        }

        /// <summary>
        /// Only a 29-bit identifier whose masked bits read 0x18DA is decoded, so 0x18DAF110 gives
        /// target 0xF1 and source 0x10. Any other packet keeps its data and identifier but leaves
        /// the format and both addresses unset.
        /// </summary>
        public Iso15765Packet(CANPacket packet)
        {
            Type = packet.Type;
            ExtendedId = packet.ExtendedId;
            Data = packet.Data;
            if (packet.Type == PacketType.Extended)
            { 
                if((packet.ExtendedId & 0x1FFF0000) == 0x18DA0000)
                {
                    _addressFormat = AddressFormat.NormalFixed;
                    _targetAddress = (byte)(packet.ExtendedId >> 8);
                    _sourceAddress = (byte)packet.ExtendedId;
                }
            }
        }

        public Iso15765Packet()
        { }

        /// <summary>
        /// Converts a CAN packet to an ISO15765 packet based on the specified addressing format
        /// </summary>
        /// <param name="format">The address format to use</param>
        /// <param name="packet">The source CAN packet</param>
        /// <returns>An Iso15765 packet created from the CAN packet and specified address format</returns>
        public static Iso15765Packet FromCANPacket(AddressFormat format, CANPacket packet)
        {
            // This instance is used only to reach the virtual converters, each of which builds and
            // returns a new packet.
            var iso = new Iso15765Packet();
            switch (format)
            { 
                // The 11-bit and 29-bit cases share one converter, which works out the width again
                // from packet.Type, so the width in the requested format is not checked.
                case AddressFormat.Extended11Bit:
                    iso = iso.FromExtendedMode(packet);
                    break;
                case AddressFormat.Extended29Bit:
                    iso = iso.FromExtendedMode(packet);
                    break;
                case AddressFormat.Mixed11Bit:
                    iso = iso.FromMixedMode(packet);
                    break;
                case AddressFormat.Mixed29Bit:
                    iso = iso.FromMixedMode(packet);
                    break;
                case AddressFormat.Normal11Bit:
                    iso = iso.FromNormalMode(packet);
                    break;
                case AddressFormat.Normal29Bit:
                    iso = iso.FromNormalMode(packet);
                    break;
                case AddressFormat.NormalFixed:
                    iso = iso.FromFixedNormalMode(packet);
                    break;
                default:
                    throw new Exception();
            }

            return iso;
        }

        protected virtual Iso15765Packet FromNormalMode(CANPacket packet)
        {
            var format = packet.Type == PacketType.Extended ? AddressFormat.Normal29Bit : AddressFormat.Normal11Bit;
            // Normal addressing keeps the payload whole and leaves both addresses at zero; Type
            // and ExtendedId go through the initializer because this constructor does not set
            // them.
            return new Iso15765Packet(format, 0, 0, packet.Data) { Type = packet.Type, ExtendedId = packet.ExtendedId };
        }

        /// <summary>
        /// The first data byte is the address extension. A 29-bit identifier must be 0x18CE&lt;TA&gt;&lt;SA&gt;
        /// (physical) or 0x18CD&lt;TA&gt;&lt;SA&gt; (functional), and gives the target and source addresses.
        /// </summary>
        protected virtual Iso15765Packet FromMixedMode(CANPacket packet)
        {
            // The first byte moves into AddressExtension and the rest becomes Data; the format
            // starts as Mixed11Bit and is changed to Mixed29Bit only below.
            var iso = new Iso15765Packet(AddressFormat.Mixed11Bit, 0, 0, packet.Data.Skip(1).ToArray()) { Type = packet.Type, ExtendedId = packet.ExtendedId, _addressExtension = packet.Data[0] };
            if (packet.Type == PacketType.Extended)
            {
                if ((packet.ExtendedId & 0x1FFF0000) != 0x18CE0000 && (packet.ExtendedId & 0x1FFF0000) != 0x18CD0000)
                {
                    throw new Exception();
                }
                iso._addressFormat = AddressFormat.Mixed29Bit;
                // With ExtendedId 0x18CE1234, the second-lowest byte 0x12 becomes the target and
                // the lowest byte 0x34 the source.
                iso._targetAddress = (byte)(packet.ExtendedId >> 8);
                iso._sourceAddress = (byte)packet.ExtendedId;
            }
            return iso;
        }
        protected virtual Iso15765Packet FromFixedNormalMode(CANPacket packet) 
        {

            // The result is discarded, so the only effect of this call is to make the conversion
            // throw when the high nibble of the first byte is above 3.
            new Iso15765Packet() { Data = packet.Data }.GetFrameType();

            if (packet.Type == PacketType.Extended)
            {
                if ((packet.ExtendedId & 0x1FFF0000) == 0x18DA0000)
                {
                    // The CANPacket constructor recognizes the 0x18DA prefix, so it decodes the
                    // addresses itself.
                    return new Iso15765Packet(packet);
                }
                else if ((packet.ExtendedId & 0x1FFF0000) == 0x18DB0000)
                {
                    // That constructor does not recognize the 0x18DB prefix, so target and source
                    // are taken from the identifier here.
                    return new Iso15765Packet(AddressFormat.NormalFixed, (byte)(packet.ExtendedId >> 8), (byte)packet.ExtendedId, packet.Data) { Type = packet.Type, ExtendedId = packet.ExtendedId };
                }
            }
            else 
            {
                // Standard-identifier frames are rejected.
                throw new Exception();
            }

            // Reached by a 29-bit identifier with any other prefix.
            throw new Exception(); 
        
        }
        /// <summary>
        /// The first data byte is the target address.
        /// </summary>
        protected virtual Iso15765Packet FromExtendedMode(CANPacket packet)
        {
            var format = packet.Type == PacketType.Extended ? AddressFormat.Extended29Bit : AddressFormat.Extended11Bit;
            // For data 7E 02 10 03, the target is 0x7E and Data becomes 02 10 03, while the source
            // stays 0.
            return new Iso15765Packet(format, packet.Data[0], 0, packet.Data.Skip(1).ToArray()) { Type = packet.Type, ExtendedId = packet.ExtendedId };
        }
    }
}
