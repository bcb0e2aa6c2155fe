/*
 * Checks how Iso15765Packet.FromCANPacket reads a CAN frame under each addressing format. The
 * tests cover which identifier or data bytes become the target, source or extension address, what
 * is left as Data, and how GetFrameType reads the first remaining byte. They also check that
 * frames which do not fit the requested format throw.
 */
using System;
using DCAL.Comms.Engines.CAN;
using DCAL.Comms.Engines.Iso15765;
using Xunit;

namespace Tests
{
  public class Iso15765PacketTests
  {
    static CANPacket Frame(PacketType type, uint id, params byte[] data)
    {
      return new CANPacket { Type = type, ExtendedId = id, Data = data };
    }

    [Fact]
    public void NormalModeKeepsTheData()
    {
      var standard = Iso15765Packet.FromCANPacket(AddressFormat.Normal11Bit, Frame(PacketType.Standard, 0x7E0, 0x02, 0x10, 0x03));
      Assert.Equal(AddressFormat.Normal11Bit, standard.AddressFormat);
      Assert.Equal(PacketType.Standard, standard.Type);
      Assert.Equal(0x7E0u, standard.ExtendedId);
      Assert.Equal(new byte[] { 0x02, 0x10, 0x03 }, standard.Data);
      Assert.Equal(PDUType.SingleFrame, standard.GetFrameType());

      // The frame overrides the requested 11-bit format, so an extended frame yields Normal29Bit.
      // The PCI byte 0x21 has upper nibble 2, which is ConsecutiveFrame.
      var extended = Iso15765Packet.FromCANPacket(AddressFormat.Normal11Bit, Frame(PacketType.Extended, 0x0CFFEE00, 0x21, 0xAA));
      Assert.Equal(AddressFormat.Normal29Bit, extended.AddressFormat);
      Assert.Equal(PacketType.Extended, extended.Type);
      Assert.Equal(0x0CFFEE00u, extended.ExtendedId);
      Assert.Equal(PDUType.ConsecutiveFrame, extended.GetFrameType());
    }

    [Fact]
    public void NormalFixedModeTakesTheAddressesFromThePhysicalOrFunctionalIdentifier()
    {
      // In 0x18DAF110 the byte 0xDA marks a physical address, 0xF1 is the target and 0x10 the
      // source, and the data is left whole.
      var physical = Iso15765Packet.FromCANPacket(AddressFormat.NormalFixed, Frame(PacketType.Extended, 0x18DAF110, 0x10, 0x14, 0x36));
      Assert.Equal(AddressFormat.NormalFixed, physical.AddressFormat);
      Assert.Equal(0xF1, physical.TargetAddress);
      Assert.Equal(0x10, physical.SourceAddress);
      Assert.Equal(0x18DAF110u, physical.ExtendedId);
      Assert.Equal(new byte[] { 0x10, 0x14, 0x36 }, physical.Data);
      Assert.Equal(PDUType.FirstFrame, physical.GetFrameType());

      // 0xDB marks a functional address, here target 0x33 from source 0xF1.
      var functional = Iso15765Packet.FromCANPacket(AddressFormat.NormalFixed, Frame(PacketType.Extended, 0x18DB33F1, 0x02, 0x3E, 0x00));
      Assert.Equal(AddressFormat.NormalFixed, functional.AddressFormat);
      Assert.Equal(0x33, functional.TargetAddress);
      Assert.Equal(0xF1, functional.SourceAddress);
      Assert.Equal(new byte[] { 0x02, 0x3E, 0x00 }, functional.Data);
    }

