/*
 * Builds utility files in memory and checks how UtilityFile reads the header and splits the
 * routine, calibration and application into messages that each start with a three-byte address.
 */
using System;
using System.IO;
using System.Linq;
using BraraLia;
using Xunit;

namespace Tests
{
  public class UtilityFileTests
  {
    /// <summary>
    /// A utility file: the big-endian 24-byte header, then at RoutineOffset four bytes, the
    /// big-endian length of the routine and the routine itself.
    /// </summary>
    static MemoryStream Utility(ushort bytesPerMessage, byte[] routine)
    {
      var file = new MemoryStream();
      // With the two bytes-per-message bytes after them, these 22 bytes make up the 24-byte
      // header; RoutineOffset reads as 0x20, so the 12 zero bytes that follow end with the four
      // bytes at offset 32 that come before the routine's length.
      file.Write(new byte[] { 0x12, 0x34, 0x00, 0x42, 0x01, 0x02, 0x03, 0x04, 0, 1, 0, 2, 0, 3, 0x00, 0x20, 0, 4, 0x00, 0x00, 0x08, 0x00 }, 0, 22);
      file.WriteByte((byte)(bytesPerMessage >> 8));
      file.WriteByte((byte)bytesPerMessage);
      file.Write(new byte[12], 0, 12);
      file.WriteByte((byte)(routine.Length >> 8));
      file.WriteByte((byte)routine.Length);
      file.Write(routine, 0, routine.Length);
      file.Position = 0;
      return file;
    }

    static byte[] Bytes(int count, int first)
    {
      return Enumerable.Range(first, count).Select(i => (byte)i).ToArray();
    }

    [Fact]
    public void UtilityFileSplitsRoutineCalibrationAndApplicationIntoAddressedMessages()
    {
      // Each image is 10 bytes and bytesPerMessage is 4, so the calibration and the application
      // each split into messages of 4, 4 and 2 bytes.
      var utility = new UtilityFile(Utility(4, Bytes(10, 0x50)), new MemoryStream(Bytes(10, 0xA0)), new MemoryStream(Bytes(10, 0xC0)));

      Assert.Equal(0x01020304u, utility.UtilityHeader.PartNumber);
      Assert.Equal((ushort)0x20, utility.UtilityHeader.RoutineOffset);
      Assert.Equal(0x000800u, utility.UtilityHeader.DataAddress);
      Assert.Equal((ushort)4, utility.UtilityHeader.DataBytesPerMessage);
      Assert.Equal(new[] {
        new byte[] { 0x00, 0x08, 0x00, 0x50, 0x51, 0x52, 0x53 },
        new byte[] { 0x00, 0x08, 0x04, 0x54, 0x55, 0x56, 0x57 } }, utility.ProgrammingInstructions);
      // Calibration addresses start at 0xC05000 and application addresses at 0xC08000, each rising
      // by 4 per message, while routine messages start at the header's DataAddress 0x000800.
      Assert.Equal(new[] {
        new byte[] { 0xC0, 0x50, 0x00, 0xC0, 0xC1, 0xC2, 0xC3 },
        new byte[] { 0xC0, 0x50, 0x04, 0xC4, 0xC5, 0xC6, 0xC7 },
        new byte[] { 0xC0, 0x50, 0x08, 0xC8, 0xC9 } }, utility.Calibration);
      Assert.Equal(new[] {
        new byte[] { 0xC0, 0x80, 0x00, 0xA0, 0xA1, 0xA2, 0xA3 },
        new byte[] { 0xC0, 0x80, 0x04, 0xA4, 0xA5, 0xA6, 0xA7 },
        new byte[] { 0xC0, 0x80, 0x08, 0xA8, 0xA9 } }, utility.Application);
    }

    [Fact]
    public void UtilityFileRejectsZeroBytesPerMessageAndMissingImages()
    {
      // Zero bytes per message is refused, and so is a null application, though a null calibration
      // on its own is allowed.
      var zero = Assert.Throws<Exception>(() => new UtilityFile(Utility(0, Bytes(10, 0)), new MemoryStream(Bytes(10, 0)), null));
      Assert.StartsWith("Invalid utility file", zero.Message);
      var none = Assert.Throws<Exception>(() => new UtilityFile(Utility(4, Bytes(10, 0)), null, null));
      Assert.StartsWith("A valid utility file", none.Message);
    }
  }
}
