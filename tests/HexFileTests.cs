/*
 * Checks that HexFile reads S-record text from a stream or a path into pages of data, and that one
 * malformed line fails the whole file.
 */
using System;
using System.IO;
using System.Text;
using BraraLia;
using Xunit;

namespace Tests
{
  public class HexFileTests
  {
    static string Lines(params string[] lines)
    {
      return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// A header record, three data records with different address sizes and a termination record;
    /// only the data records' bytes should reach the page.
    /// </summary>
    static readonly string Image = Lines("S00600004844521B", "S1061000010203E3", "S206020000AABB92", "S309000300001122334449", "S9030000FC");

    [Fact]
    public void DataRecordsComeOutBackToBackInOnePageAtAddressZero()
    {
      string path = Path.GetTempFileName();
      File.WriteAllText(path, Image);
      try
      {
        var fromStream = new HexFile(new MemoryStream(Encoding.ASCII.GetBytes(Image)), 0, 0xFF);
        var fromPath = new HexFile(path, 0, 0xFF);
        // Line endings other than the platform's split the records just the same.
        var fromOtherEndings = new HexFile(new MemoryStream(Encoding.ASCII.GetBytes(Image.Replace(Environment.NewLine, "\r"))), 0, 0xFF);
        foreach (var hex in new[] { fromStream, fromPath, fromOtherEndings })
        {
          var page = Assert.Single(hex.Pages);
          Assert.Equal(0u, page.StartAddress);
          // The data records' bytes are joined in file order, and no gap is kept between their
          // addresses.
          Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0xAA, 0xBB, 0x11, 0x22, 0x33, 0x44 }, page.Data);
        }
      }
      finally
      {
        File.Delete(path);
      }
    }

    [Fact]
    public void ALineThatCannotBeParsedFailsTheFile()
    {
      // The second line has non-hex characters where its byte count should be.
      var stream = new MemoryStream(Encoding.ASCII.GetBytes(Lines("S1061000010203E3", "S1ZZ1000010203E3")));
      var e = Assert.Throws<Exception>(() => new HexFile(stream, 0, 0xFF));
      Assert.StartsWith("Could not parse file", e.Message);
    }
  }
}