    [Fact]
    public void ExtendedModeTakesTheTargetFromTheFirstDataByte()
    {
      // The first data byte 0x10 is the target and is removed, leaving 0x30, whose upper nibble 3
      // is FlowControl.
      var standard = Iso15765Packet.FromCANPacket(AddressFormat.Extended11Bit, Frame(PacketType.Standard, 0x6F1, 0x10, 0x30, 0x00, 0x00));
      Assert.Equal(AddressFormat.Extended11Bit, standard.AddressFormat);
      Assert.Equal(0x10, standard.TargetAddress);
      Assert.Equal(0x6F1u, standard.ExtendedId);
      Assert.Equal(new byte[] { 0x30, 0x00, 0x00 }, standard.Data);
      Assert.Equal(PDUType.FlowControl, standard.GetFrameType());

      // As in normal mode, an extended frame moves the format to its 29-bit form.
      var extended = Iso15765Packet.FromCANPacket(AddressFormat.Extended11Bit, Frame(PacketType.Extended, 0x0CFFEE00, 0x10, 0x30));
      Assert.Equal(AddressFormat.Extended29Bit, extended.AddressFormat);
      Assert.Equal(PacketType.Extended, extended.Type);
    }

    [Fact]
    public void MixedModeTakesTheAddressExtensionFromTheFirstDataByte()
    {
      var standard = Iso15765Packet.FromCANPacket(AddressFormat.Mixed11Bit, Frame(PacketType.Standard, 0x7E0, 0x55, 0x02, 0x10, 0x03));
      Assert.Equal(AddressFormat.Mixed11Bit, standard.AddressFormat);
      Assert.Equal(0x55, standard.AddressExtension);
      Assert.Equal(new byte[] { 0x02, 0x10, 0x03 }, standard.Data);
      Assert.Equal(PDUType.SingleFrame, standard.GetFrameType());

      // Mixed 29-bit uses 0xCE for physical and 0xCD for functional identifiers, with the target
      // and source in the low two bytes as in normal fixed mode.
      var extended = Iso15765Packet.FromCANPacket(AddressFormat.Mixed29Bit, Frame(PacketType.Extended, 0x18CEF110, 0x55, 0x21, 0xAA));
      Assert.Equal(AddressFormat.Mixed29Bit, extended.AddressFormat);
      Assert.Equal(0x55, extended.AddressExtension);
      Assert.Equal(0xF1, extended.TargetAddress);
      Assert.Equal(0x10, extended.SourceAddress);
      Assert.Equal(0x18CEF110u, extended.ExtendedId);
      Assert.Equal(PDUType.ConsecutiveFrame, extended.GetFrameType());

      var functional = Iso15765Packet.FromCANPacket(AddressFormat.Mixed29Bit, Frame(PacketType.Extended, 0x18CD33F1, 0x55, 0x02, 0x3E, 0x00));
      Assert.Equal(0x33, functional.TargetAddress);
      Assert.Equal(0xF1, functional.SourceAddress);
    }

    [Fact]
    public void FramesThatDoNotFitTheFormatThrow()
    {
      // A standard frame cannot carry normal fixed addressing.
      Assert.Throws<Exception>(() => Iso15765Packet.FromCANPacket(AddressFormat.NormalFixed, Frame(PacketType.Standard, 0x7E0, 0x02, 0x10, 0x03)));
      // 0xDC is neither the physical nor the functional byte.
      Assert.Throws<Exception>(() => Iso15765Packet.FromCANPacket(AddressFormat.NormalFixed, Frame(PacketType.Extended, 0x18DCF110, 0x02, 0x10, 0x03)));
      // The normal fixed physical byte 0xDA is not accepted in mixed mode.
      Assert.Throws<Exception>(() => Iso15765Packet.FromCANPacket(AddressFormat.Mixed29Bit, Frame(PacketType.Extended, 0x18DAF110, 0x55, 0x02, 0x10)));
      // The frame itself parses, but upper nibble 4 has no PDUType, so GetFrameType throws.
      Assert.Throws<Exception>(() => Iso15765Packet.FromCANPacket(AddressFormat.Normal11Bit, Frame(PacketType.Standard, 0x7E0, 0x45, 0x00)).GetFrameType());
    }
  }
}
